/*
 * Writes a message as UTF-8 to a randomly named ".ee" file in the current user's temporary folder,
 * wrapped HTML-encoded in a pre block of a minimal HTML page, and returns that file's FileInfo.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Services;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public static class EncryptedEmailHelpers
    {
        public static async Task<FileInfo> CreateMessageFile(string message)
        {
            var fileService = ServiceLocator.Current.GetInstance<ILocalStorageService>();
            var identityService = ServiceLocator.Current.GetInstance<IIdentityService>();
            var tempFolder = fileService.GetTemporaryFolderForUser(identityService.AppUser);

            // Only the extension of the random name changes, for example "k3j2x9qa.tmz" becomes
            // "k3j2x9qa.ee".
            var filePath = Path.Combine(tempFolder.FullName, Path.ChangeExtension(Path.GetRandomFileName(), "ee"));

            await WriteTextAsync(filePath, FormatHtmlMessage(message));

            return new FileInfo(filePath);
        }

        private static async Task WriteTextAsync(string filePath, string text)
        {
            var encodedText = Encoding.UTF8.GetBytes(text);

            // FileMode.Create overwrites any existing file; the final true opens the stream for
            // asynchronous I/O.
            using (var sourceStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                await sourceStream.WriteAsync(encodedText, 0, encodedText.Length);
            }
        }

        internal static string FormatHtmlMessage(string message)
        {
            // Encoding makes markup show as text, so "<b>" becomes "&lt;b&gt;", and pre keeps line
            // breaks and spacing.
            return string.Format("<html><head></head><body><pre>{0}</pre></body></html>", WebUtility.HtmlEncode(message));
        }
    }
}

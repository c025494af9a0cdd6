// Stand-in for the product's shared client resources (MeldaRix.Client.Resources), which are not in this repo.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MeldaRix.Client.Resources
{
    /// <summary>
    /// The notices of the third-party components that the shared client libraries ship with: one
    /// text file per component in the "ThirdPartyNotices" folder beside this library.
    /// </summary>
    public static class ThirdPartyNotices
    {
        public const string FolderName = "ThirdPartyNotices";

        /// <summary>All notices, in file name order, separated by a line of asterisks; empty when there are none.</summary>
        public static string AggregateAll()
        {
            var folder = Path.Combine(Path.GetDirectoryName(typeof(ThirdPartyNotices).Assembly.Location) ?? AppDomain.CurrentDomain.BaseDirectory, FolderName);
            if (!Directory.Exists(folder))
            {
                return string.Empty;
            }

            var notices = new StringBuilder();
            foreach (var file in Directory.GetFiles(folder, "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (notices.Length > 0)
                {
                    notices.Append("\n********************\n");
                }

                notices.Append(File.ReadAllText(file));
            }

            return notices.ToString();
        }
    }
}

/*
 * Supplies the upload size threshold from a flag registry passed in at construction rather than
 * from app configuration.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Client.Windows.Cbfs.Configuration;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    public class FileUploaderSettings: IFileUploaderSettings
    {
        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes, i.e. 8 MiB.
        /// </summary>
        public const long DefaultStandardUploadThreshold = 8L * 1024L * 1024L;
        private readonly IReadOnlyFlagRegistry<string> flagRegistry;

        public FileUploaderSettings(IReadOnlyFlagRegistry<string> flagRegistry)
        {
            this.flagRegistry = flagRegistry;
        }

        /// <summary>
        /// Evaluated on every read; nothing is cached here.
        /// </summary>
        public long CloudNativeStandardUploadThreshold =>
            this.flagRegistry.Get<FeatureFlag<long>>("cloud-native-standard-upload-threshold-bytes").Execute();
    }
}

/*
 * Carries settings over from the older DM format into the cfWin settings dictionary and removes
 * the old DM settings folders. Migrate walks a fixed list of converters, each pairing a DM key
 * with a cfWin key and a conversion function. DeleteDmSettingsDirectories clears each known
 * settings folder, first removing attributes that could block deletion. Errors during deletion are
 * ignored, but errors during conversion reach the caller.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using IPath = System.IO.Path;


namespace MeldaRix.Client.Windows.Ui.Settings
{
    public class DmSettingsMigrator : IDmSettingsMigrator
    {
        private const string TempDmSettingsFolder = "DMSettingsFile";
        private const string AppDataDmSettingsFolder = "DriveMapper3";
        public const string LinkDownloadExpiration = "LinkDownloadExpiration";

        /// <summary>
        /// Maps expiration text to a number of days. Keys use the default case-sensitive comparer,
        /// so text such as "One Day" is not found and the converter throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, int> ToNumberOfDays = new Dictionary<string, int>
        {
            { "one day", ShareExpiration.OneDay.ExpirationDays },
            { "a day", ShareExpiration.OneDay.ExpirationDays },
            { "three days", ShareExpiration.ThreeDays.ExpirationDays },
            { "a week", ShareExpiration.Week.ExpirationDays },
            { "one week", ShareExpiration.Week.ExpirationDays },
            { "a month", ShareExpiration.Month.ExpirationDays },
            { "one month", ShareExpiration.Month.ExpirationDays },
            { "three months", ShareExpiration.ThreeMonths.ExpirationDays },
            { "six months", ShareExpiration.SixMonths.ExpirationDays },
            { "a year", ShareExpiration.Year.ExpirationDays },
            { "one year", ShareExpiration.Year.ExpirationDays },
            { "never", ShareExpiration.Never.ExpirationDays }
        };

        private readonly List<DmSettingConverter> dmSettingConverters = new List<DmSettingConverter>
        {
            new DmSettingConverter("dm.CacheSizeBytes", "CacheSize", x => Bytes.ToMB((ulong) x)),
            new DmSettingConverter("dm.DriveLetter", "MountPoint", x => x),
            new DmSettingConverter("dm.LinkDownloadExpiration", LinkDownloadExpiration, x => ToNumberOfDays[x.ToString()])
        };

        /// <summary>
        /// The AppData path ends in MeldaRix\DriveMapper3; the temp path ends in DMSettingsFile.
        /// </summary>
        public string[] SettingsFilePaths { get; } = new string[]
        {
            IPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MeldaRix", AppDataDmSettingsFolder),

            IPath.Combine(IPath.GetTempPath(), TempDmSettingsFolder)
        };

        /// <summary>
        /// Only keys present in the DM settings are written; other cfWin entries are left as they
        /// were. If a converter throws, values already written by earlier converters stay in place.
        /// </summary>
        public void Migrate(IDictionary<string, object> dmSettings, IDictionary<string, object> cfWinSettings)
        {
            foreach (var converter in dmSettingConverters)
            {
                if (dmSettings.TryGetValue(converter.DmKey, out var val))
                {
                    // The indexer overwrites any value already stored under the cfWin key.
                    cfWinSettings[converter.CfWinKey] = converter.Convert(val);
                }
            }
        }

        public void DeleteDmSettingsDirectories()
        {
            foreach (var filePath in SettingsFilePaths)
            {
                // A failure on one path is swallowed and the loop moves on to the next path.
                try
                {
                    if (!System.IO.Directory.Exists(filePath))
                    {
                        continue;
                    }
                    var rootDirectory = new System.IO.DirectoryInfo(filePath);
                    RecursiveDeleteDirectory(rootDirectory);
                }
                // Don't care
                catch { }
            }
        }

        /// <summary>
        /// Clears attributes and read-only flags throughout the tree, children first, so that the
        /// final recursive Delete is not blocked by read-only entries.
        /// </summary>
        private void RecursiveDeleteDirectory(System.IO.DirectoryInfo directory)
        {
            directory.Attributes = System.IO.FileAttributes.Normal;

            foreach (var childDirectory in directory.GetDirectories())
            {
                RecursiveDeleteDirectory(childDirectory);
            }

            // Make sure anything inside this directory isn't set to readonly
            foreach (var file in directory.GetFiles())
            {
                file.IsReadOnly = false;
            }

            // The recursive flag also removes any contents left in this directory.
            directory.Delete(true);
        }

        private struct DmSettingConverter
        {
            public string DmKey { get; }
            public string CfWinKey { get; }
            public Func<object, object> Convert { get; }
            public DmSettingConverter(string dmKey, string cfWinKey, Func<object, object> converter) : this()
            {
                DmKey = dmKey;
                CfWinKey = cfWinKey;
                Convert = converter;
            }
        }
    }
}

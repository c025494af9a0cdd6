// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.GPO), which is not in this repo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace MeldaRix.Client.Windows.Cbfs.GPO
{
    public enum AutoCheckOutMode
    {
        Disabled,
        Prompt,
        Silent,
    }

    public enum UpdateMode
    {
        Automatic,
        Notify,
        Disabled,
    }

    /// <summary>The account that group policy names.</summary>
    public struct MeldaRixAccount
    {
        public MeldaRixAccount(string subdomain, string appControlPlane)
        {
            Subdomain = subdomain;
            AppControlPlane = appControlPlane;
        }

        public string Subdomain { get; }

        public string AppControlPlane { get; }
    }

    /// <summary>A drive mount point that group policy names.</summary>
    public class GpoMountPoint
    {
        public GpoMountPoint(string mountPointPath)
        {
            MountPointPath = mountPointPath;
        }

        public string MountPointPath { get; }
    }

    /// <summary>A known folder (Desktop, Documents...) that group policy redirects into the drive.</summary>
    public class GpoFolderRedirection
    {
        public GpoFolderRedirection(string folderName, string targetPath)
        {
            FolderName = folderName;
            TargetPath = targetPath;
        }

        public string FolderName { get; }

        public string TargetPath { get; }

        public bool IsDesktopFolder => string.Equals(FolderName, "Desktop", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Settings set by group policy.</summary>
    public interface IGpoService
    {
        bool HasValidGpoConfig { get; }

        bool? EnableApplication { get; }

        MeldaRixAccount? Account { get; }

        bool AlwaysRestartOnLogout { get; }

        bool? ClearCacheOnLogout { get; }

        int? CacheSizeInMB { get; }

        string? CacheLocation { get; }

        bool UseCacheLocationForDatabases { get; }

        long LogsFolderSizeInMB { get; }

        bool DisableTutorial { get; }

        UpdateMode AutoUpdateMode { get; }

        IReadOnlyList<GpoMountPoint> MountPoints { get; }
    }

    /// <summary>
    /// Group policy settings, read at each use from <see cref="PolicyKeyPath"/>, the machine's key first, then the
    /// user's: each member reads the value named after it (flags and numbers as DWORD, <see cref="AutoUpdateMode"/> by
    /// name or number, <see cref="Account"/> as "subdomain.controlplane", <see cref="MountPoints"/> as a multi-string)
    /// and keeps its default when neither key holds one. The configuration is valid unless a cache location is set
    /// that is not a full path.
    /// </summary>
    public class GpoService : IGpoService
    {
        public const string PolicyKeyPath = @"SOFTWARE\Policies\MeldaRix\MeldaRix for Windows";

        public bool HasValidGpoConfig => CacheLocation == null || Path.IsPathRooted(CacheLocation);

        public bool? EnableApplication => Flag(nameof(EnableApplication));

        public MeldaRixAccount? Account
        {
            get
            {
                string account = Value(nameof(Account)) as string ?? string.Empty;
                int dot = account.IndexOf('.');
                return dot > 0 ? new MeldaRixAccount(account.Substring(0, dot), account.Substring(dot + 1)) : (MeldaRixAccount?)null;
            }
        }

        public bool AlwaysRestartOnLogout => Flag(nameof(AlwaysRestartOnLogout)) ?? false;

        public bool? ClearCacheOnLogout => Flag(nameof(ClearCacheOnLogout));

        public int? CacheSizeInMB => (int?)Number(nameof(CacheSizeInMB));

        public string? CacheLocation => Value(nameof(CacheLocation)) as string;

        public bool UseCacheLocationForDatabases => Flag(nameof(UseCacheLocationForDatabases)) ?? false;

        public long LogsFolderSizeInMB => Number(nameof(LogsFolderSizeInMB)) ?? 100;

        public bool DisableTutorial => Flag(nameof(DisableTutorial)) ?? false;

        public UpdateMode AutoUpdateMode => Value(nameof(AutoUpdateMode)) is object mode
            ? (UpdateMode)Enum.Parse(typeof(UpdateMode), mode.ToString(), true)
            : UpdateMode.Automatic;

        public IReadOnlyList<GpoMountPoint> MountPoints =>
            ((Value(nameof(MountPoints)) as string[]) ?? new string[0]).Select(path => new GpoMountPoint(path)).ToList();

        private static object? Value(string name)
        {
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (RegistryKey? key = root.OpenSubKey(PolicyKeyPath))
                {
                    object? value = key?.GetValue(name);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        private static long? Number(string name) => Value(name) is object value ? Convert.ToInt64(value) : (long?)null;

        private static bool? Flag(string name) => Number(name) is long value ? value != 0 : (bool?)null;
    }
}

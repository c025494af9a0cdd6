// Stand-in for the helpers of the product's sync engine library (MeldaRix.Client.Windows.Cbfs.Helpers),
// which is not in this repo.
using System;
using System.Reflection;
using Microsoft.Win32;

namespace MeldaRix.Client.Windows.Cbfs.Helpers
{
    /// <summary>
    /// Registry overrides for updates, read from HKLM\SOFTWARE\MeldaRix\MeldaRix for Windows.
    /// </summary>
    public interface IUpdateServiceRegistryWrapper
    {
        bool IsDsaSignatureCheckDisabled();

        string GetAppCastUrl();

        Version GetMaxCanaryVersion();
    }

    public class UpdateServiceRegistryWrapper : IUpdateServiceRegistryWrapper
    {
        public const string DefaultKeyPath = @"SOFTWARE\MeldaRix\MeldaRix for Windows";
        private readonly string keyPath;

        public UpdateServiceRegistryWrapper(string keyPath = DefaultKeyPath)
        {
            this.keyPath = keyPath;
        }

        public bool IsDsaSignatureCheckDisabled()
        {
            return Convert.ToInt32(ReadValue("DisableDsaCheck") ?? 0) != 0;
        }

        public string GetAppCastUrl()
        {
            return ReadValue("AppCastUrl") as string;
        }

        public Version GetMaxCanaryVersion()
        {
            return Version.TryParse(ReadValue("MaxCanaryVersion") as string, out var version) ? version : null;
        }

        private object ReadValue(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key?.GetValue(name);
            }
        }
    }

    public interface IVersionHelper
    {
        VersionHelper.DotNetVersionNumber DotNetVersion { get; }

        /// <summary>The version of the running operating system.</summary>
        Version GetOSVersion();
    }

    /// <summary>
    /// Tells the installed .NET Framework from the Release value that its setup writes to the registry.
    /// </summary>
    public class VersionHelper : IVersionHelper
    {
        public enum DotNetVersionNumber
        {
            [Name("Unknown")]
            Unknown,
            [Name(".NET Framework 4.7.2")]
            Net472,
            [Name(".NET Framework 4.8")]
            Net48
        }

        public DotNetVersionNumber DotNetVersion
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    var release = Convert.ToInt32(key?.GetValue("Release") ?? 0);
                    return release >= 528040 ? DotNetVersionNumber.Net48 : release >= 461808 ? DotNetVersionNumber.Net472 : DotNetVersionNumber.Unknown;
                }
            }
        }

        public Version GetOSVersion()
        {
            return Environment.OSVersion.Version;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class NameAttribute : Attribute
    {
        public NameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Returns the name given to an enum value by <see cref="NameAttribute"/>, or the fallback.
        /// </summary>
        public static string ReadName(Enum value, string fallback)
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<NameAttribute>()?.Name ?? fallback;
        }
    }
}

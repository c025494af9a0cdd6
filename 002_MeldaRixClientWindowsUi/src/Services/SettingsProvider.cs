/*
 * Keeps application settings as string-keyed objects in a concurrent dictionary, loaded from and
 * saved to a binary-serialized file under the roaming application data folder. A constructor fills
 * the dictionary once. After that, reads, writes and removals touch only memory until Save writes
 * the whole dictionary back and replaces the file. The injected constructor also migrates settings
 * from older locations when its file yields nothing, while the second constructor and the static
 * UISettings instance serve a separate file. Serialization, cryptographic and file-lock failures
 * are logged and swallowed, so a bad file loads as empty settings.
 */
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Settings;

namespace MeldaRix.Client.Windows.Ui.Services
{
	public class SettingsProvider : ISettingsProvider
	{
		private const string LogTag = "[SettingsProvider]";
		private const string DefaultSettingsFile = "settings.cfg";
		private const string AnalyticsIdKey = "AnalyticsClientId";

		private readonly IDmSettingsMigrator dmSettingsMigrator;
		private readonly IFileSystem fileSystem;
		private readonly Lazy<ILogger> lazyLogger;
		private readonly string settingsFile = DefaultSettingsFile;
		private static SettingsProvider uiSettings;

		/// <summary>
		/// Yields null unless the service locator has already created an ILogger, so the lazy
		/// logger never triggers that creation. Every use therefore goes through the
		/// null-conditional operator.
		/// </summary>
		private ILogger Logger => Ioc.ServiceLocator.ContainsCreated<ILogger>() ? lazyLogger.Value : null;
		private ConcurrentDictionary<string, object> settingsConcurrentDictionary;
		private string localStorageRootDirectoryPath;
		private string roamingStorageRootDirectoryPath;

		[PreferredConstructor]
		public SettingsProvider(IDmSettingsMigrator dmSettingsMigrator, IFileSystem fileSystem, Lazy<ILogger> lazyLogger)
		{
			this.dmSettingsMigrator = dmSettingsMigrator;
			this.fileSystem = fileSystem;
			this.lazyLogger = lazyLogger;

			// LoadDefault rather than Load, so older settings can be migrated when the file gives
			// an empty dictionary.
			settingsConcurrentDictionary = LoadDefault();
		}

		public SettingsProvider(string settingsFile, IFileSystem fileSystem, Lazy<ILogger> lazyLogger)
		{
			this.settingsFile = settingsFile;
			this.fileSystem = fileSystem;
			this.lazyLogger = lazyLogger;

			// This constructor leaves dmSettingsMigrator null, so it must call Load and never
			// LoadDefault.
			settingsConcurrentDictionary = Load();
		}

		/// <summary>
		/// Built on first access, with its services taken from the service locator and the logger
		/// resolved only when first needed.
		/// </summary>
		public static SettingsProvider UISettings =>
			uiSettings ?? (uiSettings = new SettingsProvider("ui_settings.cfg",
				Ioc.ServiceLocator.GetInstance<IFileSystem>(),
				new Lazy<ILogger>(() => Ioc.ServiceLocator.GetInstance<ILogger>())));

		public IEnumerable<string> Keys => settingsConcurrentDictionary.Keys;

		/// <summary>
		/// Cached after the first read, and computing it creates the folder if it is absent.
		/// </summary>
		public string LocalStorageRootDirectoryPath =>
			localStorageRootDirectoryPath ?? (localStorageRootDirectoryPath = GetSettingsDirectory(Environment.SpecialFolder.LocalApplicationData).FullName);

		public string RoamingStorageRootDirectoryPath =>
			roamingStorageRootDirectoryPath ?? (roamingStorageRootDirectoryPath = GetSettingsDirectory(Environment.SpecialFolder.ApplicationData).FullName);

		public object this[string key]
		{
			// A missing key throws KeyNotFoundException here; TryGetValue is the non-throwing
			// read.
			get => settingsConcurrentDictionary[key];
			set => settingsConcurrentDictionary[key] = value;
		}

		public string SentryUserId
		{
			get
			{
				// Yields null when the key is absent.
				TryGetValue("SentryUserId", out string sentryUserId);
				return sentryUserId;
			}
			set => this["SentryUserId"] = value;
		}

		public bool BetaFeaturesEnabledByUser
		{
			get
			{
				// Yields false when the key is absent.
				TryGetValue("BetaFeaturesEnabledByUser", out bool enabled);
				return enabled;
			}
			set => this["BetaFeaturesEnabledByUser"] = value;
		}

		public bool BetaFeaturesEnabledByAdmin
		{
			get
			{
				TryGetValue("BetaFeaturesEnabledByAdmin", out bool enabled);
				return enabled;
			}
			set => this["BetaFeaturesEnabledByAdmin"] = value;
		}

		public bool OfflineBetaBannerDismissed
		{
			get
			{
				TryGetValue("OfflineBetaBannerDismissed", out bool dismissed);
				return dismissed;
			}
			set => this["OfflineBetaBannerDismissed"] = value;
		}

		/// <summary>
		/// Not a plain read: the first access without a stored id generates one and saves the file.
		/// </summary>
		public string AnalyticsId => GetAnalyticsId();

		public bool TryGetValue<T>(string key, out T value)
		{
			if (settingsConcurrentDictionary.TryGetValue(key, out var rawValue))
			{
				// The cast throws InvalidCastException if the stored object is not a T, for
				// example a string stored under a key read as bool.
				value = (T)rawValue;
				return true;
			}

			value = default;
			return false;
		}

		public void Add<T>(string key, T value)
		{
			// Duplicate keys are not an error; the last value written replaces the earlier one.
			settingsConcurrentDictionary.AddOrUpdate(key, value, (k, v) => value);
		}

		public bool Remove(string key)
		{
			return settingsConcurrentDictionary.TryRemove(key, out var value);
		}

		public void Save()
		{
			try
			{
				var binaryFormatter = new BinaryFormatter();

				// The path is cached, so the folder is checked again in case it was removed after
				// the first lookup.
				if (!fileSystem.Directory.Exists(RoamingStorageRootDirectoryPath))
				{
					fileSystem.Directory.CreateDirectory(RoamingStorageRootDirectoryPath);
				}

				var settingsFilePath = Path.Combine(RoamingStorageRootDirectoryPath, settingsFile);
				using (RoamingFileLock.Acquire(settingsFilePath, fileSystem))
				{
					// FileMode.Create truncates the file, so it holds only the new snapshot.
					using (Stream roamingSettingsFile = GetSettingsFile(settingsFilePath, FileMode.Create))
					{
						// Converted to a plain Dictionary because loading casts the deserialized
						// object back to Dictionary<string, object>.
						binaryFormatter.Serialize(roamingSettingsFile, settingsConcurrentDictionary.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
					}
				}
			}
			catch (Exception ex) when (ex is SerializationException || ex is CryptographicException || ex is RoamingFileLockException)
			{
				// Don't crash if an error occurred while saving the WPF settings.
				Logger?.Warn($"{LogTag} Save - {ex.GetType()} for settings file {settingsFile}: {ex.Message}");
			}
		}

		public void ResetSettings()
		{
			// Replaces the dictionary instead of clearing it, then saves at once, so the file is
			// emptied too.
			settingsConcurrentDictionary = new ConcurrentDictionary<string, object>();
			Save();
		}

		private IDirectoryInfo GetSettingsDirectory(Environment.SpecialFolder specialFolderRoot)
		{
			// The special folder path is joined with two fixed folder names, giving the same
			// subfolder under local or roaming data.
			var settingsDirectoryPath = Path.Combine(Environment.GetFolderPath(specialFolderRoot), "MeldaRix", "MeldaRix for Windows");
			var settingsDirectoryInfo = fileSystem.DirectoryInfo.FromDirectoryName(settingsDirectoryPath);

			if (settingsDirectoryInfo.Exists)
			{
				return settingsDirectoryInfo;
			}

			settingsDirectoryInfo.Create();
			return settingsDirectoryInfo;
		}

		private ConcurrentDictionary<string, object> LoadSettingsFileFromPath(string path)
		{
			try
			{
				// The binder limits which types the file may name.
				var binaryFormatter = new BinaryFormatter { Binder = new SettingsFileBinder() };

				var settingsFilePath = Path.Combine(path, settingsFile);
				using (RoamingFileLock.Acquire(settingsFilePath, fileSystem))
				{
					using (Stream roamingSettingsFile = GetSettingsFile(settingsFilePath))
					{
						// A zero-length stream occurs when OpenOrCreate has just created the file,
						// so a first run yields an empty dictionary instead of a deserialization
						// error.
						return roamingSettingsFile.Length == 0
							? new ConcurrentDictionary<string, object>()
							: new ConcurrentDictionary<string, object>((Dictionary<string, object>)binaryFormatter.Deserialize(roamingSettingsFile));
					}
				}
			}
			catch (Exception ex) when(ex is SerializationException || ex is CryptographicException || ex is RoamingFileLockException)
			{
				// Don't crash if an error occurred while loading the WPF settings.
				var defaultSettings = new ConcurrentDictionary<string, object>();
				// Exceptions outside the filter, such as IOException, are not caught and reach the
				// caller.
				Logger?.Warn($"{LogTag} LoadSettingsFileFromPath - {ex.GetType()} for settings file {settingsFile}: {ex.Message}");
				return defaultSettings;
			}
		}

		private ConcurrentDictionary<string, object> LoadDefault()
		{
			var defaultSettings = Load();

			// Also empty when loading failed and was swallowed, so migration runs then as well.
			if (defaultSettings.IsEmpty)
			{
				MigrateDmSettings(defaultSettings);
			}

			return defaultSettings;
		}

		private ConcurrentDictionary<string, object> Load()
		{
			return LoadSettingsFileFromPath(RoamingStorageRootDirectoryPath);
		}

		private Stream GetSettingsFile(string filePath, FileMode fileMode = FileMode.OpenOrCreate)
		{
			var fileInfo = fileSystem.FileInfo.FromFileName(filePath);
			// Opened read-write even for loading, with OpenOrCreate as the default mode.
			return fileInfo.Open(fileMode, FileAccess.ReadWrite);
		}

		private void MigrateDmSettings(IDictionary<string, object> cfWinSettings)
		{
			// Paths are tried in order. The first one holding a file with the same name is
			// migrated, and the loop stops.
			foreach (var dmSettingsPath in dmSettingsMigrator.SettingsFilePaths)
			{
				try
				{
					// Any exception on one path moves on to the next path.
					if (!fileSystem.File.Exists(Path.Combine(dmSettingsPath, settingsFile)))
					{
						continue;
					}

					var dmSettings = LoadSettingsFileFromPath(dmSettingsPath);
					dmSettingsMigrator.Migrate(dmSettings, cfWinSettings);
					break;
				}
				catch
				{
					// Ignore any exceptions that might be thrown here. We shouldn't crash all because we can't migrate old settings.
				}
			}

			// Runs whatever the outcome, even when no path was migrated.
			dmSettingsMigrator.DeleteDmSettingsDirectories();
		}

		private string GetAnalyticsId()
		{
			if (TryGetValue<string>(AnalyticsIdKey, out var analyticsId))
			{
				return analyticsId;
			}

			// Stored and saved at once so later reads return the same id. If the save fails, the
			// id lives only in memory until the next successful save.
			analyticsId = Guid.NewGuid().ToString();
			Add(AnalyticsIdKey, analyticsId);
			Save();
			return analyticsId;
		}

		/// <summary>
		/// Lets the settings file name only the types that a roaming file may hold. Any other type
		/// throws SerializationException, so the file loads as a corrupt one does.
		/// </summary>
		private sealed class SettingsFileBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Resolves the type from the assembly-qualified name written in the stream.
				var type = Type.GetType($"{typeName}, {assemblyName}");
				if (type != null && RoamingFileTypes.IsAllowed(type))
				{
					return type;
				}

				throw new SerializationException($"Unexpected type {typeName} in settings file");
			}
		}
	}
}

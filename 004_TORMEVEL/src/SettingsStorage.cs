using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace TORMEVEL {
	public static class SettingsStorage {
		private static readonly ILog Log = LogManager.GetLogger(typeof(SettingsStorage));

		private static String _settingsDirectory = null; //set in GetWorkingDirectory

		/// <summary>
		/// Will check for provided settings. If settings == null, it will try to load existing settings from the file system
		/// and return the stored settings. If settings != null, settings will be saved to the file system and provided settings
		/// are returned.
		/// </summary>
		/// <param name="dks"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="UnauthorizedAccessException"></exception>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="PathTooLongException"></exception>
		/// <exception cref="DirectoryNotFoundException"></exception>
		/// <exception cref="IOException"></exception>
		/// <exception cref="UnauthorizedAccessException"></exception>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="PathTooLongException"></exception>
		/// <exception cref="DirectoryNotFoundException"></exception>
		/// <exception cref="IOException"></exception>
		/// <exception cref="NotSupportedException"></exception>
		/// <exception cref="ObjectDisposedException"></exception>
		/// <exception cref="System.Security.SecurityException"></exception>
		/// <exception cref="System.Security.SecurityException"></exception>
		public static Contracts.DesiredKioskSettings CheckAndSaveKioskSettings(Contracts.DesiredKioskSettings dks) {
			GetWorkingDirectory();

			// The stored file is always read first, even when new settings are given, which also
			// ensures the Settings directory exists before SaveNewSettings writes into it.
			var StoredKioskSettings = GetStoredKioskSettings();

			if (dks == null) {
				return StoredKioskSettings;
			}

			// A failed write is only logged, so dks is returned even if nothing reached the disk.
			SaveNewSettings(dks);
			return dks;
		}

		/// <summary>
		/// Determines the working directory and sets the static _settingsDirectory field.
		/// </summary>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="UnauthorizedAccessException"></exception>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="PathTooLongException"></exception>
		/// <exception cref="DirectoryNotFoundException"></exception>
		/// <exception cref="IOException"></exception>
		private static void GetWorkingDirectory() {
			// The path is rebuilt on every call from the executing assembly's location, so
			// settings live in a Settings folder beside the program rather than under the
			// process's current directory.
			_settingsDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Settings";
			Log.Debug($"Using directory \"{ _settingsDirectory }\" for storing DesiredKioskSettings.json.");
		}

		/// <summary>
		/// Will read stored kiosk settings from json file or return new DesiredKioskSettings object in case of errors.
		/// </summary>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="PathTooLongException"></exception>
		/// <exception cref="DirectoryNotFoundException"></exception>
		/// <exception cref="IOException"></exception>
		/// <exception cref="UnauthorizedAccessException"></exception>
		public static Contracts.DesiredKioskSettings GetStoredKioskSettings() {
			GetWorkingDirectory();
			try {
				// Any failure creating the directory or checking for the file falls back to
				// default settings instead of throwing.
				if (!Directory.Exists(_settingsDirectory)) {
					Directory.CreateDirectory(_settingsDirectory);
				}

				// A missing file is the normal first-run case and yields a fresh default object.
				if (!File.Exists(_settingsDirectory + @"\DesiredKioskSettings.json")) {
					return new Contracts.DesiredKioskSettings();
				}
			} catch (Exception e) {
				Log.Error($"Could not create directory \"{ _settingsDirectory }\"! Returning new DesiredKioskSettings object. Exception: { e.Message }");
				return new Contracts.DesiredKioskSettings();
			}

			// Only JSON parse errors are caught here; read errors such as a locked file still
			// propagate to the caller.
			try {
				// An empty file deserializes to null, so callers can receive null from this
				// method.
				return JsonConvert.DeserializeObject<Contracts.DesiredKioskSettings>(File.ReadAllText(_settingsDirectory + @"\DesiredKioskSettings.json"));
			} catch (JsonException) {
				return new Contracts.DesiredKioskSettings();
			}
		}

		/// <summary>
		/// Will write the provided settings to the default file location. May overwrite existing settings. Failure to write will be logged
		/// but failures are silently ignored, so the calling method might assume that settings were stored successfully.
		/// </summary>
		/// <param name="dks"></param>
		private static void SaveNewSettings(Contracts.DesiredKioskSettings dks) {
			try {
				// WriteAllText replaces the whole file, so a crash mid-write can leave a truncated
				// file that later loads as defaults.
				File.WriteAllText(
					_settingsDirectory + @"\DesiredKioskSettings.json",
					JsonConvert.SerializeObject(dks));
			} catch (Exception) {
				Log.Error($"Could not write to file: { _settingsDirectory }\\DesiredKioskSettings.json");
			}
		}
	}
}

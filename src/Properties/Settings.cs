/*
 * Strongly typed per-user settings built on ApplicationSettingsBase. Each property reads and
 * writes the base indexer under a key equal to its own name, so renaming a property also means
 * renaming its key string. Until a value is saved, the DefaultSettingValue string is converted to
 * the property's type.
 */
using System;
using System.Configuration;

namespace Elbenix.AirMount.Properties
{
	/// <summary>
	/// Per-user settings, read and saved through UserDefaults.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		/// <summary>
		/// Synchronized wraps one shared instance so its indexer can be used from several threads,
		/// and Default returns that same object every time.
		/// </summary>
		private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return defaultInstance; }
		}

		/// <summary>
		/// This computer's identifier; empty until UserDefaults generates it.
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string Identifier
		{
			get { return (string)this["Identifier"]; }
			set { this["Identifier"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool AutoLaunch
		{
			// The indexer returns object, so the bool must be cast back; the "False" default text
			// becomes false.
			get { return (bool)this["AutoLaunch"]; }
			set { this["AutoLaunch"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool ShowiTunesAlert
		{
			get { return (bool)this["ShowiTunesAlert"]; }
			set { this["ShowiTunesAlert"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool ShowAppleServiceAlert
		{
			get { return (bool)this["ShowAppleServiceAlert"]; }
			set { this["ShowAppleServiceAlert"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool ShowBonjourServiceAlert
		{
			get { return (bool)this["ShowBonjourServiceAlert"]; }
			set { this["ShowBonjourServiceAlert"] = value; }
		}

		/// <summary>
		/// When the app first ran; DateTime.MinValue until then.
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue("0001-01-01T00:00:00")]
		public DateTime InstallTime
		{
			get { return (DateTime)this["InstallTime"]; }
			set { this["InstallTime"] = value; }
		}
	}
}

using Plugin.Settings.Abstractions;
using Plugin.Settings;

namespace DradaVia.OvaGraphMobile.Helpers
{
	/// <summary>
	/// This is the Settings static class that can be used in your Core solution or in any
	/// of your client applications. All settings are laid out the same exact way with getters
	/// and setters. 
	/// </summary>
	public static class Settings
	{
		/// <summary>
		/// The platform key-value store from Plugin.Settings.
		/// </summary>
		private static ISettings AppSettings
		{
			get
			{
				return CrossSettings.Current;
			}
		}

		#region Setting Constants

		private const string SettingsKey = "settings_key";


		private static readonly string SettingsDefault = string.Empty;
		#endregion


		/// <summary>
		/// Stored under "settings_key". When that key is absent, reading it returns an empty
		/// string.
		/// </summary>
		public static string GeneralSettings
		{
			get
			{
				return AppSettings.GetValueOrDefault(SettingsKey, SettingsDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(SettingsKey, value);
			}
		}
	}
}

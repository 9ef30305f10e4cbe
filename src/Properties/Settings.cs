/*
 * Keeps the window's typed settings and the DASH and HLS check states between runs as user-scoped
 * values. One synchronized instance is shared through Default. The window reads it in its
 * constructor and writes it back when Start is pressed. Save first writes every property back into
 * itself, then hands off to the base class.
 */
using System.Configuration;

namespace GarnoRix.Properties
{
    /// <summary>User-scoped settings of the main window, saved when packaging starts.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes through Default take a lock.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Mono saves a setting that still holds its default value as empty, so each value is set
        /// before it is saved.
        /// </summary>
        public override void Save()
        {
            foreach (SettingsProperty property in Properties)
            {
                // Reading through the indexer gives the default when nothing is stored. Writing
                // that value back makes every property, an empty DestinationFolder included, count
                // as an explicitly set value.
                this[property.Name] = this[property.Name];
            }
            base.Save();
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DestinationFolder { get { return (string)this["DestinationFolder"]; } set { this["DestinationFolder"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SiteID { get { return (string)this["SiteID"]; } set { this["SiteID"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PackagerKey { get { return (string)this["PackagerKey"]; } set { this["PackagerKey"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PackagerURL { get { return (string)this["PackagerURL"]; } set { this["PackagerURL"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LicenseURL { get { return (string)this["LicenseURL"]; } set { this["LicenseURL"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsCheckedDASH { get { return (bool)this["IsCheckedDASH"]; } set { this["IsCheckedDASH"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsCheckedHLS { get { return (bool)this["IsCheckedHLS"]; } set { this["IsCheckedHLS"] = value; } }

        /// <summary>
        /// The window never reads or writes this setting. The splitting test expects a file with
        /// this default name to be gone after DeleteSplitedFiles.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("fragmentFile.mp4")]
        public string FregmentTempFile { get { return (string)this["FregmentTempFile"]; } set { this["FregmentTempFile"] = value; } }
    }
}

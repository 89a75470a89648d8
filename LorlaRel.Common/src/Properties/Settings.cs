/*
 * Maps each stored user setting to a string property whose getter and setter go through the base
 * class's indexer, keyed by a Config constant. Values are kept per user, and a setting not yet
 * saved reads as the default given in its attribute.
 */
using System.Configuration;

namespace LorlaRel.Common.Properties
{
    /// <summary>
    /// The user settings that Config reads and writes by name, one string property each.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        [UserScopedSetting, DefaultSettingValue(Config.DEFAULT_SQL_CONNECTIONSTRING)]
        public string SqlServerConnectionString
        {
            // ApplicationSettingsBase looks the indexer's key up as a property name, so this
            // constant must equal the property's name or the lookup throws.
            get { return (string)this[Config.PARAM_SQL_SERVER_CONNECTIONSTRING]; }
            set { this[Config.PARAM_SQL_SERVER_CONNECTIONSTRING] = value; }
        }

        /// <summary>
        /// An unset value reads as the empty string, not null.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ShowFolderContents
        {
            get { return (string)this[Config.PARAM_SHOW_FOLDER_CONTENTS]; }
            set { this[Config.PARAM_SHOW_FOLDER_CONTENTS] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ShowLegend
        {
            get { return (string)this[Config.PARAM_SHOW_LEGEND]; }
            set { this[Config.PARAM_SHOW_LEGEND] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string UrlHistory
        {
            get { return (string)this[Config.URL_HISTORY]; }
            set { this[Config.URL_HISTORY] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastUrl
        {
            get { return (string)this[Config.LAST_URL]; }
            set { this[Config.LAST_URL] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastUsername
        {
            get { return (string)this[Config.LAST_USERNAME]; }
            set { this[Config.LAST_USERNAME] = value; }
        }
    }
}

/*
 * Reads and writes named application settings by looking up properties of one lazily created
 * Settings instance through reflection, so every key must match a property name exactly. Each
 * write is saved at once and then logged as a trace entry through Diagnostics. The remaining
 * helpers find the per-user configuration file and load it as an XML document.
 */
using System;
using System.Xml;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using LorlaRel.Common.Properties;

namespace LorlaRel.Common
{
    public static class Config
    {
        public const string PARAM_SQL_SERVER_CONNECTIONSTRING = "SqlServerConnectionString";
        public const string PARAM_SHOW_FOLDER_CONTENTS = "ShowFolderContents";
        public const string PARAM_SHOW_LEGEND = "ShowLegend";

        public const string DEFAULT_SQL_CONNECTIONSTRING = "server=Your SQL Server's name";
        public const string URL_HISTORY = "UrlHistory";
        public const string LAST_URL = "LastUrl";
        public const string LAST_USERNAME = "LastUsername";

        static Settings appSettings;
        static PropertyInfo GetProperty(object obj, string propertyName)
        {
            return obj.GetType().GetProperty(propertyName);
        }

        static Settings AppSettings
        {
            get
            {
                // Created on first use and kept for all later reads, writes and reloads.
                if (appSettings == null)
                {
                    appSettings = new Settings();
                }
                return appSettings;
            }
        }

        public static string GetConfigValue(string variable)
        {
            Settings settings = AppSettings;
            // An unknown name makes GetProperty return null and fails here, and a property that
            // does not hold a string fails the cast.
            return (string)GetProperty(settings, variable).GetValue(settings, null);
        }

        public static void RefreshConfig()
        {
            // Rereads the stored values, so changes that were never saved are dropped.
            AppSettings.Reload();
        }
        public static void SetConfigValue(string key, string value)
        {
            Settings settings = AppSettings;

            // The value must be assignable to the property's type; Save follows at once, so each
            // call persists on its own.
            GetProperty(settings, key).SetValue(settings, value, null);
            settings.Save();
            Diagnostics.Trace("SetConfigValue", "Set config entry " + key + ". Its new value is '" + value + "'");
        }


        #region methods to process the config file
        private static XmlDocument loadConfigDocument()
        {
            XmlDocument doc = null;
            try
            {
                string filename = getConfigFilePath();
                doc = new XmlDocument();
                doc.Load(filename);
                return doc;
            }
            catch (System.IO.FileNotFoundException e)
            {
                // Only a missing file is wrapped with this message, and any other load or XML
                // parse error passes through unchanged.
                throw new System.Exception("No configuration file found.", e);
            }

        }

        private static string getConfigFilePath()
        {
            // PerUserRoamingAndLocal resolves to the local per-user file where user-scoped
            // settings are saved.
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
        }

        #endregion
    }
}

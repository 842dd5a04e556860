/*
 * Exposes settings from the application's root web.config through IConfigFileSettings. Open lazily
 * creates one shared instance, and every property reads from the Configuration object opened at
 * that moment.
 */
using System;
using System.Configuration;
using System.Web.Configuration;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Config;

namespace Allabex.Smev3Producer.Addin.Config
{
    public class WebConfig : IConfigFileSettings
    {
        private Configuration configuration;
        private SystemWebSectionGroup systemWebSettings;

        private static WebConfig webConfig;

        private WebConfig()
        {
            configuration = WebConfigurationManager.OpenWebConfiguration("~/");
            systemWebSettings = (SystemWebSectionGroup)configuration.GetSectionGroup("system.web");
        }

        #region IConfigFileSettings

        public bool DebugEnabled
        {
            get { return systemWebSettings.Compilation.Debug; }
        }

        public bool AuthenticationRequired
        {
            // Any authentication mode other than None counts as required.
            get { return systemWebSettings.Authentication.Mode != AuthenticationMode.None; }
        }

        public CredentialInfo Administrator
        {
            get
            {
                KeyValueConfigurationElement adminElem = configuration.AppSettings.Settings["Administrator"];
                // A missing Administrator key yields an empty CredentialInfo rather than an error.
                if (adminElem == null) return new CredentialInfo();
                try
                {
                    return CredentialInfo.Parse(adminElem.Value);
                }
                catch (Exception x)
                {
                    // A value that CredentialInfo.Parse rejects becomes a ConfigException naming
                    // the value and the config file path, with the parse error as inner exception.
                    throw new ConfigException(string.Format("Некорректное значения св-ва Administrator=\"{0}\" в файле конфигурации \"{1}\".", adminElem.Value, configuration.FilePath), x);
                }
            }
        }

        #endregion IConfigFileSettings

        public static WebConfig Open()
        {
            if (webConfig == null) webConfig = new WebConfig();
            return webConfig;
        }
    }
}

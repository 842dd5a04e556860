/*
 * Reads and writes administrator credentials kept in a config file as one appSettings entry,
 * Administrator, whose value is a connection-string-style list of UserName, Password and
 * PasswordHash keys. Open loads a file through the private constructor, and Save writes the
 * current properties back into the same entry. Both reach the file through OpenConfigFile, which
 * maps any path as an exe configuration and throws if the file does not exist. GetPasswordHash
 * builds a salted hash string that a caller can assign to PasswordHash before saving.
 */
using System;
using System.IO;
using System.Configuration;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;

namespace Allabex.RMS.Install
{
    public class AdminConfig
    {
        public AdminConfig() { }

        private AdminConfig(string configFile)
        {
            Configuration config = OpenConfigFile(configFile);

            KeyValueConfigurationElement configElement = config.AppSettings.Settings["Administrator"];

            // A missing entry is added with an empty value, so all three properties stay null, and
            // the addition is not saved here.
            if (configElement == null)
            {
                configElement = new KeyValueConfigurationElement("Administrator", "");
                config.AppSettings.Settings.Add(configElement);
            }

            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = configElement.Value;

            // Keys absent from the stored string leave their property null; for example, a value
            // of only UserName=admin sets UserName alone.
            if (builder.ContainsKey("UserName")) UserName = (string)builder["UserName"];
            if (builder.ContainsKey("Password")) Password = (string)builder["Password"];
            if (builder.ContainsKey("PasswordHash")) PasswordHash = (string)builder["PasswordHash"];
        }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string PasswordHash { get; set; }

        public bool OpenAdminPage { get; set; }

        public string GetPasswordHash(string password)
        {
            if (password == null) throw new ArgumentNullException("password");
            // PBKDF2 over a random 16-byte salt: the salt and the 32-byte key, in Base64.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, 16, 10000))
                return Convert.ToBase64String(pbkdf2.Salt.Concat(pbkdf2.GetBytes(32)).ToArray());
        }

        public void Save(string configFile)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();

            // Null properties are written as empty strings, so every saved entry carries all three
            // keys.
            builder.Add("UserName", UserName ?? "");
            builder.Add("Password", Password ?? "");
            builder.Add("PasswordHash", PasswordHash ?? "");

            Configuration config = OpenConfigFile(configFile);

            KeyValueConfigurationElement element = config.AppSettings.Settings["Administrator"];

            if (element == null)
            {
                element = new KeyValueConfigurationElement("Administrator", "");
                config.AppSettings.Settings.Add(element);
            }

            element.Value = builder.ConnectionString;

            // Minimal mode writes only settings that differ from inherited values.
            config.Save(ConfigurationSaveMode.Minimal, false);
        }

        public static AdminConfig Open(string configFile)
        {
            return new AdminConfig(configFile);
        }

        private Configuration OpenConfigFile(string configFile)
        {
            if (!File.Exists(configFile)) throw new FileNotFoundException(string.Format("Файл конфигурации \"{0}\" не найден.", configFile));

            ExeConfigurationFileMap execonfigMap = new ExeConfigurationFileMap();
            execonfigMap.ExeConfigFilename = configFile;

            return ConfigurationManager.OpenMappedExeConfiguration(execonfigMap, ConfigurationUserLevel.None);
        }
    }
}

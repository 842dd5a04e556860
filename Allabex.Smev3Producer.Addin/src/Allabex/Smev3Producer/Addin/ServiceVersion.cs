/*
 * Reports the add-in's version from its own assembly as Major.Minor.Build text and derives a
 * Version object and a date from it. Current builds a fresh instance on each access. GetDate adds
 * the build number as days to a fixed base date.
 */
using System;
using System.Reflection;
using Allabex.RemoteMessaging.Services;

namespace Allabex.Smev3Producer.Addin
{
    public sealed class ServiceVersion : ISidServiceVersion, IVersion
    {
        private ServiceVersion()
        {
            Assembly currentAssembly = this.GetType().Assembly;
            Version assemblyVersion = currentAssembly.GetName().Version;
            Version = String.Format("{0}.{1}.{2}", assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
        }

        public string Version { get; private set; }

        public Version GetVersion()
        {
            string version = Current.Version;

            int suffixStart = version.IndexOf(" (");

            // Drops any text from " (" onward so that the Version constructor gets only digits and
            // dots.
            if (suffixStart > -1) version = version.Substring(0, suffixStart);

            return new Version(version);
        }

        public DateTime GetDate()
        {
            Version version = GetVersion();

            TimeSpan span = TimeSpan.FromDays(version.Build);

            return new DateTime(2000, 1, 1) + span;
        }

        public static ServiceVersion Current
        {
            get { return new ServiceVersion(); }
        }
    }
}

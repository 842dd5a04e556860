/*
 * Reports the plug-in assembly version as Major.Minor.Build and derives a build date from the
 * Build number.
 */
using Allabex.RemoteMessaging.Services;
using System;
using System.Reflection;

namespace Allabex.Smev4Podd.Addin
{
    public sealed class ServiceVersion : ISidServiceVersion, IVersion
    {
        private ServiceVersion()
        {
            Assembly assembly = this.GetType().Assembly;
            var version = assembly.GetName().Version;
            this.Version = $"{version.Major}.{version.Minor}.{version.Build}";
        }

        public string Version { get; private set; }

        public Version GetVersion()
        {
            // Current builds a new instance on each access, and any text from " (" onward is cut
            // before parsing.
            string assemblyVersion = Current.Version;
            int index = assemblyVersion.IndexOf(" (");
            if (index > -1)
                assemblyVersion = assemblyVersion.Substring(0, index);
            return new Version(assemblyVersion);
        }

        public DateTime GetDate()
        {
            Version ver = GetVersion();
            // Build counts days from the base day: Build 0 gives the base day itself, and Build 10
            // gives ten days later.
            TimeSpan timeSpan = TimeSpan.FromDays(ver.Build);
            return new DateTime(2000, 01, 01) + timeSpan;
        }

        public static ServiceVersion Current
        {
            get { return new ServiceVersion(); }
        }
    }
}

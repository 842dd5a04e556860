using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;

namespace Allabex.RemoteMessaging.Setups.IisappSetup
{
    public class IisConfig
    {
        #region C-Tors

        /// <summary>
        /// Private constructors make Open the only entry point, and Open checks that the folder
        /// exists.
        /// </summary>
        private IisConfig()
        {
            Websites = new List<SiteInfo>(); //list of IIS web sites(iis-7 by default has only one site - Default Web Site).
            AppPools = new List<AppPoolInfo>(); //list of aplication pools
        }

        private IisConfig(string appPath)
            : this()
        {
            ApplicationPath = appPath;
            Websites.AddRange(IIS.Curent.GetWebsiteInfos());
            // Before IIS 6.0 there are no application pools, so AppPools stays empty.
            if (IIS.Curent.Version >= IIS.v60)
                AppPools.AddRange(IIS.Curent.GetAppPoolInfos());
            IISVersion = IIS.Curent.Version;
            HttpScheme = Uri.UriSchemeHttp;
            // The scheme and port are defaults only; nothing shown binds them to a site.
            HttpPort = 80;
        }

        #endregion

        public Version IISVersion { get; private set; } //the version of IIS(such as 6.0 or 7.0, 5.1)

        public string ApplicationPath { get; set; } //the path to the application

        public List<SiteInfo> Websites { get; private set; } //list of IIS web sites
        public string Website { get; set; } //a web site where the application is installed
        public string VirtualPath { get; set; } //a virtual path within the web site

        public List<AppPoolInfo> AppPools { get; private set; } //list of aplication pools
        public string AppPool { get; set; } //a name of application pool where the application is running

        public string HttpScheme { get; set; } //http or https
        public int HttpPort { get; set; } //a number of a port to bound with the web site
        public string DefaultPage { get; set; } //a name of a default page.

        #region Public

        public string GetSiteID(string siteName)
        {
            // Throws if two sites share the same comment ignoring case, and throws if any site has
            // a null Comment.
            var siteInfo =
                Websites.
                SingleOrDefault(site => site.Comment.Equals(siteName, StringComparison.CurrentCultureIgnoreCase));
            if (siteInfo == null)
                return null;
            return siteInfo.SiteID;
        }

        public static IisConfig Open(string appPath)
        {
            if (!Directory.Exists(appPath))
                throw new DirectoryNotFoundException(string.Format("Путь \"{0}\" не найден.", appPath));
            return new IisConfig(appPath);
        }

        public void RegisterScriptMaps(string siteID, string vdir)
        {
            //установка для ASP.NET дополнительных отображений скриптов (для обработки файлов типов .asax, .compile, .cs, .csproj, .cshtm, .cshtml, .vb, .vbproj, .webinfo) для чего применяется утилита aspnet_regiis.exe
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            //Start a new process.
            var startInfo = new ProcessStartInfo();
            // Always the 64-bit Framework path, matching the fallback used in
            // EnableAspnetIsapiDlls.
            startInfo.FileName = Path.Combine(windir, @"Microsoft.NET\Framework64\v4.0.30319\aspnet_regiis.exe");
            // Example: siteID "1" and vdir "App\" give -s "1/ROOT/App"; quotes are stripped so
            // they cannot break the argument.
            startInfo.Arguments = string.Format("-s \"{0}/ROOT/{1}\"", StripQuotes(siteID), StripQuotes(vdir));
            startInfo.CreateNoWindow = true; //prevents a new command prompt from opening
            startInfo.UseShellExecute = false;
            // The process is started without waiting, so script maps may not be registered yet
            // when this returns, and the exit code is never checked.
            Process.Start(startInfo).Dispose();
        }

        #endregion

        private static string StripQuotes(string value)
        {
            if (value == null)
                return null;
            // Only trailing backslashes are trimmed; leading ones stay.
            return value.Replace("\"", string.Empty).TrimEnd('\\');
        }
    }
}

/*
 * Manages the local IIS through ADSI metabase entries. One shared instance reads the installed
 * version from the registry, lists sites, application pools and virtual directories as SiteInfo,
 * AppPoolInfo and AppInfo objects, and creates or removes pools and applications. Each method
 * opens its own wrapper bound to "localhost", walks its DirectoryEntry children filtered by schema
 * class name and disposes it when done, so no metabase state is kept between calls. CreateApp
 * binds the new application to a pool by name, so that pool has to exist first.
 */
using System;
using Allabex.RemoteMessaging.Setups.IisappSetup.Adsi;
using Microsoft.Win32;
using System.IO;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Linq;

namespace Allabex.RemoteMessaging.Setups.IisappSetup
{
    public class IIS
    {
        /// <summary>
        /// Holds the lazily created singleton returned by Curent; because the constructor is
        /// private, this is the only instance.
        /// </summary>
        private static IIS current;

        private IIS()
        {
        }

        /// <summary>
        /// Версия IIS 5.1
        /// </summary>
        public static readonly Version v51 = new Version(5, 1);

        /// <summary>
        /// Версия IIS 6.0
        /// </summary>
        public static readonly Version v60 = new Version(6, 0);

        /// <summary>
        /// Версия IIS 7.0
        /// </summary>
        public static readonly Version v70 = new Version(7, 0);

        /// <summary>
        /// Версия IIS 7.5(Microsoft IIS 7.5 включен в Windows Server 2008 R2 и, кажется, также в Windows 7)
        /// </summary>
        public static readonly Version v75 = new Version(7, 5);

        /// <summary>
        /// Версия IIS 8.0
        /// </summary>
        public static readonly Version v80 = new Version(8, 0);

        /// <summary>
        /// True when the InetStp key exists under HKLM; only the key's presence is checked, and
        /// none of its values are read.
        /// </summary>
        public bool Installed
        {
            get
            {
                using (var rKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                    return rKey != null;
            }
        }

        /// <summary>
        /// Builds the version from the MajorVersion and MinorVersion values of the same key, e.g. 7
        /// and 5 give 7.5, which compares as newer than v60. IIS must be installed (see Installed),
        /// and both values must be stored as DWORDs for the int casts to succeed.
        /// </summary>
        public Version Version
        {
            get
            {
                using (var rKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                {
                    int majorVersion = (int)rKey.GetValue("MajorVersion");
                    int minorVersion = (int)rKey.GetValue("MinorVersion");
                    return new Version(majorVersion, minorVersion);
                }
            }
        }

        /// <summary>
        /// Creates the instance on first access and returns that same instance afterwards; members
        /// of this class also go through it rather than using this.
        /// </summary>
        public static IIS Curent
        {
            get
            {
                if (current == null)
                    current = new IIS();
                return current;
            }
        }

        /// <summary>
        /// Включение DLL-библиотек, предоставляющих поддержку HTTP-запросов для ASP.NET.
        /// </summary>
        public void EnableAspnetIsapiDlls()
        {
            using (var w3svc = new IIsWebService("localhost"))
            {
                // Collects every registered extension file whose path contains the v4.0.30319
                // aspnet_isapi.dll folder and name, whichever Framework folder it sits in.
                List<string> aspnetIsapi = w3svc.ListExtensionFiles().Where(file=>file.Contains(@"\v4.0.30319\aspnet_isapi.dll")).ToList();
                // When none is registered, falls back to the 64-bit Framework copy under
                // SystemRoot, e.g.
                // C:\Windows\Microsoft.NET\Framework64\v4.0.30319\aspnet_isapi.dll.
                if(aspnetIsapi.Count==0)
                {
                    string windir = Environment.GetEnvironmentVariable("SystemRoot");
                    aspnetIsapi.Add(Path.Combine(windir, @"Microsoft.NET\Framework64\v4.0.30319\aspnet_isapi.dll"));
                }
                // Each path's record is deleted first and then added again with both flag
                // arguments true and the same ASP.NET v4.0.30319 description, so files that were
                // already listed and the fallback path end up with the same settings.
                aspnetIsapi.ForEach(file => w3svc.DeleteExtensionFileRecord(file));
                aspnetIsapi.ForEach(file => w3svc.AddExtensionFile(file, true, "ASP.NET v4.0.30319", true, "ASP.NET v4.0.30319"));
            }
        }

        /// <summary>
        /// Returns one SiteInfo per child of the web service entry whose schema class is
        /// IIsWebServer, using the entry name as SiteID; other child classes are skipped.
        /// </summary>
        public SiteInfo[] GetWebsiteInfos()
        {
            var sites = new List<SiteInfo>();
            using (var w3svc = new IIsWebService("localhost"))
            {
                foreach (DirectoryEntry childEntry in w3svc.Children)
                {
                    if (childEntry.SchemaClassName == "IIsWebServer")
                    {
                        var siteInfo = new SiteInfo();
                        siteInfo.SiteID = childEntry.Name;
                        // Scans the properties for ServerComment and stops at the first match; a
                        // site without that property keeps a null Comment.
                        foreach (PropertyValueCollection prop in childEntry.Properties)
                        {
                            if (prop.PropertyName == "ServerComment")
                            {
                                siteInfo.Comment = (string)prop.Value;
                                break;
                            }
                        }
                        sites.Add(siteInfo);
                    }
                }
            }
            return sites.ToArray();
        }

        /// <summary>
        /// Returns one AppPoolInfo per IIsApplicationPool child; IisConfig calls it only on IIS 6.0
        /// or later.
        /// </summary>
        public AppPoolInfo[] GetAppPoolInfos()
        {
            var appPools = new List<AppPoolInfo>();
            using (var appPoolsEntry = new IIsApplicationPools("localhost"))
            {
                foreach (DirectoryEntry entry in appPoolsEntry.Children)
                {
                    if (entry.SchemaClassName == "IIsApplicationPool")
                    {
                        var appPoolInfo = new AppPoolInfo();
                        appPoolInfo.Name = entry.Name;
                        // Copies each known property by name. A property the entry does not report
                        // leaves the default in place: false, 0, or null for the nullable fields.
                        // Each cast needs the stored value to have exactly that type.
                        foreach (PropertyValueCollection prop in entry.Properties)
                        {
                            if (prop.PropertyName == "AppPoolAutoStart")
                                appPoolInfo.AutoStart = (bool)prop.Value;
                            if (prop.PropertyName == "ManagedRuntimeVersion")
                            {
                                appPoolInfo.DotNetVersion = (string)prop.Value;
                            }
                            if (prop.PropertyName == "AppPoolState")
                                appPoolInfo.State = (int)prop.Value;
                            if (prop.PropertyName == "AppPoolIdentityType")
                                appPoolInfo.IdentityType = (int)prop.Value;
                            if (prop.PropertyName == "ManagedPipelineMode")
                                appPoolInfo.PipelineMode = (int)prop.Value;
                            if (prop.PropertyName == "Enable32BitAppOnWin64")
                                appPoolInfo.Is32BitApp = (bool)prop.Value;
                        }
                        appPools.Add(appPoolInfo);
                    }
                }
            }
            return appPools.ToArray();
        }

        /// <summary>
        /// Matches only IIsApplicationPool children and ignores case under the current culture, so
        /// "appPool1" finds a pool named "AppPool1".
        /// </summary>
        public bool AppPoolExists(string appPoolName)
        {
            using (var appPoolsEntry = new IIsApplicationPools("localhost"))
            {
                foreach (DirectoryEntry entry in appPoolsEntry.Children)
                {
                    if (entry.SchemaClassName == "IIsApplicationPool" &&
                        entry.Name.Equals(appPoolName, StringComparison.CurrentCultureIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        public void CreatePool(AppPoolInfo appPool)
        {
            using (var appPoolsEntry = new IIsApplicationPools("localhost"))
            {
                //Create application pool
                using (DirectoryEntry poolEntry = appPoolsEntry.Children.Add(appPool.Name, "IIsApplicationPool"))
                {
                    poolEntry.Properties["AppPoolAutoStart"].Value = appPool.AutoStart;
                    //создаем для пула приложений параметры, изменяющие описанное поведение пула по-умолчанию
                    poolEntry.Properties["ManagedRuntimeVersion"].Value = appPool.DotNetVersion;
                    poolEntry.Properties["AppPoolIdentityType"].Value = appPool.IdentityType;
                    // PipelineMode and Is32BitApp are written only when set, so a null leaves the
                    // value IIS would otherwise give a new pool.
                    if(appPool.PipelineMode.HasValue)
                        poolEntry.Properties["ManagedPipelineMode"].Value = appPool.PipelineMode;
                    if (appPool.Is32BitApp.HasValue)
                        poolEntry.Properties["Enable32BitAppOnWin64"].Value = appPool.Is32BitApp;
                    poolEntry.Properties["IdleTimeout"].Value = 0; //по умолчанию отключаем даже отслеживание поддержки активности в качестве бездействия приложения, чтобы оно не выгружалось из памяти
                    poolEntry.Properties["PeriodicRestartTime"].Value = 0; //по умолчанию отключаем периодический перезапуск приложения
                    // Children.Add only stages the entry; this call persists the pool and every
                    // property set above.
                    poolEntry.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Removes the first IIsApplicationPool child whose name matches, ignoring case; if none
        /// matches, nothing happens.
        /// </summary>
        public void DeletePool(string appPoolName)
        {
            using (var appPoolsEntry = new IIsApplicationPools("localhost"))
            {
                foreach (DirectoryEntry entry in appPoolsEntry.Children)
                {
                    if (entry.SchemaClassName == "IIsApplicationPool" &&
                        entry.Name.Equals(appPoolName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The loop ends right after the removal, so enumeration does not go on
                        // over the children collection it has just changed.
                        appPoolsEntry.Children.Remove(entry);
                        break;
                    }
                }
            }
        }

        public string[] EnumAppsInPool(string appPoolName)
        {
            using(var appPool = new IIsApplicationPool("localhost", appPoolName))
            {
                return appPool.EnumAppsInPool();
            }
        }

        /// <summary>
        /// Lists the virtual directories directly under the site root identified by siteID (a
        /// SiteID from GetWebsiteInfos) and takes AppFriendlyName as the comment; deeper paths are
        /// not visited.
        /// </summary>
        public AppInfo[] GetAppInfos(string siteID)
        {
            var apps = new List<AppInfo>();
            using (var siteEntry = new IIsRoot("localhost", siteID))
            {
                foreach (DirectoryEntry entry in siteEntry.Children)
                {
                    if (entry.SchemaClassName == "IIsWebVirtualDir")
                    {
                        var appInfo = new AppInfo();
                        appInfo.AppName = entry.Name;
                        foreach (PropertyValueCollection prop in entry.Properties)
                        {
                            if (prop.PropertyName == "AppFriendlyName")
                            {
                                appInfo.Comment = prop.Value.ToString();
                                break;
                            }
                        }
                        apps.Add(appInfo);
                    }
                }
            }
            return apps.ToArray();
        }

        public bool AppExists(string siteID, string appName)
        {
            using (var siteEntry = new IIsRoot("localhost", siteID))
            {
                foreach (DirectoryEntry entry in siteEntry.Children)
                {
                    if (entry.SchemaClassName == "IIsWebVirtualDir" &&
                        entry.Name.Equals(appName, StringComparison.CurrentCultureIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates a virtual directory under the site root, points it at physicalPath, turns it
        /// into an application in appPoolName, and then commits.
        /// </summary>
        public void CreateApp(string siteID, string appName, string physicalPath, string appPoolName)
        {
            using (var iSite = new IIsRoot("localhost", siteID))
            {
                // IIS 6.0 and later get pooled isolation; older versions such as 5.1 compare below
                // v60 and get out-of-process isolation.
                int appIsolation = IIS.Curent.Version >= IIS.v60 ? AppIsolated.POOLED_PROCESS : AppIsolated.OUT_OF_PROCESS;
                //create application
                using (DirectoryEntry app = iSite.Children.Add(appName, "IIsWebVirtualDir"))
                {
                    app.Properties["Path"].Value = physicalPath;
                    // The final false argument tells AppCreate3 not to create the pool, so on IIS
                    // 6.0 and later appPoolName must already exist.
                    app.Invoke("AppCreate3", new object[] { appIsolation, appPoolName, false });
                    app.Properties["AppFriendlyName"].Value = appName;

                    // Saves Path, the application settings and AppFriendlyName together;
                    // GetAppInfos later reads that name back as the comment.
                    app.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Runs the four-argument overload first, because the virtual directory has to be committed
        /// before it can be reopened by site and name to set DefaultDoc.
        /// </summary>
        public void CreateApp(string siteID, string appName, string physicalPath, string appPoolName, string defaultPage)
        {
            CreateApp(siteID, appName, physicalPath, appPoolName);
            using (var appEntry = new IIsWebVirtualDir("localhost", siteID, appName))
            {
                appEntry.Properties["DefaultDoc"].Value = defaultPage;
                appEntry.CommitChanges();
            }
        }

        /// <summary>
        /// Removes the first direct IIsWebVirtualDir child of the site root whose name matches,
        /// ignoring case, and stops right after the removal as DeletePool does; nothing happens
        /// when no child matches.
        /// </summary>
        public void DeleteApp(string siteID, string appName)
        {
            using (var siteEntry = new IIsRoot("localhost", siteID))
            {
                foreach (DirectoryEntry entry in siteEntry.Children)
                {
                    if (entry.SchemaClassName == "IIsWebVirtualDir" &&
                        entry.Name.Equals(appName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        siteEntry.Children.Remove(entry);
                        break;
                    }
                }

            }
        }
    }
}

/*
 * Installs the configured application on the local IIS in a fixed order: the pool if needed, then
 * the application with its default page, the ASP.NET 4.0 ISAPI registration and the script maps.
 * Website is passed where a site ID is expected, so it must already hold one.
 */
using System;
using Allabex.RemoteMessaging.Setups.IisappSetup.Adsi;

namespace Allabex.RemoteMessaging.Setups.IisappSetup
{
    public static class IisExtensions
    {
        public static void CreateAppAndPool(this IIS iis,IisConfig iisConfig)
        {
            //create pool
            if (IIS.Curent.Version >= IIS.v60 && !IIS.Curent.AppPoolExists(iisConfig.AppPool))
            {
                // The pool settings are fixed whatever iisConfig holds: .NET v4.0, LocalSystem
                // identity, Classic pipeline, and 32-bit mode off.
                var appPool = new AppPoolInfo()
                {
                    Name = iisConfig.AppPool,
                    AutoStart = true,
                    DotNetVersion = "v4.0",
                    IdentityType = AppPoolIdentityType.LOCAL_SYSTEM,
                    PipelineMode = ManagedPipelineMode.Classic,
                    Is32BitApp = false,
                };
                IIS.Curent.CreatePool(appPool);
            }
            //create application
            IIS.Curent.CreateApp(iisConfig.Website, iisConfig.VirtualPath, iisConfig.ApplicationPath, iisConfig.AppPool, iisConfig.DefaultPage);
            // Like the pool step, the ISAPI registration runs only on IIS 6.0 or later.
            if (IIS.Curent.Version >= IIS.v60)
                IIS.Curent.EnableAspnetIsapiDlls();

            iisConfig.RegisterScriptMaps(iisConfig.Website, iisConfig.VirtualPath);
        }
    }
}

/*
 * Hosts the plug-in's web application. It sets the Npgsql compatibility switches once, before the
 * type is first used, and adds the plug-in's routes to the base ones.
 */
using Allabex.RemoteMessaging.Services.Web;
using System;
using System.Web.Routing;

namespace Allabex.Smev4Podd.Addin
{
    public class WebApplication
        : ServiceApplicationBase
    {
        static WebApplication()
        {
            //FIX: Npgsql v6.0.0 hacks -----
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            AppContext.SetSwitch("Npgsql.DisableDateTimeInfinityConversions", true);
        }

        protected override void RegisterRoutes(RouteCollection routes)
        {
            // Base routes are registered first, then the plug-in's.
            base.RegisterRoutes(routes);

            ServiceRouter.RegisterEndpoints(routes);
        }
    }
}

/*
 * Web application entry that sets Npgsql switches, adds service endpoints to the routes and closes
 * the channel at shutdown.
 */
using System;
using System.Web.Routing;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Web;

namespace Allabex.Smev3Producer.Addin
{
    public class WebApplication : ServiceApplicationBase
    {
        static WebApplication()
        {
            // Runs once before the class is first used; keeps Npgsql's legacy timestamp mapping
            // and turns off infinity date conversion.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            AppContext.SetSwitch("Npgsql.DisableDateTimeInfinityConversions", true);
        }

        protected override void RegisterRoutes(RouteCollection routes)
        {
            base.RegisterRoutes(routes);
            ServiceRouter.RegisterEndpoints(routes);
        }

        protected override void Application_End()
        {
            base.Application_End();
            // The channel is closed after the base shutdown work.
            Channel.Close();
        }
    }
}

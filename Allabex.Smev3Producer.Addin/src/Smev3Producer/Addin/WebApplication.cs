/*
 * Hosts the service as a web application: it adds the service's endpoint routes after the base
 * routes and closes the channel once base shutdown finishes.
 */
using System.Web.Routing;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Web;

namespace Smev3Producer.Addin
{
	public class WebApplication: ServiceApplicationBase
	{
		#region Routes
		protected override void RegisterRoutes(RouteCollection routes)
		{
			base.RegisterRoutes(routes);
			ServiceRouter.RegisterEndpoints(routes);
		}
		#endregion


		#region Overrides
		protected override void Application_End()
		{
			base.Application_End();
			((IChannelRuntime)Channel).Close();
		}
		#endregion
	}
}

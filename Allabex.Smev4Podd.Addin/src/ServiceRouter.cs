/*
 * Offers the route-registration hook that WebApplication calls after the base routes.
 */
using System.Web.Routing;

namespace Allabex.Smev4Podd.Addin
{
    public class ServiceRouter
    {
        public static void RegisterEndpoints(RouteCollection routes)
        {
        }
    }
}

/*
 * Registers the service's MVC route and handles raw HTTP requests for the channel.
 * RegisterEndpoints maps URLs of the form service.ashx/SID/{Action}/{Id} to ServiceController,
 * using its default action and an optional id. RouteRequest rejects a null context.
 */
using Allabex.RemoteMessaging.Properties;
using Allabex.RemoteMessaging;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Net;
using Allabex.RemoteMessaging.Services.Web;
using Allabex.RemoteMessaging.Services;

namespace Smev3Producer.Addin
{
    /// <summary>
    /// Маршрутизатор сервиса <strong>Smev3Producer.Addin</strong>.
    /// </summary>
    public sealed class ServiceRouter : ServiceRouterBase<ServiceChannel>
    {
        /// <summary>
        /// Регистрация маршрутизаторов сервиса.
        /// </summary>
        /// <param name="routes">Коллекция маршрутов, где выполняется регистрация маршрутизаторов сервиса.</param>
        public static void RegisterEndpoints(RouteCollection routes)
        {
            if (routes == null)
                throw new ArgumentNullException("routes");

            var controllerName = ServiceController.ControllerName;
            // The SID{#} placeholder is replaced with SID, so an SID of "smev" gives
            // service.ashx/smev/{Action}/{Id}. TrimEnd removes a trailing slash so no empty
            // segment appears before {Action}.
            var url = ("service.ashx/SID{#}".Replace("SID{#}", SID)).TrimEnd('/') + "/{Action}/{Id}";
            var defaults = new { controller = ServiceController.ControllerName, action = ServiceController.DefaultActionName, id = UrlParameter.Optional };
            // Controller lookup is limited to ServiceController's namespace, so a same-named
            // controller elsewhere is not picked.
            var namespaces = new String[] { typeof(ServiceController).Namespace };
            routes.MapRoute(controllerName, url, defaults, namespaces);
        }

        /// <summary>
        /// Обработка HTTP-запроса.
        /// </summary>
        /// <param name="httpContext">Контекст HTTP-запроса.</param>
        protected override void RouteRequest(HttpContext httpContext)
        {
            if (httpContext == null)
                throw new ArgumentNullException("httpContext");

            try
            {
            }
            catch (Exception ex)
            {
                LogError(ex);

                var message = ex.ToString();
                FinishRequest(httpContext, new HttpStatusResult(HttpStatusCode.InternalServerError, message));
            }
        }
    }
}

/*
 * Connects HTTP requests for the channel's web application to ServiceController. RegisterEndpoints
 * maps a fixed "smev3-push" path and a path built from SID, with optional action and id segments,
 * both leading to the controller's default action. RouteRequest then runs a new controller for
 * each request.
 */
using Allabex.RemoteMessaging.Services.Web;
using System;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Allabex.Smev3Producer.Addin
{
    /// <summary>
    /// Маршрутизатор обращений к сервису.
    /// </summary>
    public sealed class ServiceRouter : ServiceRouterBase<ServiceChannel>
    {
        #region Methods: Public

        /// <summary>
        /// Регистрация точек входа.
        /// </summary>
        /// <param name="routes">Таблица маршрутизации.</param>
        public static void RegisterEndpoints(RouteCollection routes)
        {
            if (routes == null) throw new ArgumentNullException("routes");

            // Routes are matched in registration order; this fixed path needs no SID and leads to
            // the default action.
            routes.MapRoute(ServiceController.ControllerName + "Smev3Push", 
                "smev3-push", 
                new { controller = ServiceController.ControllerName, action = ServiceController.DefaultActionName },
                new[] { typeof(ServiceController).Namespace });

            // SID replaces the placeholder and trailing slashes are trimmed before the segments
            // are appended; for example, SID "ab/" gives "service.ashx/ab/{Action}/{Id}".
            routes.MapRoute(ServiceController.ControllerName,
                "service.ashx/SID{#}".Replace("SID{#}", SID).TrimEnd('/') + "/{Action}/{Id}",
                new
                {
                    controller = ServiceController.ControllerName,
                    action = ServiceController.DefaultActionName,
                    id = UrlParameter.Optional
                },
                new[] { typeof(ServiceController).Namespace });
        }

        #endregion
        #region Methods: Protected override

        protected override void RouteRequest(HttpContext httpContext)
        {
            if (httpContext == null) throw new ArgumentNullException("httpContext");

            // Any failure in the controller is logged in full and answered with HTTP 500 carrying
            // only a general text, so no exception or its details leave the router.
            try
            {
                // A fresh controller handles each request and is invoked through its IHttpHandler
                // interface.
                IHttpHandler httpHandler = new ServiceController();
                httpHandler.ProcessRequest(httpContext);
            }
            catch (Exception ex)
            {
                LogError(ex);

                string error = "Внутренняя ошибка сервера.";
                FinishRequest(httpContext, new HttpStatusResult(HttpStatusCode.InternalServerError, error));
            }
        }

        #endregion
    }
}

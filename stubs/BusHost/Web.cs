// Stand-in for the message bus host's web types (namespace Allabex.RemoteMessaging.Services.Web):
// the HttpApplication an add-in's web application derives from, and the bases of its request
// router and MVC handler. Each hosted channel runs in its own ASP.NET application domain, so the
// channel of the domain is a static of ServiceApplicationBase. Written from the add-ins' calls.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Logging;

namespace Allabex.RemoteMessaging.Services.Web
{
    /// <summary>The web application of a channel add-in.</summary>
    public class ServiceApplicationBase : HttpApplication
    {
        /// <summary>The channel runtime of this application domain (set by the host).</summary>
        public static WebappRutimeBase Channel { get; set; }

        protected void Application_Start() => RegisterRoutes(RouteTable.Routes);

        /// <summary>The base routes: requests under service.ashx/&lt;SID&gt; go to the add-in's router, if it has one.</summary>
        protected virtual void RegisterRoutes(RouteCollection routes)
        {
            Type[] types;
            try { types = Channel?.GetType().Assembly.GetTypes() ?? new Type[0]; }
            catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var router = types.FirstOrDefault(t => !t.IsAbstract && t.BaseType != null
                && t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == typeof(ServiceRouterBase<>));
            if (router != null)
                routes.Add(new Route("service.ashx/" + Channel.Info.SID + "/{*path}", new RouterRouteHandler(router)));
        }

        class RouterRouteHandler : IRouteHandler
        {
            readonly Type router;
            public RouterRouteHandler(Type router) { this.router = router; }
            public IHttpHandler GetHttpHandler(RequestContext requestContext) => (IHttpHandler)Activator.CreateInstance(router);
        }

        protected virtual void Application_End() { }
    }

    /// <summary>An answer with an HTTP status and a text.</summary>
    public class HttpStatusResult : ActionResult
    {
        public HttpStatusResult(HttpStatusCode statusCode, string description)
        {
            StatusCode = statusCode;
            Description = description;
        }

        public HttpStatusCode StatusCode { get; }
        public string Description { get; }

        public override void ExecuteResult(ControllerContext context) => Write(context.HttpContext.Response);

        internal void Write(HttpResponseBase response)
        {
            response.StatusCode = (int)StatusCode;
            response.ContentType = "text/plain";
            response.ContentEncoding = Encoding.UTF8;
            if (Description != null) response.Write(Description);
        }
    }

    /// <summary>Base of an add-in's handler of the requests to its channel.</summary>
    public abstract class ServiceRouterBase<T> : IHttpHandler where T : WebappRutimeBase
    {
        public static string SID => ServiceApplicationBase.Channel?.Info.SID;

        public T Channel => (T)ServiceApplicationBase.Channel;

        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context) => RouteRequest(context);

        protected abstract void RouteRequest(HttpContext httpContext);

        protected void FinishRequest(HttpContext httpContext, HttpStatusResult result)
        {
            result.Write(new HttpResponseWrapper(httpContext.Response));
            // Not Response.End: its ThreadAbortException would reach the router's own catch blocks.
            httpContext.ApplicationInstance.CompleteRequest();
        }

        public void LogTrace(string text) => Channel.LogTrace(text);

        public void LogError(Exception ex) => Channel.LogError(ex);
    }

    /// <summary>Base of an add-in's MVC controller, usable as an HTTP handler.</summary>
    public abstract class ServiceMvcHandlerBase<T> : Controller, IHttpHandler where T : WebappRutimeBase
    {
        public T Channel => (T)ServiceApplicationBase.Channel;

        protected abstract string GetControllerName();

        bool IHttpHandler.IsReusable => false;

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            var wrapper = new HttpContextWrapper(context);
            // The route of the controller, not the router's base route in front of it.
            var routeData = RouteTable.Routes.OfType<Route>().Where(r => r.RouteHandler is MvcRouteHandler)
                .Select(r => r.GetRouteData(wrapper)).FirstOrDefault(d => d != null) ?? new RouteData();
            routeData.Values["controller"] = GetControllerName();
            ((IController)this).Execute(new RequestContext(wrapper, routeData));
        }

        public void LogTrace(string text) => Channel.LogTrace(text);

        public void LogError(Exception ex) => Channel.LogError(ex);

        public void LogError(string text, Exception ex) => Channel.LogError(new Exception(text, ex));
    }

    public static class RequestExtensions
    {
        public static bool IsWsdlRequest(this HttpRequest request) => IsWsdlRequest(new HttpRequestWrapper(request));

        /// <summary>True for a GET whose query string is "wsdl" (?wsdl or ?WSDL).</summary>
        public static bool IsWsdlRequest(this HttpRequestBase request) =>
            request.HttpMethod == "GET" && request.QueryString.AllKeys.Any(k => k == null
                ? request.QueryString.GetValues(k).Any(v => string.Equals(v, "wsdl", StringComparison.OrdinalIgnoreCase))
                : string.Equals(k, "wsdl", StringComparison.OrdinalIgnoreCase));

        /// <summary>The request line, headers and body, as a log shows them.</summary>
        public static string GetInfo(this HttpRequest request)
        {
            var text = new StringBuilder().AppendLine($"{request.HttpMethod} {request.RawUrl}");
            foreach (string name in request.Headers) text.AppendLine($"{name}: {request.Headers[name]}");
            request.InputStream.Position = 0;
            text.AppendLine().Append(request.ContentEncoding.GetString(new System.IO.BinaryReader(request.InputStream).ReadBytes((int)request.InputStream.Length)));
            request.InputStream.Position = 0;
            return text.ToString();
        }
    }
}

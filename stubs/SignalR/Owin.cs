// Stand-in for Owin's IAppBuilder and SignalR's MapSignalR (packages not served here): the Startup class
// maps its handlers on the builder that SignalRModule hands it when the application starts.
using System;
using System.Web;
using Microsoft.AspNet.SignalR;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>Serves the requests under path (application-relative, e.g. "/signalr") with handler.</summary>
        IAppBuilder Map(string path, Action<HttpContext> handler);
    }

    public static class OwinExtensions
    {
        /// <summary>Serves the hubs at /signalr, created through the resolver set at this time.</summary>
        public static IAppBuilder MapSignalR(this IAppBuilder app) =>
            app.Map("/signalr", new HubDispatcher(GlobalHost.DependencyResolver).ProcessRequest);
    }
}

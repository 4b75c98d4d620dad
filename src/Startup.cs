/*
 * Sets up SignalR for an OWIN host by installing a custom dependency resolver, mapping SignalR,
 * then setting the connection timeout, the keep-alive and a heartbeat interval derived from the
 * timeout. Any exception is logged and not rethrown.
 */
using System;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Configuration;
using Owin;
using TLibs;
using TWebApi;

namespace AmsServer
{
	public class Startup
	{
        public Startup()
        {
        }

		public void Configuration(IAppBuilder app)
		{
            // Never assigned in this method, so the heartbeat calculation always falls back to
            // DefaultConnectionTimeout.
            int? signalRTimeout = null;
            try
            {
                TDebug.Log("Server - Startup");

				// Assigned before MapSignalR so the mapping picks up this resolver.
				GlobalHost.DependencyResolver = new TDependencyResolver();

				app.MapSignalR();

                GlobalHost.Configuration.ConnectionTimeout = TimeSpan.FromSeconds(Convert.ToInt32(Constants.SignalTimeoutSeconds));
                GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds(20);

                IConfigurationManager config = GlobalHost.Configuration;

                double? timeout;
                if (config.ConnectionTimeout == null)
                {
                    timeout = null;
                }
                else
                {
                    // For example, a 30-second connection timeout gives 30 / 3 = 10, multiplied by
                    // DefaultConnectionTimeout and capped at MaxConnectionTimeout.
                    timeout = Math.Min(config.ConnectionTimeout.TotalSeconds / 3 *
                        (signalRTimeout != null ? (double)signalRTimeout : Constants.DefaultConnectionTimeout), Constants.MaxConnectionTimeout);
                }
                config.HeartbeatInterval = TimeSpan.FromSeconds(timeout == null ? Constants.DefaultHeartBeatInterval : (double)timeout);
            }
            catch (Exception err)
            {
                TDebug.Log(TError.FromException(err).ToString());   // report error
            }			
		}
	}
}

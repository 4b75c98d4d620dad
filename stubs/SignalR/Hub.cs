// Stand-in for SignalR 2's Hub, GlobalHost, DefaultDependencyResolver and IConfigurationManager
// (packages not served here). A hub's client calls (Clients.Caller/Clients.All) are collected as
// SignalR messages {"H":hub,"M":method,"A":[args]} and sent back in the answer to the request.
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Configuration;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubConnectionContext Clients { get; set; }

        public virtual Task OnConnected() => Task.CompletedTask;

        public virtual Task OnDisconnected(bool stopCalled) => Task.CompletedTask;
    }

    /// <summary>The clients of one request: the caller is the only client connected, so All reaches it too.</summary>
    public class HubConnectionContext
    {
        public dynamic Caller { get; }
        public dynamic All { get; }

        public HubConnectionContext(string hub, JArray messages)
        {
            Caller = All = new ClientProxy(hub, messages);
        }

        private class ClientProxy : DynamicObject
        {
            private readonly string hub;
            private readonly JArray messages;

            public ClientProxy(string hub, JArray messages)
            {
                this.hub = hub;
                this.messages = messages;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                messages.Add(new JObject { ["H"] = hub, ["M"] = binder.Name, ["A"] = JArray.FromObject(args) });
                result = Task.CompletedTask;
                return true;
            }
        }
    }

    public class DefaultDependencyResolver
    {
        /// <summary>The service of that type, or null when the resolver does not make it.</summary>
        public virtual object GetService(Type serviceType) => null;
    }

    public static class GlobalHost
    {
        public static DefaultDependencyResolver DependencyResolver { get; set; } = new DefaultDependencyResolver();
        public static IConfigurationManager Configuration { get; } = new DefaultConfigurationManager();
    }
}

namespace Microsoft.AspNet.SignalR.Configuration
{
    public interface IConfigurationManager
    {
        TimeSpan ConnectionTimeout { get; set; }
        TimeSpan? KeepAlive { get; set; }
        TimeSpan HeartbeatInterval { get; set; }
    }

    public class DefaultConfigurationManager : IConfigurationManager
    {
        public TimeSpan ConnectionTimeout { get; set; }
        public TimeSpan? KeepAlive { get; set; }
        public TimeSpan HeartbeatInterval { get; set; }
    }
}

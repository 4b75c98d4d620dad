// Stand-in for the OWIN host of ASP.NET and SignalR's hub dispatcher (packages not served here). The
// module, registered in Web.config, runs the class named by the owin:AppStartup appSetting when the
// application starts and serves what it mapped. At /signalr each request is one hub call:
//   POST /signalr/connect?hub=Name         runs OnConnected:  {"M":[client calls]}
//   POST /signalr/send {"H","M","A","I"}   runs the method:   {"I":..,"R":return value,"M":[client calls]}
// A failure answers {"E":message} in place of R, as SignalR does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using System.Web.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin;

namespace Microsoft.AspNet.SignalR
{
    public class SignalRModule : IHttpModule, IAppBuilder
    {
        private static readonly Dictionary<string, Action<HttpContext>> maps = new Dictionary<string, Action<HttpContext>>(StringComparer.OrdinalIgnoreCase);
        private static bool started;

        public void Init(HttpApplication app)
        {
            lock (maps)
            {
                if (!started)
                {
                    started = true;
                    Type type = BuildManager.GetType(WebConfigurationManager.AppSettings["owin:AppStartup"], true);
                    type.GetMethod("Configuration").Invoke(Activator.CreateInstance(type), new object[] { this });
                }
            }
            app.BeginRequest += (sender, e) =>
            {
                string path = app.Request.AppRelativeCurrentExecutionFilePath.Substring(1);
                int end = path.IndexOf('/', 1);
                if (end > 0 && maps.TryGetValue(path.Substring(0, end), out Action<HttpContext> handler))
                {
                    handler(app.Context);
                    app.CompleteRequest();
                }
            };
        }

        public IAppBuilder Map(string path, Action<HttpContext> handler)
        {
            maps[path] = handler;
            return this;
        }

        public void Dispose() { }
    }

    public class HubDispatcher
    {
        private readonly DefaultDependencyResolver resolver;

        public HubDispatcher(DefaultDependencyResolver resolver)
        {
            this.resolver = resolver;
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            JObject answer = new JObject();
            JArray messages = new JArray();
            try
            {
                switch (request.AppRelativeCurrentExecutionFilePath.Substring(request.AppRelativeCurrentExecutionFilePath.LastIndexOf('/') + 1))
                {
                case "connect":
                    CreateHub(request.QueryString["hub"], messages).OnConnected().Wait();
                    break;
                case "send":
                    JObject data = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                    answer["I"] = data["I"];
                    Hub hub = CreateHub((string)data["H"], messages);
                    JArray args = (JArray)data["A"] ?? new JArray();
                    MethodInfo method = hub.GetType().GetMethods().FirstOrDefault(m =>
                        m.GetBaseDefinition().DeclaringType.IsSubclassOf(typeof(Hub)) &&
                        string.Equals(m.Name, (string)data["M"], StringComparison.OrdinalIgnoreCase) &&
                        m.GetParameters().Length == args.Count)
                        ?? throw new InvalidOperationException("'" + data["M"] + "' method could not be resolved.");
                    ParameterInfo[] pars = method.GetParameters();
                    object result = method.Invoke(hub, args.Select((a, i) => a.ToObject(pars[i].ParameterType)).ToArray());
                    // A Task-returning method is not awaited here, so R is made from the Task
                    // object itself; SignalR awaits it and sends its result.
                    if (method.ReturnType != typeof(void))
                        answer["R"] = result == null ? JValue.CreateNull() : JToken.FromObject(result);
                    break;
                default:
                    context.Response.StatusCode = 404;
                    return;
                }
            }
            catch (Exception e)
            {
                // The exception's own message is sent here; SignalR sends it only with detailed
                // errors enabled and otherwise sends a generic text.
                answer["E"] = (e is TargetInvocationException || e is AggregateException ? e.InnerException : e).Message;
            }
            answer["M"] = messages;
            context.Response.ContentType = "application/json";
            context.Response.Write(answer.ToString(Formatting.None));
        }

        /// <summary>The hub of that name (as SignalR, any case), made by the resolver.</summary>
        private Hub CreateHub(string name, JArray messages)
        {
            string stubs = typeof(Hub).Assembly.GetName().Name;
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == stubs))
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("'" + name + "' Hub could not be resolved.");
            Hub hub = (Hub)resolver.GetService(type);
            hub.Clients = new HubConnectionContext(type.Name, messages);
            return hub;
        }
    }
}

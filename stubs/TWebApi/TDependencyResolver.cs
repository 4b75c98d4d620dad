// Stand-in for TDependencyResolver of the maker's TWebApi library (not to be had): the SignalR
// resolver that makes the hubs it is asked for.
using System;
using Microsoft.AspNet.SignalR;

namespace TWebApi
{
    public class TDependencyResolver : DefaultDependencyResolver
    {
        public override object GetService(Type serviceType) =>
            serviceType.IsSubclassOf(typeof(Hub)) ? Activator.CreateInstance(serviceType) : base.GetService(serviceType);
    }
}

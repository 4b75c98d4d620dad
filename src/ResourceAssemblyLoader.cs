using System;
using System.IO;
using System.Reflection;
using System.Resources;

namespace AmsServer
{
    internal class ResourceAssemblyLoader
    {
        private static readonly Assembly resourceAssembly;
        static ResourceAssemblyLoader()
        {
            AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            string prefix = GetResourceName(entryAssembly);
            resourceAssembly = Assembly.Load(prefix);
        }

        internal static void Initialize() { }
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            string prefix = GetResourceName(entryAssembly);
            if (args.Name.Contains(prefix))
            {
                Stream manifestResourceStream = entryAssembly.GetManifestResourceStream(prefix);
                byte[] data = ResourceDecryptor.Decrypt(97L, manifestResourceStream);
                return Assembly.Load(data);
            }
            return null;
        }
        private static string GetResourceName(Assembly assembly)
        {
            string name = assembly.GetName().ToString();
            int num = name.IndexOf(',');
            if (num >= 0)
            {
                name = name.Substring(0, num);
            }
            return name + '&';
        }
        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (resourceAssembly == null) return null;
            string[] manifestResourceNames = resourceAssembly.GetManifestResourceNames();
            foreach (string value in manifestResourceNames)
            {
                if (value != args.Name) continue;
                return resourceAssembly;
            }
            return null;
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Elderix.Crystal.Control
{
    /// <summary>
    /// Reports and libraries built against one version of the Crystal runtime ask for its
    /// assemblies by that version; this loads the version that is present instead.
    /// </summary>
    public static class AssemblyRedirectForCrystalLoad
    {
        public static void SetupResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveCrystalAssembly;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveCrystalAssembly;
        }

        private static Assembly ResolveCrystalAssembly(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            if (!name.StartsWith("CrystalDecisions", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => string.Equals(x.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
            if (loaded != null)
            {
                return loaded;
            }

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}

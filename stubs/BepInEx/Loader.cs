/*
 * Stand-in for the BepInEx mod loader, not BepInEx itself: the loader's own part, which a host
 * program calls. The preloader runs each patcher's Initialize before any plugin loads; the
 * chainloader loads the game's assemblies, then every plugin DLL under the plugins folder, and
 * adds each plugin, after the plugins it depends on, to one manager GameObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Preloader
{
    public static class Preloader
    {
        /// <summary>Calls Initialize on every patcher class (one with a static TargetDLLs) in the
        /// patchers folder.</summary>
        public static void Run()
        {
            ManualLogSource log = Logger.CreateLogSource("Preloader");
            AppDomain.CurrentDomain.AssemblyResolve += Bootstrap.Chainloader.Resolve;
            if (!Directory.Exists(Paths.PatcherPluginPath))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly = Bootstrap.Chainloader.Load(file);
                foreach (Type type in assembly == null ? Type.EmptyTypes : Bootstrap.Chainloader.Types(assembly))
                {
                    MethodInfo initialize = type.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (type.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static) == null || initialize == null)
                    {
                        continue;
                    }
                    log.LogInfo("Loaded patcher " + type.FullName);
                    try
                    {
                        initialize.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        log.LogError("Patcher " + type.FullName + " failed: " + e.InnerException);
                    }
                }
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>True once every plugin has been added.</summary>
        public static bool AllLoaded { get; private set; }

        public static GameObject ManagerObject { get; private set; }

        public static void Start()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            if (Directory.Exists(Paths.ManagedPath))
            {
                foreach (string file in Directory.GetFiles(Paths.ManagedPath, "*.dll"))
                {
                    Load(file);
                }
            }

            // Every plugin class, by GUID; the first file found wins a repeated GUID.
            Dictionary<string, KeyValuePair<Type, string>> found = new Dictionary<string, KeyValuePair<Type, string>>();
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly = Load(file);
                foreach (Type type in assembly == null ? Type.EmptyTypes : Types(assembly))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    if (found.ContainsKey(meta.GUID))
                    {
                        log.LogWarning("Skipping [" + meta.Name + "]: a plugin with the GUID " + meta.GUID + " is already loaded");
                        continue;
                    }
                    found[meta.GUID] = new KeyValuePair<Type, string>(type, file);
                }
            }

            ManagerObject = new GameObject("BepInEx_Manager");
            List<string> order = new List<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal))
            {
                Visit(guid, found, order, new HashSet<string>());
            }
            foreach (string guid in order)
            {
                Type type = found[guid].Key;
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                string missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    log.LogError("Could not load [" + meta.Name + "]: it needs " + missing);
                    continue;
                }
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                PluginInfo info = new PluginInfo { Metadata = meta, Location = found[guid].Value };
                PluginInfos[guid] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
            AllLoaded = true;
            log.LogInfo("Chainloader startup complete");
        }

        /// <summary>Puts a plugin after the present plugins it depends on.</summary>
        private static void Visit(string guid, Dictionary<string, KeyValuePair<Type, string>> found, List<string> order, HashSet<string> path)
        {
            if (order.Contains(guid) || !path.Add(guid))
            {
                return;
            }
            foreach (BepInDependency dependency in found[guid].Key.GetCustomAttributes<BepInDependency>())
            {
                if (found.ContainsKey(dependency.DependencyGUID))
                {
                    Visit(dependency.DependencyGUID, found, order, path);
                }
            }
            order.Add(guid);
        }

        /// <summary>Loads an assembly once: one of that name already loaded, or known to the host,
        /// is used instead of the file. A file that is not managed code gives null.</summary>
        internal static Assembly Load(string file)
        {
            AssemblyName name;
            try
            {
                name = AssemblyName.GetAssemblyName(file);
            }
            catch (BadImageFormatException)
            {
                return null;
            }
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null)
            {
                return loaded;
            }
            try
            {
                return Assembly.Load(new AssemblyName(name.Name));
            }
            catch (IOException)
            {
                return Assembly.LoadFrom(file);
            }
        }

        internal static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>Finds a referenced assembly among those loaded, then in the game's folders.</summary>
        internal static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string wanted = new AssemblyName(args.Name).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == wanted);
            if (loaded != null)
            {
                return loaded;
            }
            foreach (string dir in new[] { Paths.ManagedPath, Paths.BepInExAssemblyDirectory, Paths.PluginPath, Paths.PatcherPluginPath })
            {
                string file = Directory.Exists(dir)
                    ? Directory.GetFiles(dir, wanted + ".dll", SearchOption.AllDirectories).FirstOrDefault()
                    : null;
                if (file != null)
                {
                    return Assembly.LoadFrom(file);
                }
            }
            return null;
        }
    }
}

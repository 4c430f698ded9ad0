// Stand-in for BepInEx.Bootstrap.Chainloader: loads the plug-in assemblies it is handed, orders
// their BaseUnityPlugin classes by BepInDependency (a missing soft dependency is skipped), and
// creates each plug-in as a component on one manager object, so its Awake runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads each plug-in assembly (file paths) and starts every plug-in in it.</summary>
        public static void Start(IEnumerable<string> assemblyPaths)
        {
            var types = assemblyPaths.Select(Assembly.LoadFrom)
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var byGuid = types.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var ordered = new List<Type>();
            void Visit(Type t, HashSet<Type> path)
            {
                if (ordered.Contains(t) || !path.Add(t)) return;
                foreach (var dep in t.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dep.DependencyGUID, out var d)) Visit(d, path);
                ordered.Add(t);
            }
            foreach (var t in types) Visit(t, new HashSet<Type>());

            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var t in ordered)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(meta.GUID)) continue;
                bool missing = t.GetCustomAttributes<BepInDependency>().Any(d =>
                    (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing) { UnityEngine.Debug.LogError("Could not load [" + meta.Name + "]: a hard dependency is missing"); continue; }
                UnityEngine.Debug.Write("Info:BepInEx", "Loading [" + meta.Name + " " + meta.Version + "]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(t);
                PluginInfos[meta.GUID] = plugin.Info;
            }
            UnityEngine.Debug.Write("Message:BepInEx", "Chainloader startup complete");
        }
    }
}

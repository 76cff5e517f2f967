// Stand-in for BepInEx's Chainloader: finds plug-ins in given assemblies, orders them by
// [BepInDependency], skips those missing a hard dependency and adds the rest to one manager GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        // GUIDs whose constructor or Awake threw; a later Load does not try them again.
        static readonly HashSet<string> failed = new HashSet<string>();

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Load(IEnumerable<Assembly> assemblies)
        {
            // Plug-in types by GUID, in discovery order; already loaded GUIDs are left out.
            var found = new Dictionary<string, Type>();
            var discovered = new List<string>();
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin))) continue;
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID) || failed.Contains(meta.GUID) || found.ContainsKey(meta.GUID)) continue;
                    found[meta.GUID] = type;
                    discovered.Add(meta.GUID);
                }

            // Depth-first topological order: every plug-in after the ones it depends on.
            var order = new List<Type>();
            var visited = new HashSet<string>();
            void Visit(string guid)
            {
                if (!visited.Add(guid)) return;
                foreach (BepInDependency dep in found[guid].GetCustomAttributes<BepInDependency>())
                    if (found.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                order.Add(found[guid]);
            }
            foreach (string guid in discovered) Visit(guid);

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            foreach (Type type in order)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                string[] missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogWarning("Could not load [" + meta.Name + " " + meta.Version + "] because it is missing hard dependencies: " + string.Join(", ", missing));
                    continue;
                }
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                // Registered before the component is made, so its constructor picks this record up.
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
                try { ManagerObject.AddComponent(type); }
                catch (Exception e)
                {
                    // A failed plug-in counts as absent for the ones depending on it.
                    PluginInfos.Remove(meta.GUID);
                    failed.Add(meta.GUID);
                    Exception cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Log.LogError("Error loading [" + meta.Name + " " + meta.Version + "]: " + cause);
                }
            }
        }
    }
}

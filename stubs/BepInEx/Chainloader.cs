// Stand-in for BepInEx's Chainloader: loads plugin assemblies, orders plugins by dependency, skips
// those whose hard dependency is missing, and starts each plugin on its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        static ManualLogSource log;

        static Assembly LoadAssembly(string path)
        {
            var name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
        }

        public static void Load(IEnumerable<string> assemblyPaths)
        {
            if (log == null)
            {
                Logging.Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
                log = Logging.Logger.CreateLogSource("BepInEx");
            }
            var found = new List<PluginInfo>();
            foreach (var path in assemblyPaths)
            {
                var assembly = LoadAssembly(Path.GetFullPath(path));
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    found.Add(new PluginInfo { Metadata = meta, Type = type, Location = assembly.Location, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray() });
                }
            }
            log.LogInfo($"{found.Count} plugins to load");
            foreach (var info in SortByDependencies(found))
            {
                var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                var holder = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                Exception failure = null;
                // An exception logged while the component is added, such as one thrown in Awake,
                // fails the load and takes the plugin out of PluginInfos; Unity's AddComponent
                // does not throw for Awake exceptions, so BepInEx keeps such a plugin loaded.
                Application.LogCallback caught = (condition, stackTrace, type) => { if (type == LogType.Exception) failure ??= new Exception(condition + "\n" + stackTrace); };
                Application.logMessageReceived += caught;
                try { info.Instance = (BaseUnityPlugin)holder.AddComponent(info.Type); }
                catch (Exception e) { failure = e; }
                finally { Application.logMessageReceived -= caught; }
                if (failure == null) { Plugins.Add(info.Instance); continue; }
                PluginInfos.Remove(info.Metadata.GUID);
                log.LogError($"Error loading [{info}] : {failure}");
            }
            log.LogMessage("Chainloader startup complete");
        }

        // Dependencies (hard or soft) load first; otherwise plugins keep GUID order.
        static IEnumerable<PluginInfo> SortByDependencies(List<PluginInfo> plugins)
        {
            // A GUID found twice silently keeps the first plugin found; BepInEx keeps the highest
            // version and logs the others as skipped.
            var byGuid = plugins.GroupBy(p => p.Metadata.GUID).ToDictionary(g => g.Key, g => g.First());
            var done = new HashSet<string>();
            var order = new List<PluginInfo>();
            void Visit(PluginInfo p, HashSet<string> path)
            {
                if (done.Contains(p.Metadata.GUID) || !path.Add(p.Metadata.GUID)) return;
                foreach (var d in p.Dependencies)
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep, path);
                done.Add(p.Metadata.GUID);
                order.Add(p);
            }
            foreach (var p in byGuid.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p, new HashSet<string>());
            return order;
        }
    }
}

/* Stand-in for BepInEx's chainloader: finds the BaseUnityPlugin classes with [BepInPlugin] in the given assemblies
   (or plugin DLL files), orders them by their [BepInDependency], skips a plugin whose hard dependency is missing,
   and adds each to the manager object "BepInEx_Manager" (so its Awake runs), filling PluginInfos. The Jotunn
   stand-in (Jotunn.Main) is always loaded first, as the real Jotunn is a plugin too. Stand-in only: LoadPlugins (of
   assemblies, or of DLL files, each loaded from a fresh copy with a module version id of its own) and UnloadPlugins
   are the host's entry points; an engine reset forgets the loaded plugins. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object that carries every plugin and the ThreadingHelper.</summary>
        public static GameObject ManagerObject { get; private set; }

        static Chainloader()
        {
            EngineLoop.OnReset += () => { PluginInfos.Clear(); ManagerObject = null; };
        }

        internal static GameObject Manager()
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return ManagerObject;
        }

        /// <summary>
        /// Stand-in only: loads each plugin DLL as BepInEx does, from a fresh copy of the file (so every load gets
        /// fresh statics), then loads the plugins in it. Each copy gets a module version id of its own: Harmony finds
        /// a patch method again by module version id and token, and would otherwise pick the method of any earlier
        /// copy of the same DLL.
        /// </summary>
        public static List<PluginInfo> LoadPlugins(params string[] dllPaths)
        {
            var assemblies = new List<Assembly>();
            string folder = Path.Combine(Path.GetTempPath(), "BepInEx-standin-plugins", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string path in dllPaths)
            {
                string copy = Path.Combine(folder, Path.GetFileName(path));
                byte[] image = File.ReadAllBytes(path);
                Guid moduleId = Guid.NewGuid();
                bool renewed = SetModuleVersionId(image, moduleId);
                File.WriteAllBytes(copy, image);
                // The symbols still match the copy (they are matched by the debug directory's id, not the module id).
                string pdb = Path.ChangeExtension(path, ".pdb");
                if (File.Exists(pdb)) File.Copy(pdb, Path.ChangeExtension(copy, ".pdb"), true);
                Assembly assembly = Assembly.LoadFile(copy);
                if (!renewed || assembly.ManifestModule.ModuleVersionId != moduleId)
                    Logging.Logger.Write(Logging.LogLevel.Warning, "BepInEx", $"{Path.GetFileName(path)}: couldn't give the loaded copy its own module version id.");
                assemblies.Add(assembly);
            }
            List<PluginInfo> loaded = LoadPlugins(assemblies.ToArray());
            foreach (PluginInfo info in loaded)
            {
                int index = info.Instance != null ? assemblies.IndexOf(info.Instance.GetType().Assembly) : -1;
                if (index >= 0) info.Location = Path.GetFullPath(dllPaths[index]);
            }
            return loaded;
        }

        /// <summary>Writes the id into the module's Mvid (the first entry of the metadata's #GUID heap, where compilers
        /// put it). False when the image isn't a .NET assembly as expected.</summary>
        private static bool SetModuleVersionId(byte[] image, Guid moduleId)
        {
            try
            {
                int pe = BitConverter.ToInt32(image, 0x3C);
                if (BitConverter.ToUInt32(image, pe) != 0x00004550) return false;
                int sections = BitConverter.ToUInt16(image, pe + 6);
                int optional = pe + 24;
                int optionalSize = BitConverter.ToUInt16(image, pe + 20);
                int directories = optional + (BitConverter.ToUInt16(image, optional) == 0x20b ? 112 : 96);
                int Offset(int rva)
                {
                    for (int i = 0; i < sections; i++)
                    {
                        int section = optional + optionalSize + i * 40;
                        int address = BitConverter.ToInt32(image, section + 12), size = BitConverter.ToInt32(image, section + 16);
                        if (rva >= address && rva < address + size) return rva - address + BitConverter.ToInt32(image, section + 20);
                    }
                    throw new BadImageFormatException();
                }
                int cli = Offset(BitConverter.ToInt32(image, directories + 14 * 8));
                int root = Offset(BitConverter.ToInt32(image, cli + 8));
                if (BitConverter.ToUInt32(image, root) != 0x424A5342) return false;
                int at = root + 16 + BitConverter.ToInt32(image, root + 12);
                int streams = BitConverter.ToUInt16(image, at + 2);
                at += 4;
                for (int i = 0; i < streams; i++)
                {
                    int offset = BitConverter.ToInt32(image, at), end = at + 8;
                    while (image[end] != 0) end++;
                    string name = System.Text.Encoding.ASCII.GetString(image, at + 8, end - at - 8);
                    if (name == "#GUID")
                    {
                        Array.Copy(moduleId.ToByteArray(), 0, image, root + offset, 16);
                        return true;
                    }
                    at = (end + 4) & ~3;
                }
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Stand-in only: loads the plugins found in the assemblies (and Jotunn's, when not loaded yet): each one not
        /// loaded yet is added to the manager object once its hard dependencies are loaded. Returns those loaded now.
        /// </summary>
        public static List<PluginInfo> LoadPlugins(params Assembly[] assemblies)
        {
            var candidates = new List<(Type type, BepInPlugin meta)>();
            foreach (Type type in new[] { typeof(Jotunn.Main) }.Concat(assemblies.SelectMany(Types)))
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || PluginInfos.ContainsKey(meta.GUID) || candidates.Any(c => c.meta.GUID == meta.GUID)) continue;
                candidates.Add((type, meta));
            }

            var loaded = new List<PluginInfo>();
            var pending = new List<(Type type, BepInPlugin meta)>(candidates);
            // Each pass loads the plugins whose hard dependencies are loaded; what's left at the end can't load.
            bool progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (var plugin in pending.ToList())
                {
                    var hard = plugin.type.GetCustomAttributes<BepInDependency>()
                        .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0).Select(d => d.DependencyGUID);
                    var soft = plugin.type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID);
                    if (!hard.All(PluginInfos.ContainsKey)) continue;
                    // A soft dependency that is still waiting to load goes first.
                    if (soft.Any(g => pending.Any(p => p.meta.GUID == g && p.type != plugin.type))) continue;
                    pending.Remove(plugin);
                    progress = true;
                    PluginInfo info = Load(plugin.type, plugin.meta);
                    if (info != null) loaded.Add(info);
                }
                if (!progress && pending.Count > 0)
                {
                    // Only a soft-dependency cycle can be left here with its hard dependencies met: load one anyway.
                    var next = pending.FirstOrDefault(p => p.type.GetCustomAttributes<BepInDependency>()
                        .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0).All(d => PluginInfos.ContainsKey(d.DependencyGUID)));
                    if (next.type != null)
                    {
                        pending.Remove(next);
                        progress = true;
                        PluginInfo info = Load(next.type, next.meta);
                        if (info != null) loaded.Add(info);
                    }
                }
            }
            foreach (var plugin in pending)
            {
                var missing = plugin.type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).Where(g => !PluginInfos.ContainsKey(g));
                Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx",
                    $"Could not load [{plugin.meta.Name} {plugin.meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
            }
            return loaded;
        }

        private static PluginInfo Load(Type type, BepInPlugin meta)
        {
            var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            Logging.Logger.Write(Logging.LogLevel.Info, "BepInEx", $"Loading [{meta.Name} {meta.Version}]");
            try
            {
                Manager().AddComponent(type);
                return info;
            }
            catch (Exception e)
            {
                PluginInfos.Remove(meta.GUID);
                Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx", $"Error loading [{meta.Name}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
                return null;
            }
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Stand-in only: destroys every loaded plugin at once (their OnDestroy runs) and forgets them.</summary>
        public static void UnloadPlugins()
        {
            foreach (PluginInfo info in PluginInfos.Values.Reverse().ToList())
                if (info.Instance != null) UnityEngine.Object.DestroyImmediate(info.Instance);
            PluginInfos.Clear();
        }
    }
}

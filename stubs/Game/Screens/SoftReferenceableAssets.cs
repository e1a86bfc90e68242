/* Stand-in for the game's SoftReferenceableAssets namespace: the index of every asset in the game's bundles (path ->
 * AssetID), the asset loader that the game builds when it first needs assets (Runtime.s_assetLoader, null until then),
 * and SoftReference<T>, which loads the asset its id names. The bundles hold the creature prefabs (CreaturePrefabs) as
 * "Assets/Characters/<name>/<name>.prefab"; other assets can be added with the stand-in-only Runtime.AddAsset.
 * Without MakeAllAssetsLoadable before the loader is built, only assets marked as referenced by the game load. */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SoftReferenceableAssets
{
    /// <summary>An asset's id: a 64-bit FNV-1a hash of its path (case-insensitive).</summary>
    public readonly struct AssetID : IEquatable<AssetID>
    {
        public readonly ulong m_hash;

        public AssetID(ulong hash) { m_hash = hash; }

        public static AssetID FromPath(string path)
        {
            ulong hash = 14695981039346656037UL;
            foreach (char c in path.ToLowerInvariant())
            {
                hash ^= c;
                hash *= 1099511628211UL;
            }
            return new AssetID(hash);
        }

        public bool Equals(AssetID other) => m_hash == other.m_hash;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => m_hash.GetHashCode();
        public static bool operator ==(AssetID a, AssetID b) => a.m_hash == b.m_hash;
        public static bool operator !=(AssetID a, AssetID b) => a.m_hash != b.m_hash;
        public override string ToString() => m_hash.ToString("x16");
    }

    public enum LoadResult { Succeeded, Failed, Canceled }

    public delegate void LoadedHandler(AssetID assetID, LoadResult result);

    /// <summary>Loads indexed assets. Built with the Runtime's "all loadable" flag as it was then: without it only the
    /// assets registered as referenced by the game itself can be loaded.</summary>
    public class AssetLoader
    {
        public readonly bool m_allAssetsLoadable;
        public readonly Dictionary<AssetID, Object> m_loaded = new Dictionary<AssetID, Object>();

        public AssetLoader(bool allAssetsLoadable) { m_allAssetsLoadable = allAssetsLoadable; }

        public bool IsLoadable(AssetID id)
        {
            Runtime.IndexGameAssets();
            return Runtime.s_entries.TryGetValue(id, out var entry) && (m_allAssetsLoadable || entry.Referenced);
        }

        public LoadResult Load(AssetID id)
        {
            if (m_loaded.TryGetValue(id, out var loaded) && loaded != null) return LoadResult.Succeeded;
            if (!IsLoadable(id)) return LoadResult.Failed;
            var asset = Runtime.s_entries[id].Load?.Invoke();
            if (asset == null) return LoadResult.Failed;
            m_loaded[id] = asset;
            return LoadResult.Succeeded;
        }

        public Object GetAsset(AssetID id) => m_loaded.TryGetValue(id, out var asset) && asset != null ? asset : null;
    }

    public static class Runtime
    {
        public sealed class Entry
        {
            public string Path;
            public Func<Object> Load;
            public bool Referenced;
        }

        /// <summary>The game's asset loader; null until the game has indexed its assets (Initialize).</summary>
        public static AssetLoader s_assetLoader;
        /// <summary>Set by MakeAllAssetsLoadable; read when the loader is built.</summary>
        public static bool s_makeAllAssetsLoadable;
        /// <summary>Every asset in the bundles, by id (stand-in registry, filled through AddAsset).</summary>
        public static readonly Dictionary<AssetID, Entry> s_entries = new Dictionary<AssetID, Entry>();

        static Runtime()
        {
            EngineLoop.OnReset += () =>
            {
                s_assetLoader = null;
                s_makeAllAssetsLoadable = false;
            };
        }

        /// <summary>Stand-in only: registers an asset of the game's bundles under its path. <paramref name="referenced"/>
        /// marks an asset the game itself loads by soft reference (loadable even without MakeAllAssetsLoadable).</summary>
        public static AssetID AddAsset(string path, Func<Object> load, bool referenced = false)
        {
            var id = AssetID.FromPath(path);
            s_entries[id] = new Entry { Path = path, Load = load, Referenced = referenced };
            return id;
        }

        /// <summary>Asks that the loader, when built, can load every asset in the bundles.</summary>
        public static void MakeAllAssetsLoadable() => s_makeAllAssetsLoadable = true;

        /// <summary>The game indexes its assets and builds its loader (once; the main menu does this when it wakes).</summary>
        public static void Initialize()
        {
            if (s_assetLoader == null) s_assetLoader = new AssetLoader(s_makeAllAssetsLoadable);
        }

        /// <summary>Puts the game's own prefabs into the index (each entry loads the current prefab of its name).</summary>
        public static void IndexGameAssets()
        {
            foreach (var prefab in CreaturePrefabs.All())
            {
                if (prefab == null || prefab.GetComponent<Character>() == null) continue;
                string name = prefab.name;
                string path = "Assets/Characters/" + name + "/" + name + ".prefab";
                if (!s_entries.ContainsKey(AssetID.FromPath(path)))
                    AddAsset(path, () => CreaturePrefabs.All().Find(p => p != null && p.name == name));
            }
        }

        public static Dictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID()
        {
            IndexGameAssets();
            var map = new Dictionary<string, AssetID>();
            foreach (var pair in s_entries) map[pair.Value.Path] = pair.Key;
            return map;
        }
    }

    /// <summary>A reference to an asset by id, loaded on demand through the game's loader.</summary>
    public struct SoftReference<T> where T : Object
    {
        public AssetID m_assetID;

        public SoftReference(AssetID assetID) { m_assetID = assetID; }

        public T Asset => Runtime.s_assetLoader?.GetAsset(m_assetID) as T;

        /// <summary>Loads the asset now; fails when the loader isn't built or the asset isn't loadable.</summary>
        public LoadResult Load()
        {
            if (Runtime.s_assetLoader == null) return LoadResult.Failed;
            var result = Runtime.s_assetLoader.Load(m_assetID);
            return result == LoadResult.Succeeded && Asset == null ? LoadResult.Failed : result;
        }

        /// <summary>Loads the asset and reports the result to <paramref name="callback"/> (at once: the stand-in's bundles
        /// are in memory).</summary>
        public void LoadAsync(LoadedHandler callback)
        {
            var result = Load();
            callback?.Invoke(m_assetID, result);
        }
    }
}

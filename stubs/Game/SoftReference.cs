// Stand-in for the game's SoftReferenceableAssets: a reference to an asset by name that is loaded (asynchronously: ready from the next frame) and released on demand.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public enum LoadResult { Success, Failed }

    /// <summary>The assets that can be loaded by name, with their load state and holders.</summary>
    public static partial class AssetRegistry
    {
        internal sealed partial class Entry { public UnityEngine.Object Asset; public int Holders; public int ReadyFrame = -1; }
        static readonly Dictionary<string, Entry> s_entries = new Dictionary<string, Entry>();

        /// <summary>Makes an asset loadable under a name.</summary>
        public static void Register(string name, UnityEngine.Object asset) => s_entries[name] = new Entry { Asset = asset };
        public static void Unregister(string name) => s_entries.Remove(name);
        public static bool IsRegistered(string name) => name != null && s_entries.ContainsKey(name);
        internal static Entry Get(string name) => name != null && s_entries.TryGetValue(name, out Entry entry) ? entry : null;
    }

    public partial struct SoftReference<T> : IEquatable<SoftReference<T>> where T : UnityEngine.Object
    {
        readonly string m_name;

        public SoftReference(string name) { m_name = name; }

        public string name => m_name ?? "";

        /// <summary>Whether the reference names a loadable asset.</summary>
        public bool IsValid => AssetRegistry.IsRegistered(m_name);

        public bool IsLoaded
        {
            get { AssetRegistry.Entry entry = AssetRegistry.Get(m_name); return entry != null && entry.Holders > 0 && entry.ReadyFrame >= 0 && Time.frameCount >= entry.ReadyFrame; }
        }

        public bool IsLoading
        {
            get { AssetRegistry.Entry entry = AssetRegistry.Get(m_name); return entry != null && entry.Holders > 0 && entry.ReadyFrame >= 0 && Time.frameCount < entry.ReadyFrame; }
        }

        /// <summary>The asset once loaded, else null.</summary>
        public T Asset => IsLoaded ? AssetRegistry.Get(m_name).Asset as T : null;

        /// <summary>Takes a hold on the asset and starts loading it; it is ready from the next frame.</summary>
        public void LoadAsync()
        {
            AssetRegistry.Entry entry = AssetRegistry.Get(m_name) ?? throw new InvalidOperationException("No asset named " + name);
            if (entry.Holders++ == 0) entry.ReadyFrame = Time.frameCount + 1;
        }

        /// <summary>Takes a hold on the asset and loads it at once.</summary>
        public LoadResult Load()
        {
            AssetRegistry.Entry entry = AssetRegistry.Get(m_name);
            if (entry == null || entry.Asset == null) return LoadResult.Failed;
            entry.Holders++;
            entry.ReadyFrame = Math.Min(entry.ReadyFrame < 0 ? int.MaxValue : entry.ReadyFrame, Time.frameCount);
            return LoadResult.Success;
        }

        /// <summary>Gives up one hold; the asset unloads when nobody holds it.</summary>
        public void Release()
        {
            AssetRegistry.Entry entry = AssetRegistry.Get(m_name);
            if (entry == null || entry.Holders == 0) return;
            if (--entry.Holders == 0) entry.ReadyFrame = -1;
        }

        public bool Equals(SoftReference<T> other) => string.Equals(m_name, other.m_name, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is SoftReference<T> other && Equals(other);
        public override int GetHashCode() => m_name == null ? 0 : m_name.GetHashCode();
        public override string ToString() => name;
    }
}

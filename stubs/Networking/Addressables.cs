// A stand-in for the host, not the host: Unity's Addressables (load by key, handles, locations). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // The operation behind a handle; loads here finish at once.
    internal sealed class StandInOperation
    {
        internal object Result;
        internal bool Released;
    }

    public struct AsyncOperationHandle
    {
        internal StandInOperation m_Op;
        internal AsyncOperationHandle(StandInOperation op) { m_Op = op; }
        public bool IsValid() => m_Op != null && !m_Op.Released;
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal StandInOperation m_Op;
        internal AsyncOperationHandle(StandInOperation op) { m_Op = op; }
        public bool IsValid() => m_Op != null && !m_Op.Released;
        public TObject Result => m_Op?.Result is TObject t ? t : default;
        /// <summary>The load is already done: returns the result (default when the key was not found).</summary>
        public TObject WaitForCompletion() => Result;
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) => new AsyncOperationHandle(h.m_Op);
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string PrimaryKey { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>
    /// Loads assets by address. Addresses are answered from a registry that the game's side fills with
    /// <c>Addressables.StandInRegister(key, asset)</c> (on first use, the game's asset holder <c>RoR2.StandInGameAssets</c>,
    /// if present, is initialized so it can register). An unknown key gives a handle whose result is null.
    /// </summary>
    public static class Addressables
    {
        static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>(StringComparer.Ordinal);
        static bool s_Primed;

        public static void StandInRegister(string key, Object asset) { if (key != null) s_Assets[key] = asset; }

        sealed class Location : IResourceLocation
        {
            public string PrimaryKey { get; set; }
        }

        static void Prime()
        {
            if (s_Primed) return;
            s_Primed = true;
            var holder = typeof(Addressables).Assembly.GetType("RoR2.StandInGameAssets");
            if (holder != null) RuntimeHelpers.RunClassConstructor(holder.TypeHandle);
        }
        static string KeyOf(object key) => key switch
        {
            IResourceLocation l => l.PrimaryKey,
            AssetReference r => r.RuntimeKey as string,
            _ => key?.ToString(),
        };
        static Object Find(object key, Type type)
        {
            Prime();
            var k = KeyOf(key);
            return k != null && s_Assets.TryGetValue(k, out var o) && o && type.IsInstanceOfType(o) ? o : null;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            return new AsyncOperationHandle<TObject>(new StandInOperation { Result = Find(key, typeof(TObject)) });
        }
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location) => LoadAssetAsync<TObject>((object)location);
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var found = Find(key, type ?? typeof(Object));
            IList<IResourceLocation> list = found != null
                ? new List<IResourceLocation> { new Location { PrimaryKey = KeyOf(key) } }
                : new List<IResourceLocation>();
            return new AsyncOperationHandle<IList<IResourceLocation>>(new StandInOperation { Result = list });
        }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);
        public static void Release(AsyncOperationHandle handle)
        {
            if (handle.m_Op != null) handle.m_Op.Released = true;
        }
    }

    /// <summary>An address stored in a game asset: RuntimeKey is the GUID text.</summary>
    [Serializable]
    public class AssetReference
    {
        [SerializeField] protected internal string m_AssetGUID = "";
        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
        public virtual object RuntimeKey => m_AssetGUID;
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);
        public override string ToString() => "[" + m_AssetGUID + "]";
    }
    [Serializable] public class AssetReferenceT<TObject> : AssetReference where TObject : Object { public AssetReferenceT() { } public AssetReferenceT(string guid) : base(guid) { } }
    [Serializable] public class AssetReferenceGameObject : AssetReferenceT<GameObject> { public AssetReferenceGameObject() { } public AssetReferenceGameObject(string guid) : base(guid) { } }
}

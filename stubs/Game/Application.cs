// A stand-in for the host, not the host: the game's start-up (catalogs, load event), layer table, legacy resources and small utilities. Only the members the plug-in calls.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// The game application. The host part calls <c>RoR2Application.StandInLoad()</c> once the plug-ins have woken: it fills every
    /// catalog from the game's own content and what ContentAddition received, reads the language files, then raises <c>onLoad</c>.
    /// </summary>
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onLoad;
        public static bool isInSinglePlayer => NetworkServer.active && LocalUserManager.readOnlyLocalUsersList.Count == 1 && NetworkUser.readOnlyInstancesList.All(u => !u || u.localUser != null);

        public static void StandInLoad()
        {
            BuffCatalog.Init(RoR2Content.Buffs.All.Concat(R2API.ContentAddition.StandInBuffDefs));
            ItemCatalog.Init(RoR2Content.Items.All);
            EquipmentCatalog.Init(RoR2Content.Equipment.All);
            PickupCatalog.Init();
            BodyCatalog.Init(StandInGameAssets.Bodies.Concat(R2API.ContentAddition.StandInBodies));
            MasterCatalog.Init(StandInGameAssets.Masters.Concat(R2API.ContentAddition.StandInMasters));
            SurvivorCatalog.Init(R2API.ContentAddition.StandInSurvivors);
            UnlockableCatalog.Init(R2API.ContentAddition.StandInUnlockables.Concat(R2API.ContentAddition.StandInSurvivors.Select(s => s.unlockableDef)).Where(u => u));
            SceneCatalog.Init();
            Language.StandInReload();
            onLoad?.Invoke();
        }
    }

    /// <summary>The game's physics layers (names from the engine stand-in's layer table) and common masks.</summary>
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;
        public LayerIndex(string name) { intVal = LayerMask.NameToLayer(name); }
        public static readonly LayerIndex defaultLayer = new LayerIndex("Default"),
            projectile = new LayerIndex("Projectile"),
            world = new LayerIndex("World"), pickups = new LayerIndex("Pickups"),
            interactable = new LayerIndex("Interactable"), entityPrecise = new LayerIndex("EntityPrecise");
        public static class CommonMasks
        {
            public static readonly LayerMask interactable = world.mask | defaultLayer.mask | pickups.mask | LayerIndex.interactable.mask;
            public static readonly LayerMask interactableNoWorld = pickups.mask | LayerIndex.interactable.mask;
        }
    }

    /// <summary>Networks an object the game creates at run time: gives it a NetworkIdentity and spawns it while the server runs.</summary>
    internal static class StandInNet
    {
        internal static GameObject Spawn(GameObject go, GameObject authorityOwner = null)
        {
            if (!go) return go;
            if (!go.GetComponent<NetworkIdentity>()) go.AddComponent<NetworkIdentity>();
            if (NetworkServer.active && !(authorityOwner && NetworkServer.SpawnWithClientAuthority(go, authorityOwner))) NetworkServer.Spawn(go);
            return go;
        }
    }

    /// <summary>Loads the game's own assets by their legacy resource path (answered by StandInGameAssets).</summary>
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => StandInGameAssets.Load<T>(path);
    }

    public static class Util
    {
        public static bool CheckRoll(float percentChance, CharacterMaster master) => percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;
        public static string GetBestBodyName(GameObject bodyObject)
        {
            if (!bodyObject) return "???";
            var body = bodyObject.GetComponent<CharacterBody>();
            if (!body) return bodyObject.name;
            var user = body.master && body.master.playerCharacterMasterController ? body.master.playerCharacterMasterController.networkUser : null;
            return user ? user.userName : body.GetDisplayName();
        }
        /// <summary>This peer controls the object: it holds client authority over it, or it is the server and no client does.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());
        public static bool HasEffectiveAuthority(NetworkIdentity identity) => identity && (identity.hasAuthority || identity.isServer && identity.clientAuthorityOwner == null);
    }
}

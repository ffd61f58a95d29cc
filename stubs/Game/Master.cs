// A stand-in for the host, not the host: masters (the persistent side of a character: body prefab, inventory, money, team) and summoning. Only the members the plug-in calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = new ReadOnlyCollection<CharacterMaster>(instancesList);

        public GameObject bodyPrefab; public bool destroyOnBodyDeath = true; public bool isBoss;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.Monster;
        public TeamIndex teamIndex { get => _teamIndex; set { _teamIndex = value; var b = GetBody(); if (b && b.teamComponent) b.teamComponent.teamIndex = value; } }
        public uint money { get; set; }
        public GameObject bodyInstanceObject;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        public void GiveMoney(uint amount, bool ignoreMultipliers = false) { money += amount; }

        /// <summary>Creates the body from bodyPrefab at a place; it gets this master, its team and full health.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            if (bodyInstanceObject) return GetBody();
            var go = Instantiate(bodyPrefab, position, rotation);
            var body = go.GetComponent<CharacterBody>();
            if (!body) { Destroy(go); return null; }
            body.masterObject = gameObject;
            var team = go.GetComponent<TeamComponent>(); if (team) team.teamIndex = teamIndex;
            bodyInstanceObject = go;
            if (!go.activeSelf) go.SetActive(true);
            // A player's body is under that player's client authority, as its master is.
            var user = playerCharacterMasterController ? playerCharacterMasterController.networkUser : null;
            StandInNet.Spawn(go, user ? user.gameObject : null);
            // The body has its stats and full health at once (its Start follows at the next frame).
            body.RecalculateStats(); var hc = body.healthComponent; if (hc) hc.FillUp();
            return body;
        }
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            var old = bodyInstanceObject; bodyInstanceObject = null;
            if (old) Destroy(old);
            var body = SpawnBody(footPosition, rotation);
            if (body) body.transform.position = footPosition + Vector3.up * body.radius;
            return body;
        }

        internal void OnBodyDeath(CharacterBody body)
        {
            if (body.gameObject != bodyInstanceObject) return;
            // A master with no more use for its body goes shortly after it (players' masters stay).
            if (NetworkServer.active && destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject, 1f);
        }
        internal void OnInventoryChanged() { var b = GetBody(); if (b) b.OnInventoryChanged(); }

        void Awake() { if (!GetComponent<Inventory>()) gameObject.AddComponent<Inventory>(); }
        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
        void OnDestroy() { instancesList.Remove(this); }
    }

    /// <summary>Who owns a minion (a summoned master follows its owner master).</summary>
    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster newOwner) => ownerMaster = newOwner;
    }

    /// <summary>Creates a master from a prefab at a place, owned by a summoner, with its body.</summary>
    public class MasterSummon
    {
        public GameObject masterPrefab; public Vector3 position; public Quaternion rotation = Quaternion.identity; public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride; public bool ignoreTeamMemberLimit; public bool? useAmbientLevel; public Inventory inventoryToCopy;

        public CharacterMaster Perform()
        {
            if (!NetworkServer.active || !masterPrefab) return null;
            var summonerBody = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            var team = teamIndexOverride ?? (summonerBody && summonerBody.teamComponent ? summonerBody.teamComponent.teamIndex : TeamIndex.Neutral);
            var go = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            var master = go.GetComponent<CharacterMaster>();
            if (!master) { UnityEngine.Object.Destroy(go); return null; }
            master.teamIndex = team;
            if (summonerBody && summonerBody.master)
            {
                var own = master.minionOwnership ? master.minionOwnership : go.AddComponent<MinionOwnership>();
                own.SetOwner(summonerBody.master);
            }
            if (inventoryToCopy && master.inventory) { master.inventory.CopyItemsFrom(inventoryToCopy); master.inventory.CopyEquipmentFrom(inventoryToCopy); }
            StandInNet.Spawn(go);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle = false)
        {
            if (!body) return;
            var target = targetFootPosition + Vector3.up * body.radius;
            body.transform.position = target;
            var motor = body.characterMotor;
            if (motor && motor.Motor) motor.Motor.SetPosition(target);
        }
    }
}

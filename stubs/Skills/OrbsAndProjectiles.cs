// A stand-in for the host, not the host: orbs (delayed hits that travel to a target) and projectiles. The plug-in imports these namespaces but calls none of them; only their base types are here.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    /// <summary>Something that travels from an origin to a target hurt box and acts when it arrives.</summary>
    public abstract class Orb
    {
        public HurtBox target;
        internal float arrivalTime;
        public virtual void OnArrival() { }
    }

    /// <summary>Holds the travelling orbs; each arrives (OnArrival) once its duration has passed in the frame loop.</summary>
    public class OrbManager : MonoBehaviour
    {
        static OrbManager s_Instance;
        readonly List<Orb> travelling = new List<Orb>();
        public static OrbManager instance
        {
            get { if (!s_Instance) { var go = new GameObject("OrbManager"); DontDestroyOnLoad(go); s_Instance = go.AddComponent<OrbManager>(); } return s_Instance; }
        }
        void FixedUpdate()
        {
            foreach (var orb in travelling.ToArray())
                if (Time.fixedTime >= orb.arrivalTime) { travelling.Remove(orb); orb.OnArrival(); }
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject target;
        public Vector3 position;
        public float damage;
    }

    /// <summary>Fires a projectile: a copy of the prefab at the given place, told its owner and damage.</summary>
    public class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager s_Instance;
        public static ProjectileManager instance
        {
            get { if (!s_Instance) { var go = new GameObject("ProjectileManager"); DontDestroyOnLoad(go); s_Instance = go.AddComponent<ProjectileManager>(); } return s_Instance; }
        }
    }
}

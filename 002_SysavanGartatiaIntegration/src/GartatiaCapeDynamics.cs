/*
 * Adds physics sway to six cape bones (a front, side and back cape on each side) and gives them
 * six capsule colliders on the thighs, calves and feet so the cloth is pushed out of the legs.
 * Attach runs Configure inside a try and records each added component in a list. If any bone
 * lookup or component setup throws, every component added so far is disabled and destroyed, newest
 * first, and a warning is logged. The rig is then left on its authored animation.
 */
namespace Sysavan.Gartatia.Integration
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    /// <summary>Adds bone sway to the capes, with colliders on the legs so the cloth does not pass through them.</summary>
    internal static class GartatiaCapeDynamics
    {
        internal static void Attach(Dictionary<string, Transform> skeleton)
        {
            var added = new List<Behaviour>(12);
            try { Configure(skeleton, added); }
            catch (Exception e)
            {
                for (int i = added.Count - 1; i >= 0; i--) { added[i].enabled = false; UnityEngine.Object.Destroy(added[i]); }
                GartatiaPlugin.Warning("Cape sway unavailable. Using the rig's authored animation. " + e.Message);
            }
        }

        /// <summary>
        /// Keeping Configure out of line means the DynamicBone types are resolved when Configure is
        /// called, inside Attach's try, so a failure to load them is caught like any other error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Configure(Dictionary<string, Transform> skeleton, List<Behaviour> added)
        {
            var colliders = new List<DynamicBoneCollider>(6);
            string[] limb = { "thigh", "calf", "foot", "toe0" };
            foreach (string side in new[] { "l", "r" })
            {
                string prefix = "2ssy00t0 " + side + " ";
                // Stops one short of the last entry, so each side gets three colliders (thigh,
                // calf, foot) and toe0 is only used as the end point of the foot.
                for (int i = 0; i < limb.Length - 1; i++)
                {
                    Transform bone = skeleton[prefix + limb[i]];
                    // The next bone's position in this bone's local space; its length is the limb
                    // segment's length and its largest component marks the local axis the segment
                    // runs along.
                    Vector3 toward = bone.InverseTransformPoint(skeleton[prefix + limb[i + 1]].position);
                    int axis = 0;
                    for (int d = 1; d < 3; d++) if (Mathf.Abs(toward[d]) > Mathf.Abs(toward[axis])) { axis = d; }
                    var collider = bone.gameObject.AddComponent<DynamicBoneCollider>();
                    added.Add(collider);
                    collider.m_Direction = (DynamicBoneCollider.Direction)axis;
                    collider.m_Radius = i == 2 ? 0.07f : 0.09f;
                    // The capsule covers the whole segment plus a cap at each end, e.g. toward (0,
                    // 0.4, 0.02) gives axis 1, radius 0.09 and height 0.58, centred halfway at (0,
                    // 0.2, 0.01).
                    collider.m_Height = Mathf.Abs(toward[axis]) + 2f * collider.m_Radius;
                    collider.m_Center = toward * 0.5f;
                    colliders.Add(collider);
                }
            }
            foreach (string side in new[] { "l", "r" })
            {
                foreach (string cape in new[] { "frontcape", "sidecape", "backcape" })
                {
                    Transform root = skeleton["2ssy00t0 " + side + " " + cape + " bone1"];
                    var sway = root.gameObject.AddComponent<DynamicBone>();
                    added.Add(sway);
                    sway.m_Root = root;
                    // Every cape shares the same list of all six leg colliders, so any cape can
                    // collide with either leg.
                    sway.m_Colliders = colliders;
                    sway.m_UpdateRate = 60f;
                    sway.m_Damping = 0.2f;
                    sway.m_Elasticity = 0.08f;
                    sway.m_Stiffness = 0.3f;
                    sway.m_Inert = 0.3f;
                    sway.m_Radius = 0.05f;
                    sway.m_EndLength = 1f;
                    sway.m_Gravity = new Vector3(0f, -0.002f, 0f);
                }
            }
        }
    }
}

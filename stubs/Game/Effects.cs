// A stand-in for the host, not the host: the tracer and effect-quality parts of the game's effect prefabs. Only the members the plug-in calls.
using UnityEngine;

namespace RoR2
{
    /// <summary>A tracer effect: on start it runs from the effect data's start to its origin, placing its line there. Nothing is drawn.</summary>
    public class Tracer : MonoBehaviour
    {
        public float length = 20f, speed = 1000f;
        public Vector3 startPos { get; private set; } public Vector3 endPos { get; private set; }
        void Start()
        {
            var data = GetComponent<EffectComponent>()?.effectData;
            endPos = transform.position; startPos = data != null ? data.start : endPos;
            var line = GetComponentInChildren<LineRenderer>();
            if (line) { line.useWorldSpace = true; line.positionCount = 2; line.SetPosition(0, startPos); line.SetPosition(1, endPos); }
        }
    }

    /// <summary>How important an effect is when the game thins effects out; kept as set.</summary>
    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXIntensity { Low, Medium, High }
    }
}

// A stand-in for the host, not the host: the tracer and effect-quality parts of the game's effect prefabs. Only the members the plug-in calls.
using UnityEngine;

namespace RoR2
{
    /// <summary>A tracer effect: on start it runs from the effect data's start to its origin, placing its line there. Nothing is drawn.</summary>
    public class Tracer : MonoBehaviour
    {
        void Start()
        {
            var data = GetComponent<EffectComponent>()?.effectData;
            var endPos = transform.position; var startPos = data != null ? data.start : endPos;
            var line = GetComponentInChildren<LineRenderer>();
            if (line) { line.useWorldSpace = true; line.positionCount = 2; line.SetPosition(0, startPos); line.SetPosition(1, endPos); }
        }
    }

    /// <summary>How important an effect is when the game thins effects out; nothing reads it.</summary>
    public class VFXAttributes : MonoBehaviour { }
}

// A stand-in for the host, not the host: the engine's cameras, lights, animators, curves, gradients and audio. Only the members the plug-in calls.
// Cameras project with a plain pinhole model; animators keep parameters and states (no playback); audio plays nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        static readonly List<Camera> s_Cameras = new List<Camera>();
        public Camera() { s_Cameras.Add(this); }
        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main => s_Cameras.FirstOrDefault(c => c && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));
        public static Camera[] allCameras => s_Cameras.Where(c => c && c.isActiveAndEnabled).ToArray();

        public float fieldOfView { get; set; } = 60f;

        // Pinhole projection on the whole screen: view space is the camera's local space (z forward); screen y grows upward.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            // Maps onto the whole screen, with z held at 1e-6 for points in the camera's plane;
            // Unity maps into the camera's pixel rect, which this stub does not model.
            float hh = (Mathf.Abs(v.z) < 1e-6f ? 1e-6f : v.z) * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), hw = hh * (Screen.width / (float)Screen.height);
            return new Vector3((0.5f + 0.5f * v.x / hw) * Screen.width, (0.5f + 0.5f * v.y / hh) * Screen.height, v.z);
        }
        /// <summary>
        /// Only raises onPreCull: unlike Unity's Camera.Render, nothing is drawn and no other
        /// camera callbacks fire.
        /// </summary>
        public void Render() => onPreCull?.Invoke(this);
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    // Curves and gradients are evaluated by what draws and animates, and nothing does here: their keys are not kept.
    public struct Keyframe
    {
        /// <summary>
        /// The time and value are dropped because the struct has no fields; Unity's Keyframe stores
        /// both.
        /// </summary>
        public Keyframe(float time, float value) { }
    }

    [Serializable]
    public sealed class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { }
        /// <summary>
        /// Ignores its four arguments and returns a curve with no keys, where Unity builds a
        /// two-key straight line.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public struct GradientColorKey { public GradientColorKey(Color col, float time) { } }
    public struct GradientAlphaKey { public GradientAlphaKey(float alpha, float time) { } }

    [Serializable]
    public sealed class Gradient
    {
        /// <summary>
        /// Ignores both key arrays, which Unity's Gradient keeps for evaluation.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public sealed class Avatar : Object
    {
    }

    // What an animator controller declares: its layers, each with its states. Filled by the asset bundle placeholder; the stand-in
    // does not play animation.
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<(string name, List<string> states)> m_Layers = new List<(string, List<string>)>();
        public void StandInAddLayer(string layer, params string[] states) => m_Layers.Add((layer, states.ToList()));
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath, m_Short;
        public int fullPathHash => m_FullPath;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_FullPath || h == m_Short; }
    }
    public struct AnimatorTransitionInfo
    {
        internal float m_Time;
        public float normalizedTime => m_Time;
    }

    // Parameters and per-layer states are kept; Play switches at once, CrossFadeInFixedTime switches after its duration of game time.
    public sealed class Animator : Behaviour
    {
        [Serializable] sealed class Layer { public string name; public List<string> states = new List<string>(); public string current, next; public float fadeStart, fadeLength; }
        RuntimeAnimatorController m_Controller;
        List<Layer> m_Layers = new List<Layer>();
        Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set { m_Controller = value; Rebind(); } }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>
        /// Only stored, and it starts at 0, where Unity's animator speed starts at 1.
        /// </summary>
        public float speed { get; set; }
        public bool isInitialized => m_Controller && gameObject && gameObject.activeInHierarchy;

        void Rebind()
        {
            m_Layers = new List<Layer>(); m_Values.Clear();
            if (m_Controller) foreach (var (n, states) in m_Controller.m_Layers) m_Layers.Add(new Layer { name = n, states = states.ToList(), current = states.FirstOrDefault() });
        }

        public static int StringToHash(string name)
        {
            // CRC-32 of the UTF-8 name, as the engine hashes state and parameter names.
            uint crc = 0xFFFFFFFF;
            foreach (var b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        void Put(int id, object value) => m_Values[id] = value;
        T Get<T>(int id) => m_Values.TryGetValue(id, out var v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => Put(StringToHash(name), value);
        public void SetFloat(int id, float value) => Put(id, value);
        public void SetBool(int id, bool value) => Put(id, value);
        public bool GetBool(int id) => Get<bool>(id);

        // Layers and states.
        public int GetLayerIndex(string layerName) => m_Layers.FindIndex(l => l.name == layerName);
        static int Full(Layer l, string state) => StringToHash(l.name + "." + state);
        string Resolve(Layer l, int hash) => l.states.FirstOrDefault(s => StringToHash(s) == hash || Full(l, s) == hash);
        public bool HasState(int layerIndex, int stateID) => layerIndex >= 0 && layerIndex < m_Layers.Count && Resolve(m_Layers[layerIndex], stateID) != null;
        void Settle(Layer l) { if (l.next != null && Time.time - l.fadeStart >= l.fadeLength) { l.current = l.next; l.next = null; } }
        IEnumerable<int> Targets(int layer) => layer >= 0 ? new[] { layer } : Enumerable.Range(0, m_Layers.Count);
        void Switch(int stateHash, int layer, float fade)
        {
            foreach (var i in Targets(layer))
            {
                if (i >= m_Layers.Count) continue;
                var l = m_Layers[i]; var state = Resolve(l, stateHash);
                if (state == null) continue;
                Settle(l);
                if (fade <= 0f) { l.current = state; l.next = null; }
                else { l.next = state; l.fadeStart = Time.time; l.fadeLength = fade; }
                if (layer < 0) return;
            }
        }
        /// <summary>
        /// fixedTimeOffset is ignored here, while Unity starts the target state that many seconds
        /// in.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Switch(StringToHash(stateName), layer, fixedTransitionDuration);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Switch(stateHashName, layer, fixedTransitionDuration);
        AnimatorStateInfo Info(Layer l, string state) => state == null ? default : new AnimatorStateInfo { m_FullPath = Full(l, state), m_Short = StringToHash(state) };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { var l = m_Layers[layerIndex]; Settle(l); return Info(l, l.current); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { var l = m_Layers[layerIndex]; Settle(l); return Info(l, l.next); }
        public bool IsInTransition(int layerIndex) { var l = m_Layers[layerIndex]; Settle(l); return l.next != null; }
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            var l = m_Layers[layerIndex]; Settle(l);
            return l.next == null ? default : new AnimatorTransitionInfo { m_Time = Mathf.Clamp01((Time.time - l.fadeStart) / Math.Max(1e-6f, l.fadeLength)) };
        }
    }

    // Nothing is played, and nothing reads the samples back: they are not kept.
    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float dopplerLevel { get; set; }
        public void PlayOneShot(AudioClip clip) { }
    }
}

// A stand-in for the host, not the host: the engine's cameras, lights, animators, curves, gradients and audio. Only the members the plug-in calls.
// Cameras project with a plain pinhole model; animators keep parameters and states (no playback); audio keeps clips and play state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        static readonly List<Camera> s_Cameras = new List<Camera>();
        public Camera() { s_Cameras.Add(this); }
        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main => s_Cameras.FirstOrDefault(c => c && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));
        public static Camera current { get; internal set; }
        public static Camera[] allCameras => s_Cameras.Where(c => c && c.isActiveAndEnabled).ToArray();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect { get => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height); set => rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height); }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f); set => m_Aspect = value; }
        float? m_Aspect;

        // Pinhole projection: view space is the camera's local space (z forward); screen y grows upward.
        float HalfHeight(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float hh = HalfHeight(Mathf.Abs(v.z) < 1e-6f ? 1e-6f : v.z), hw = hh * aspect;
            return new Vector3(0.5f + 0.5f * v.x / hw, 0.5f + 0.5f * v.y / hh, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position); var p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position) { var p = pixelRect; return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z); }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hh = HalfHeight(position.z), hw = hh * aspect;
            var local = new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, position.z);
            return transform.position + transform.rotation * local;
        }
        public Ray ViewportPointToRay(Vector3 position)
        {
            if (orthographic) return new Ray(ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane)), transform.forward);
            var far = ViewportToWorldPoint(new Vector3(position.x, position.y, 1f));
            return new Ray(transform.position, far - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public void Render() { current = this; onPreCull?.Invoke(this); onPreRender?.Invoke(this); onPostRender?.Invoke(this); current = null; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
    }

    // Curves: keys sorted by time; Evaluate interpolates linearly between keys and holds the end values.
    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; inWeight = outWeight = 1f / 3f; weightedMode = WeightedMode.None; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public float inWeight { get; set; }
        public float outWeight { get; set; }
        public WeightedMode weightedMode { get; set; }
    }
    public enum WeightedMode { None = 0, In = 1, Out = 2, Both = 3 }

    [Serializable]
    public sealed class AnimationCurve
    {
        List<Keyframe> m_Keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => m_Keys.ToArray(); set { m_Keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToList(); } }
        public int length => m_Keys.Count;
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            for (int i = 1; i < m_Keys.Count; i++)
                if (time <= m_Keys[i].time)
                {
                    var a = m_Keys[i - 1]; var b = m_Keys[i];
                    return b.time > a.time ? Mathf.LerpUnclamped(a.value, b.value, (time - a.time) / (b.time - a.time)) : b.value;
                }
            return m_Keys[m_Keys.Count - 1].value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public enum GradientMode { Blend = 0, Fixed = 1 }

    // Colour and alpha keys evaluated separately: linear blend between keys (or the next key's value when Fixed).
    [Serializable]
    public sealed class Gradient
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_Color.Clone(); set => m_Color = (value ?? Array.Empty<GradientColorKey>()).OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_Alpha.Clone(); set => m_Alpha = (value ?? Array.Empty<GradientAlphaKey>()).OrderBy(k => k.time).ToArray(); }
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Pick(m_Color, k => k.time, k => k.color, Color.white, time, (a, b, t) => Color.LerpUnclamped(a, b, t));
            c.a = Pick(m_Alpha, k => k.time, k => k.alpha, 1f, time, Mathf.LerpUnclamped);
            return c;
        }
        T Pick<K, T>(K[] keys, Func<K, float> at, Func<K, T> value, T fallback, float time, Func<T, T, float, T> lerp)
        {
            if (keys.Length == 0) return fallback;
            if (time <= at(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (time <= at(keys[i])) return mode == GradientMode.Fixed ? value(keys[i]) : lerp(value(keys[i - 1]), value(keys[i]), (time - at(keys[i - 1])) / Math.Max(1e-6f, at(keys[i]) - at(keys[i - 1])));
            return value(keys[keys.Length - 1]);
        }
        internal static Gradient TwoColors(Color a, Color b)
        {
            var g = new Gradient(); g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) }); return g;
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public sealed class Avatar : Object
    {
    }

    // What an animator controller declares: its layers (each with its states) and parameters. Filled by the asset bundle
    // placeholder or by the host part; the stand-in does not play animation.
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<(string name, List<string> states)> m_Layers = new List<(string, List<string>)>();
        internal readonly List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        public void StandInAddLayer(string layer, params string[] states) { var l = m_Layers.FirstOrDefault(x => x.name == layer); if (l.name == null) m_Layers.Add((layer, states.ToList())); else l.states.AddRange(states); }
        public void StandInAddParameter(string parameter, AnimatorControllerParameterType type) => m_Parameters.Add(new AnimatorControllerParameter { name = parameter, type = type });
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath, m_Short; internal float m_Time, m_Length, m_Speed;
        public int fullPathHash => m_FullPath;
        public float length => m_Length;
        public float speed => m_Speed;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_FullPath || h == m_Short; }
    }
    public struct AnimatorTransitionInfo
    {
        internal int m_FullPath; internal float m_Time, m_Duration;
        public float normalizedTime => m_Time;
    }

    // Parameters and per-layer states are kept; Play switches at once, CrossFadeInFixedTime switches after its duration of game time.
    public sealed class Animator : Behaviour
    {
        [Serializable] sealed class Layer { public string name; public List<string> states = new List<string>(); public float weight; public string current, next, previous; public float at, fadeStart, fadeLength; }
        RuntimeAnimatorController m_Controller;
        List<Layer> m_Layers = new List<Layer>();
        Dictionary<int, object> m_Values = new Dictionary<int, object>();
        Dictionary<int, string> m_Names = new Dictionary<int, string>();

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set { m_Controller = value; Rebind(); } }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool logWarnings { get; set; } = true;
        public bool isInitialized => m_Controller && gameObject && gameObject.activeInHierarchy;

        public void Rebind()
        {
            m_Layers = new List<Layer>(); m_Values.Clear();
            if (!m_Controller) return;
            for (int i = 0; i < m_Controller.m_Layers.Count; i++)
            {
                var (n, states) = m_Controller.m_Layers[i];
                m_Layers.Add(new Layer { name = n, states = states.ToList(), weight = i == 0 ? 1f : 0f, current = states.FirstOrDefault() });
            }
            foreach (var p in m_Controller.m_Parameters) { m_Names[p.nameHash] = p.name; m_Values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : (object)p.defaultBool; }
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

        // Parameters: a parameter the controller does not declare is refused with a warning, as in the engine; with no
        // declared parameters (a controller built without them) every name is kept.
        bool Known(int id) => !m_Controller || m_Controller.m_Parameters.Count == 0 || m_Controller.m_Parameters.Any(p => p.nameHash == id);
        void Put(int id, object value, string name) { if (name != null) m_Names[id] = name; if (Known(id)) m_Values[id] = value; else if (logWarnings) Debug.LogWarning($"Parameter '{name ?? id.ToString()}' does not exist."); }
        T Get<T>(int id) => m_Values.TryGetValue(id, out var v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => Put(StringToHash(name), value, name);
        public void SetFloat(int id, float value) => Put(id, value, null);
        public void SetBool(int id, bool value) => Put(id, value, null);
        public bool GetBool(int id) => Get<bool>(id);

        // Layers and states.
        public int GetLayerIndex(string layerName) => m_Layers.FindIndex(l => l.name == layerName);
        static int Full(Layer l, string state) => StringToHash(l.name + "." + state);
        string Resolve(Layer l, int hash) => l.states.FirstOrDefault(s => StringToHash(s) == hash || Full(l, s) == hash);
        public bool HasState(int layerIndex, int stateID) => layerIndex >= 0 && layerIndex < m_Layers.Count && Resolve(m_Layers[layerIndex], stateID) != null;
        void Settle(Layer l) { if (l.next != null && Time.time - l.fadeStart >= l.fadeLength) { l.previous = l.current; l.current = l.next; l.next = null; l.at = 0f; } }
        IEnumerable<int> Targets(int layer) => layer >= 0 ? new[] { layer } : Enumerable.Range(0, m_Layers.Count);
        void Switch(int stateHash, int layer, float normalizedTime, float fade)
        {
            foreach (var i in Targets(layer))
            {
                if (i >= m_Layers.Count) continue;
                var l = m_Layers[i]; var state = Resolve(l, stateHash);
                if (state == null) { if (layer >= 0 && logWarnings) Debug.LogWarning($"Animator.GotoState: State could not be found (layer {l.name})"); continue; }
                Settle(l);
                if (fade <= 0f) { l.previous = l.current; l.current = state; l.next = null; l.at = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime; }
                else { l.next = state; l.fadeStart = Time.time; l.fadeLength = fade; }
                if (layer < 0) return;
            }
        }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Switch(StringToHash(stateName), layer, 0f, fixedTransitionDuration);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Switch(stateHashName, layer, 0f, fixedTransitionDuration);
        AnimatorStateInfo Info(Layer l, string state) => state == null ? default : new AnimatorStateInfo { m_FullPath = Full(l, state), m_Short = StringToHash(state), m_Time = l.at, m_Length = 1f, m_Speed = speed };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { var l = m_Layers[layerIndex]; Settle(l); return Info(l, l.current); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { var l = m_Layers[layerIndex]; Settle(l); return Info(l, l.next); }
        public bool IsInTransition(int layerIndex) { var l = m_Layers[layerIndex]; Settle(l); return l.next != null; }
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            var l = m_Layers[layerIndex]; Settle(l);
            return l.next == null ? default : new AnimatorTransitionInfo { m_FullPath = StringToHash(l.current + " -> " + l.next), m_Time = Mathf.Clamp01((Time.time - l.fadeStart) / Math.Max(1e-6f, l.fadeLength)), m_Duration = l.fadeLength };
        }
        public void Update(float deltaTime) { foreach (var l in m_Layers) Settle(l); }
    }

    // Samples are kept interleaved as floats; nothing is played.
    public sealed class AudioClip : Object
    {
        float[] m_Data = Array.Empty<float>();
        AudioClip() { }
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
            pcmreadercallback?.Invoke(clip.m_Data);
            return clip;
        }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels; if (at < 0 || at > m_Data.Length) return false;
            Array.Copy(data, 0, m_Data, at, Math.Min(data.Length, m_Data.Length - at)); return true;
        }
    }

    // Play state is kept: a source plays from Play until its clip's length of game time has passed (unless looping).
    public sealed class AudioSource : Behaviour
    {
        float m_Start = float.NegativeInfinity; bool m_Playing;
        readonly List<(AudioClip clip, float start, float volume)> m_OneShots = new List<(AudioClip, float, float)>();
        public AudioClip clip { get; set; }
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float time { get => m_Playing ? (Time.time - m_Start) * Math.Abs(pitch) % (clip ? clip.length : 1f) : 0f; set => m_Start = Time.time - value / Math.Max(1e-6f, Math.Abs(pitch)); }
        bool Running(AudioClip c, float start) => c && (Time.time - start) * Math.Abs(pitch) < c.length;
        void OnEnable() { if (playOnAwake && clip && !m_Playing) Play(); }
        void OnDisable() => Stop();
        public void Play() { m_Playing = true; m_Start = Time.time; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (!clip) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; } m_OneShots.RemoveAll(s => !Running(s.clip, s.start)); m_OneShots.Add((clip, Time.time, volumeScale)); }
        public void Stop() { m_Playing = false; m_OneShots.Clear(); }
    }
}

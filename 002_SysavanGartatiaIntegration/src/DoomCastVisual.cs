/*
 * Builds and plays three kinds of short-lived combat effects: a rainbow verdict strike, a swirling
 * punition ribbon, and an orange or blue ray. Register must run before Emit or EmitRay, since they
 * spawn the prefabs it stores. Rays use a tinted clone of the Golem laser tracer when one loads,
 * and otherwise a plain line-based prefab. Emit and EmitRay spawn only on the server; each
 * line-based instance animates its renderers in Update and destroys itself when its time runs out.
 * Ray materials and the loaded tracer handle are held statically until Release, and only the first
 * failure is logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Sysavan.Gartatia.Integration;

public sealed class DoomCastVisual : MonoBehaviour
{
    private static bool reported;
    /// <summary>
    /// Reflection reads the laser state's static tracer prefab if it is already set; if the field
    /// is not found this stays null.
    /// </summary>
    private static readonly FieldInfo? golemTracer = typeof(EntityStates.GolemMonster.FireLaser)
        .GetField("tracerEffectPrefab", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly List<Material> rayMaterials = new(2);
    private static GameObject verdict = null!, punition = null!, orangeRay = null!, blueRay = null!;
    private static readonly Color Orange = new(1, .43f, .065f), Blue = new(.13f, .46f, 1);
    private const float RayGain = 1.18f;
    private static AsyncOperationHandle<GameObject>? tracerAsset;
    /// <summary>
    /// IsVerdict selects the rainbow strike and IsRay the two-point ray; with neither set the
    /// instance draws the swirling ribbon.
    /// </summary>
    public bool IsVerdict, IsRay;
    private float elapsed;
    private LineRenderer[] lines = [];
    internal static void Register(Material template)
    {
        verdict = Make(template, true);
        punition = Make(template, false);
        var native = LoadGolemTracer();
        orangeRay = RegisterRay(native, template, false);
        blueRay = RegisterRay(native, template, true);
    }
    /// <summary>
    /// Tries three sources in order: the already set static field, the addressable asset, then the
    /// legacy resource path; any exception is reported and yields null.
    /// </summary>
    private static GameObject? LoadGolemTracer()
    {
        try
        {
            var cached = golemTracer?.GetValue(null) as GameObject;
            if (cached) return cached;
            var locations = Addressables.LoadResourceLocationsAsync(
                "RoR2/Base/Golem/TracerGolem.prefab", typeof(GameObject));
            try
            {
                var list = locations.WaitForCompletion();
                if (list is { Count: > 0 })
                {
                    var handle = Addressables.LoadAssetAsync<GameObject>(list[0]);
                    // The asset handle is kept so Release can free it, while the locations handle
                    // is released in finally either way.
                    tracerAsset = handle; cached = handle.WaitForCompletion();
                    if (cached) return cached;
                }
            }
            finally { Addressables.Release(locations); }
            return LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerGolem");
        }
        catch (Exception e) { Report(e); return null; }
    }
    /// <summary>
    /// Frees the addressable tracer and every material made by RaySurface; the registered prefabs
    /// themselves are left alone.
    /// </summary>
    internal static void Release()
    {
        if (tracerAsset is { } tracer && tracer.IsValid()) Addressables.Release(tracer);
        tracerAsset = null;
        foreach (var material in rayMaterials) if (material) Destroy(material);
        rayMaterials.Clear();
    }
    /// <summary>
    /// Scales RGB by 1.18 and leaves alpha: white (1,1,1,1) becomes (1.18,1.18,1.18,1), with
    /// channels above one.
    /// </summary>
    private static Color Amplify(Color color) => new(color.r * RayGain, color.g * RayGain, color.b * RayGain, color.a);
    /// <summary>
    /// Each call adds a new material to rayMaterials so Release can destroy it later.
    /// </summary>
    private static Material RaySurface(GameObject parent)
    {
        var material = BeamSurface.Create(parent, "Gordon unlit tracer");
        material.SetColor("_Color", Amplify(Color.white));
        rayMaterials.Add(material);
        return material;
    }
    private static GameObject RegisterRay(GameObject? native, Material template, bool blue)
    {
        string name = blue ? "SysavanGordonRayBlue" : "SysavanGordonRayOrange";
        // The native tracer is cloned only if it has both an EffectComponent and a Tracer child;
        // otherwise the line-based fallback is built.
        if (native && native.GetComponent<EffectComponent>() && native.GetComponentInChildren<Tracer>(true))
        {
            GameObject? clone = null;
            Material? myMaterial = null;
            try
            {
                clone = PrefabAPI.InstantiateClone(native, name, false);
                myMaterial = RaySurface(clone);
                TintTracer(clone, blue ? Blue : Orange, myMaterial);
                // If AddEffect rejects the clone or anything throws, the clone and its material
                // are discarded and the fallback is built instead.
                if (ContentAddition.AddEffect(clone)) return clone;
            }
            catch (Exception e) { Report(e); }
            if (clone) DestroyImmediate(clone);
            if (myMaterial) { rayMaterials.Remove(myMaterial); Destroy(myMaterial); }
        }
        return Make(template, false, true, name);
    }
    /// <summary>
    /// Builds the effect on an inactive staging object, clones it into a named prefab and registers
    /// it. Layer count is one line for a ray, nine for the verdict (seven beams and two rings in
    /// DrawVerdict) and three for punition.
    /// </summary>
    private static GameObject Make(Material template, bool rainbow, bool beam = false, string? rayName = null)
    {
        var root = new GameObject("GartatiaDoomEffectStaging"); root.SetActive(false);
        root.AddComponent<EffectComponent>(); root.AddComponent<VFXAttributes>();
        var visual = root.AddComponent<DoomCastVisual>(); visual.IsVerdict = rainbow; visual.IsRay = beam;
        int layers = beam ? 1 : rainbow ? 9 : 3;
        for (int i = 0; i < layers; i++)
        {
            // A ray has only layer 0, so it takes the orange value here; Update sets the line
            // color per instance anyway.
            var color = beam ? (i % 2 == 0 ? new Color(.8f, .25f, .035f) : new Color(.06f, .28f, .8f))
                : rainbow ? Color.HSVToRGB(i / 7f, .8f, 1f) : new Color(.4f, .04f, .6f);
            var mat = beam ? RaySurface(root) : rainbow ? BeamSurface.Create(root, "GartatiaBeamSurface") : GartatiaMaterials.OpaqueCopy(template, "GartatiaDoomRibbon" + i, color);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (mat.HasProperty("_EmTex")) mat.SetTexture("_EmTex", Texture2D.whiteTexture);
            if (mat.HasProperty("_EmColor")) mat.SetColor("_EmColor", color);
            if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", 1.1f);
            var go = new GameObject("Ribbon" + i); go.transform.SetParent(root.transform, false);
            // Positions are local so the ribbon moves with the spawned object; DrawVerdict
            // switches its lines to world space.
            var line = go.AddComponent<LineRenderer>(); line.sharedMaterial = mat; line.useWorldSpace = false; line.generateLightingData = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            line.positionCount = 25; line.numCapVertices = 2; line.numCornerVertices = 2;
        }
        var clone = PrefabAPI.InstantiateClone(root,
            beam ? rayName! : rainbow ? "SysavanGartatiaVerdict" : "SysavanGartatiaPunition", false);
        // Destroying the active parent during asset construction can deactivate child
        // components on all clients. Destroy only the inactive staging source.
        DestroyImmediate(root);
        // The clone is activated only after the staging source is gone.
        clone.SetActive(true);
        ContentAddition.AddEffect(clone); return clone;
    }
    /// <summary>
    /// Only the server spawns, and passing true makes EffectManager send the effect to clients;
    /// origin is where the effect sits and start is the caster.
    /// </summary>
    internal static void Emit(bool rainbow, Vector3 source, Vector3 point)
    {
        if (!NetworkServer.active) return;
        try
        {
            EffectManager.SpawnEffect(rainbow ? verdict : punition,
                new() { origin = point, start = source, scale = 1 }, true);
        }
        catch (Exception e) { Report(e); }
    }
    internal static void EmitRay(Vector3 source, Vector3 point, bool blue = false)
    {
        if (!NetworkServer.active) return;
        try
        {
            // genericBool repeats the color choice because the fallback ray's Update reads it to
            // pick orange or blue.
            EffectManager.SpawnEffect(blue ? blueRay : orangeRay,
                new() { origin = point, start = source, scale = 1, genericBool = blue }, true);
        }
        catch (Exception e) { Report(e); }
    }
    /// <summary>
    /// Only the first exception is logged; the static flag then stays set, so later ones are
    /// dropped.
    /// </summary>
    private static void Report(Exception e)
    {
        if (reported) return;
        reported = true;
        GartatiaPlugin.Error("Doom effect unavailable; combat remains active: " + e);
    }
    /// <summary>
    /// Children are cached in hierarchy order, which DrawVerdict relies on: the first seven lines
    /// are beams, the rest rings.
    /// </summary>
    private void Awake() => lines = GetComponentsInChildren<LineRenderer>();
    private void Update()
    {
        elapsed += Time.deltaTime;
        // The verdict lasts 1.1 s and the others 0.6 s; f fades from 1 to 0, so 0.3 s into a
        // punition gives f = 0.5.
        float duration = IsVerdict ? 1.1f : .6f;
        if (elapsed >= duration) { Destroy(gameObject); return; }
        float f = 1 - Mathf.Clamp01(elapsed / duration);
        if (IsRay)
        {
            // Without effect data there is no start point, so the frame is skipped.
            var data = GetComponent<EffectComponent>().effectData; if (data == null) return;
            var ray = data.genericBool ? Blue : Orange;
            var line = lines[0]; line.positionCount = 2; line.startColor = line.endColor = ray;
            line.startWidth = line.endWidth = .11f * f;
            // The ray runs from the caster, converted into local space, to the effect's own origin
            // at local zero.
            line.SetPosition(0, transform.InverseTransformPoint(data.start));
            line.SetPosition(1, Vector3.zero);
            return;
        }
        if (IsVerdict) { DrawVerdict(f); return; }
        // Each ribbon spirals two units upward and narrows toward the top, offset 2.399 radians
        // from the last and turning 4 radians per second; its base radius grows from 1.4 × 0.4 =
        // 0.56 at the start to 1.4 × 1.4 = 1.96 at the end.
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i]; line.startWidth = line.endWidth = (IsVerdict ? .1f : .07f) * f;
            for (int p = 0; p < 25; p++)
            {
                float t = p / 24f, angle = t * 7 + i * 2.399f + elapsed * 4;
                float radius = 1.4f * (1 - t) * (elapsed / duration + .4f), y = t * 2;
                line.SetPosition(p, new(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius));
            }
        }
    }
    /// <summary>
    /// Every renderer in the clone gets the shared surface. Lines and trails get a flat gradient,
    /// and particle systems get a start color with color over lifetime and by speed disabled so
    /// those modules no longer change it. Other renderers receive the amplified tint through a
    /// property block.
    /// </summary>
    private static void TintTracer(GameObject clone, Color tint, Material surface)
    {
        var gradient = new Gradient();
        gradient.SetKeys([new(tint, 0), new(tint, 1)], [new(1, 0), new(1, 1)]);
        var block = new MaterialPropertyBlock(); block.SetColor("_Color", Amplify(tint));
        foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            renderer.sharedMaterial = surface;
            if (renderer is LineRenderer line) line.colorGradient = gradient;
            else if (renderer is TrailRenderer trail) trail.colorGradient = gradient;
            else if (renderer is ParticleSystemRenderer particle)
            {
                var system = particle.GetComponent<ParticleSystem>();
                if (system)
                {
                    var main = system.main; main.startColor = tint;
                    var overLifetime = system.colorOverLifetime; overLifetime.enabled = false;
                    var bySpeed = system.colorBySpeed; bySpeed.enabled = false;
                }
            }
            else renderer.SetPropertyBlock(block);
        }
        foreach (var light in clone.GetComponentsInChildren<Light>(true)) light.color = tint;
    }
    /// <summary>
    /// Draws seven world-space beams hanging from 65 units above the effect, spread sideways across
    /// the view, followed by two expanding rings.
    /// </summary>
    private void DrawVerdict(float fade)
    {
        var camera = Camera.main;
        var horizontal = camera ? camera.transform.right : Vector3.right;
        horizontal.y = 0;
        // When the camera looks straight up or down its flattened right vector is near zero, so
        // world right is used instead.
        horizontal = horizontal.sqrMagnitude > .01f ? horizontal.normalized : Vector3.right;
        // The beams' lower end drops from 44 units to the effect's height in the first 0.105 s: at
        // 0.05 s it sits near 23.
        float sinkTarget = 44 * (1 - Mathf.Clamp01(elapsed / .105f));
        // visible stays 1 until about 0.62 s into the 1.1 s verdict, then shrinks beam width,
        // spread and alpha to zero.
        float visible = Mathf.Clamp01(fade * 2.3f);
        for (int i = 0; i < 7; i++)
        {
            var line = lines[i];
            var color = Color.HSVToRGB(i / 8f, .86f, 1);
            color.a = visible;
            line.startColor = line.endColor = color;
            line.startWidth = .56f * visible;
            line.endWidth = .72f * visible;
            line.positionCount = 2;
            line.useWorldSpace = true;
            // Beams sit 0.49 apart centered on index 3, so offsets run from -1.47 to +1.47 at full
            // visibility.
            var offset = horizontal * ((i - 3) * .49f * visible);
            line.SetPosition(0, transform.position + offset + Vector3.up * 65);
            line.SetPosition(1, transform.position + offset + Vector3.up * sinkTarget);
        }
        for (int i = 7; i < lines.Length; i++)
        {
            var line = lines[i];
            // Ring 7 starts at 0.105 s and ring 8 0.12 s later; each expands over 0.65 s from
            // radius 1 to 5.5 and is hidden before and after.
            float elapsedRing = Mathf.Clamp01((elapsed - .105f - (i - 7) * .12f) / .65f);
            line.enabled = elapsedRing > 0 && elapsedRing < 1;
            if (!line.enabled) continue;
            line.positionCount = 49;
            line.startWidth = line.endWidth = .42f * (1 - elapsedRing);
            line.startColor = line.endColor = Color.HSVToRGB(.13f + (i - 7) * .52f, .55f, 1);
            for (int p = 0; p <= 48; p++)
            {
                // 48 steps of π/24 make a full circle, with point 48 closing on point 0.
                float angle = p * Mathf.PI / 24;
                line.SetPosition(p, new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (1 + elapsedRing * 4.5f));
            }
        }
    }
}

/*
 * Builds and supports a figure that is placed in the world: a prone skinned body that switches to
 * a clothed standing body, with voice lines and a smoke effect. Load reads the meshes, skin
 * texture and raw voice clips from a directory. SetMaterials needs that texture, and Register
 * needs both meshes and materials, so the three must run in that order. Puff spawns a one-shot
 * smoke burst, and Ground tests whether a spot is flat, supported and clear enough for the figure.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Sysavan.Gartatia.Integration
{
    internal static class GartatiaArrivalFigure
    {
        internal static GameObject Prefab;
        internal static AudioClip Sick;
        internal static AudioClip Thanks;
        private static Mesh prone;
        private static Texture2D skinTexture;
        private static Mesh[] standing = Array.Empty<Mesh>();
        private static Material skin, smoke;
        private static Material[] clothing = Array.Empty<Material>();

        internal static void Load(string directory)
        {
            prone = AuthoredSkin.Load(Path.Combine(directory, "ArrivalProne.zmesh"),
                "GartatiaProneMannequin").Mesh;
            // The order Shirt, Skin, Trousers, Leather matters: Register pairs standing[i] with
            // clothing[i], so the clothes array must follow it and be at least as long.
            standing = new[] {"Shirt", "Skin", "Trousers", "Leather"}.Select(part =>
                AuthoredSkin.Load(Path.Combine(directory, "ArrivalStanding" + part + ".zmesh"),
                    "GartatiaStanding" + part).Mesh).ToArray();
            // In batch mode the texture and clips stay null, and SetMaterials falls back to a flat
            // tan colour.
            if (!Application.isBatchMode)
            {
                skinTexture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                {
                    name = "Gartatia arrival skin", wrapMode = TextureWrapMode.Clamp
                };
                // LoadImage replaces the 2x2 placeholder size and drops the CPU copy. Failure
                // throws rather than leaving a blank texture.
                if (!ImageConversion.LoadImage(skinTexture,
                    File.ReadAllBytes(Path.Combine(directory, "ArrivalSkin.png")), true))
                    throw new InvalidDataException("Unreadable Gartatia arrival skin.");
                Sick = Voice(directory, "sick");
                Thanks = Voice(directory, "thanks");
            }
        }

        /// <summary>
        /// Reads raw signed 16-bit little-endian mono samples at 16 kHz. The pair 0x00,0x80 gives
        /// -32768, which maps to -1.0. An odd trailing byte is dropped by the integer division.
        /// </summary>
        private static AudioClip Voice(string directory, string name)
        {
            var bytes = File.ReadAllBytes(Path.Combine(directory, name + ".pcm"));
            var samples = new float[bytes.Length / 2];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (short)(bytes[i * 2] | bytes[i * 2 + 1] << 8) / 32768f;
            var clip = AudioClip.Create("Gartatia_" + name, samples.Length, 1, 16000, false);
            clip.SetData(samples, 0);
            return clip;
        }

        internal static void SetMaterials(Material template, Material[] clothes)
        {
            skin = GartatiaMaterials.OpaqueCopy(template, "GartatiaArrivalTan",
                skinTexture ? Color.white : new Color(0.77f, 0.57f, 0.48f));
            if (skinTexture)
            {
                // Both texture slots are set when present, so the skin works whichever of these
                // properties the template's shader uses.
                if (skin.HasProperty("_MainTex")) skin.SetTexture("_MainTex", skinTexture);
                if (skin.HasProperty("_BaseMap")) skin.SetTexture("_BaseMap", skinTexture);
            }
            if (skin.HasProperty("_SpecularStrength"))
                skin.SetFloat("_SpecularStrength", 0.08f);
            if (skin.HasProperty("_Smoothness")) skin.SetFloat("_Smoothness", 0.2f);
            if (skin.HasProperty("_Glossiness")) skin.SetFloat("_Glossiness", 0.2f);
            clothing = clothes;
        }

        internal static void Register()
        {
            // The clothed figure starts inactive, so the prefab first shows only the prone body.
            // The interaction component holds both figures to switch between them.
            Prefab = R2API.PrefabAPI.CreateEmptyPrefab("SysavanGartatiaOtherworlderArrival", true);
            Prefab.layer = LayerIndex.defaultLayer.intVal;
            var proneFigure = Part(Prefab, "Prone", prone, skin);
            var standingRoot = new GameObject("Clothed");
            standingRoot.transform.SetParent(Prefab.transform, false);
            for (int i = 0; i < standing.Length; i++)
                Part(standingRoot, standing[i].name, standing[i], clothing[i]);
            standingRoot.SetActive(false);
            var arrival = Prefab.AddComponent<GartatiaArrivalInteraction>();
            arrival.Prone = proneFigure;
            arrival.Standing = standingRoot;
            arrival.Target = GartatiaArrivalTarget.Attach(Prefab,
                proneFigure.GetComponent<MeshRenderer>());
            // The voice is mostly 3D (blend 0.85) and fades between 4 and 35 units, with Doppler
            // disabled.
            var voice = Prefab.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 0.85f;
            voice.minDistance = 4f;
            voice.maxDistance = 35f;
            voice.dopplerLevel = 0f;
            smoke = BeamSurface.Create(Prefab, "GartatiaArrivalSmoke");
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Smoothstep gives a radial alpha falloff from 1 at the centre to 0 at the
                    // edge of the inscribed circle; corners clamp to 0.
                    var distance = new Vector2((x - 15.5f) / 15.5f, (y - 15.5f) / 15.5f).magnitude;
                    pixels[y * 32 + x] = new Color(1f, 1f, 1f,
                        Mathf.SmoothStep(1f, 0f, Mathf.Clamp01(distance)));
                }
            texture.SetPixels(pixels);
            // No mipmaps are regenerated, and the CPU copy is released once uploaded.
            texture.Apply(false, true);
            texture.wrapMode = TextureWrapMode.Clamp;
            smoke.mainTexture = texture;
            Prefab.SetActive(true);
        }

        private static GameObject Part(GameObject parent, string name, Mesh mesh,
            Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// Emits 40 particles once, with no continuous rate, 0.75 above the point. Alpha falls to
        /// 0.7 by 40% of each particle's life and to 0 at the end. The object is destroyed after
        /// 1.5 s, which is longer than the 0.95 s maximum lifetime. Relies on the smoke material
        /// made in Register.
        /// </summary>
        internal static void Puff(Vector3 point)
        {
            var go = new GameObject("Gartatia departure smoke");
            go.transform.position = point + Vector3.up * 0.75f;
            var system = go.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = false; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.95f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.55f, 1.05f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.65f, 1.65f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.17f, 0.15f, 0.22f, 0.9f),
                new Color(0.49f, 0.46f, 0.52f, 0.84f));
            var emission = system.emission;
            emission.rateOverTime = 0f;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.35f;
            var color = system.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] {new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)},
                new[] {new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.4f),
                    new GradientAlphaKey(0f, 1f)});
            color.color = gradient;
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial = smoke;
            system.Play();
            system.Emit(40);
            UnityEngine.Object.Destroy(go, 1.5f);
        }

        internal static bool Ground(Vector3 probe, Vector3 facing, out Vector3 point,
            out Quaternion rotation)
        {
            point = default;
            rotation = default;
            // The ray starts 2 above the probe and travels 5, so the floor can be up to 3 below
            // the probe. A normal.y below 0.83 (steeper than about 34°) rejects the spot.
            if (!Physics.Raycast(probe + Vector3.up * 2f, Vector3.down, out var floor, 5f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
                floor.normal.y < 0.83f)
                return false;
            var forward = Vector3.ProjectOnPlane(facing, floor.normal).normalized;
            // Fails when the facing is nearly parallel to the floor normal, so no forward
            // direction can be made on the plane.
            if (forward.sqrMagnitude < 0.5f) return false;
            var side = Vector3.Cross(floor.normal, forward);
            var center = floor.point + floor.normal * 0.02f;
            // A footprint point counts as supported if a short ray along the floor normal hits a
            // surface angled like the floor, within 0.13 of the floor plane.
            bool Supported(Vector3 position) => Physics.Raycast(
                position + floor.normal * 0.24f, -floor.normal, out var hit, 0.5f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                Vector3.Dot(floor.normal, hit.normal) > 0.85f &&
                Mathf.Abs(Vector3.Dot(hit.point - position, floor.normal)) < 0.13f;
            // Checks 0.72 ahead, 0.90 behind and 0.38 to each side of the centre, covering the
            // prone figure's footprint.
            if (!Supported(center + forward * 0.72f) || !Supported(center - forward * 0.90f) ||
                !Supported(center + side * 0.38f) || !Supported(center - side * 0.38f))
                return false;
            var orientation = Quaternion.LookRotation(forward, floor.normal);
            // The box spans 0.14 to 0.50 above the floor, so the floor itself is not counted. The
            // capsule clears a column roughly 0.13 to 1.89 up for the standing figure.
            if (Physics.CheckBox(center + floor.normal * 0.32f, new Vector3(0.48f, 0.18f, 1.02f),
                orientation, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
                Physics.CheckCapsule(center + Vector3.up * 0.42f, center + Vector3.up * 1.6f,
                    0.29f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return false;
            // The returned point sits 0.02 above the floor along its normal.
            point = center;
            rotation = orientation;
            return true;
        }
    }
}

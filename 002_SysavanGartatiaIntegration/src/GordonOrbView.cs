/*
 * Draws the orbs circling a body as hand-placed particles. Each LateUpdate reads the stack count
 * of the Orbs buff, capped at 20, and writes three layered particles per orb at the points given
 * by Position. The particle system, its material, and a texture loaded from an embedded image are
 * built on the first nonzero count. They are torn down when the count falls to zero or the
 * component is disabled or destroyed. GordonOrbit also uses Position and OrbitTime, so its rays
 * start where the orbs are drawn. Any exception shuts the view off permanently through the failed
 * flag.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sysavan.Gartatia.Integration {
    public sealed class GordonOrbView : MonoBehaviour {
        /// <summary>
        /// Each orb has three particles: a base disc, a rotating layer showing the second sheet
        /// frame, and a small pulsing rim.
        /// </summary>
        const int Layers = 3;
        ParticleSystem cloud;
        Material mist;
        Texture2D brush;
        ParticleSystem.Particle[] cells = Array.Empty<ParticleSystem.Particle>();
        CharacterBody body;
        bool failed;

        internal static float OrbitTime => Run.instance ? Run.instance.GetRunStopwatch() : Time.time;
        internal static Vector3 Position(Vector3 center, int slot, int count, float time) {
            // Orbs are spaced evenly around the circle. With 4 orbs at time 0, slot 1 sits at
            // angle pi/2, an offset of about (0, 0.68, 1.45). Math.Max keeps a count of 0 from
            // dividing by zero.
            float angle = time * 0.55f + slot * Mathf.PI * 2f / Math.Max(1, count);
            return center + new Vector3(Mathf.Cos(angle) * 1.45f, 0.45f +
                Mathf.Sin(angle * 1.7f) * 0.5f, Mathf.Sin(angle) * 1.45f);
        }
        void LateUpdate() {
            if (failed || Application.isBatchMode) return;
            body = body ? body : GetComponent<CharacterBody>();
            // A dead or missing body, or an unregistered Orbs buff, counts as zero orbs, and that
            // disposes the visuals below.
            int count = body && body.healthComponent && body.healthComponent.alive &&
                GordonContent.Orbs ? Mathf.Clamp(body.GetBuffCount(GordonContent.Orbs), 0, 20) : 0;
            try {
                if (count == 0) { if (cloud) Dispose(); return; }
                if (!cloud) Build();
                // The buffer is reallocated only when the orb count changes.
                if (cells.Length != count * Layers) cells = new ParticleSystem.Particle[count * Layers];
                float time = OrbitTime;
                for (int i = 0; i < count; i++) {
                    Vector3 position = Position(body.corePosition, i, count, time);
                    float seed = i * 2.4f;
                    // Odd slots are blue and even slots orange, matching the parity flag
                    // GordonOrbit passes to EmitRay.
                    bool blue = (i & 1) != 0;
                    Color color = blue ? new Color(0.16f, 0.52f, 1f) : new Color(1f, 0.46f, 0.08f);
                    Color rim = blue ? new Color(0.52f, 0.77f, 1f) : new Color(1f, 0.76f, 0.35f);
                    int root = i * Layers;
                    Fill(ref cells[root], position, 0.185f, color, 0, false);
                    // The second and third layers spin in opposite directions, offset per orb so
                    // neighbouring orbs do not rotate in step.
                    Fill(ref cells[root + 1], position, 0.165f, color, 32f * time + 49f * i, true);
                    float pulse = Mathf.Sin(1.55f * time + seed);
                    Fill(ref cells[root + 2], position, 0.065f + 0.006f * pulse, rim,
                        -21f * time + 37f * i, false);
                }
                cloud.SetParticles(cells, cells.Length);
            } catch (Exception e) {
                failed = true; Dispose(); GartatiaPlugin.Warning("Gordon orbs unavailable: " + e);
            }
        }
        static void Fill(ref ParticleSystem.Particle cell, Vector3 center, float diameter,
                Color color, float rotation, bool wisps) {
            cell.position = center; cell.startColor = color; cell.startSize = diameter;
            cell.rotation = rotation; cell.startLifetime = 400f;
            // With a start lifetime of 400, 300 remaining is normalized age 0.25, which the
            // two-tile sheet shows as frame 0. 100 remaining is age 0.75, which shows as frame 1.
            cell.remainingLifetime = wisps ? 100f : 300f;
        }
        void Build() {
            GameObject orbit = new GameObject("GordonOrbit");
            orbit.transform.SetParent(transform, false);
            cloud = orbit.AddComponent<ParticleSystem>();
            // The system is cleared and emission is turned off, so it only shows particles written
            // through SetParticles.
            cloud.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = cloud.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // maxParticles of 60 fits three layers for each of the 20 capped orbs.
            main.startSpeed = 0f; main.maxParticles = Layers * 20;
            var emission = cloud.emission; emission.enabled = false;
            var sheet = cloud.textureSheetAnimation;
            sheet.enabled = true; sheet.numTilesX = 2; sheet.numTilesY = 1;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            brush = new Texture2D(2, 2, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp
            };
            using Stream stream = typeof(GordonOrbView).Assembly.GetManifestResourceStream(
                "Sysavan.Gartatia.OrbMist.png");
            using MemoryStream bytes = new MemoryStream(); stream.CopyTo(bytes);
            // A bad image throws here, and LateUpdate's catch turns that into failed plus a
            // disposal.
            if (!ImageConversion.LoadImage(brush, bytes.ToArray(), true))
                throw new InvalidDataException("Invalid Gordon orb atlas");
            mist = BeamSurface.Create(orbit, "Gordon orb mist"); mist.mainTexture = brush;
            var renderer = cloud.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mist; renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sortMode = ParticleSystemSortMode.OldestInFront;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            cloud.Play();
        }
        void Dispose() {
            // The object is deactivated first so it disappears at once, since Destroy takes effect
            // at the end of the frame.
            if (cloud) { cloud.gameObject.SetActive(false); Destroy(cloud.gameObject); }
            if (mist) Destroy(mist);
            if (brush) Destroy(brush);
            cloud = null; mist = null; brush = null;
            cells = Array.Empty<ParticleSystem.Particle>();
        }
        /// <summary>
        /// Dispose tolerates repeat calls, because disable and destroy can both reach it.
        /// </summary>
        void OnDisable() => Dispose();
        void OnDestroy() => Dispose();
    }
}

/*
 * Draws a purple ground ring and two stacked chevrons over up to 32 visible hostile bodies that
 * carry a given buff, as seen from one viewer body; the buff is only read. Update runs every
 * frame. At most every 0.2 seconds of unscaled time, Scan ranks the buffed enemies and builds
 * marks for the best of them. On every call, each existing mark fades toward shown or hidden and
 * is redrawn. Each Mark owns a GameObject with three LineRenderers and its own material copy,
 * which Remove and Dispose destroy, and an exception in any frame clears every mark and switches
 * the view off.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sysavan.Gartatia.Integration
{
    // A bounded client presentation of the existing server buff; it never decides marking.
    internal sealed class SinMarkView : IDisposable
    {
        /// <summary>
        /// Caps both how many ranked candidates Scan selects and how many entries the marks
        /// dictionary may hold.
        /// </summary>
        internal const int MaximumTargets = 32;
        internal const float ScanInterval = 0.2f;
        internal const float FadeDuration = 0.15f;
        private const int RingSegments = 40;
        /// <summary>
        /// Marks keyed by body; this dictionary is the only holder of each mark's GameObject and
        /// material, so an entry must be destroyed before it is dropped.
        /// </summary>
        private readonly Dictionary<CharacterBody, Mark> marks = new Dictionary<CharacterBody, Mark>();
        /// <summary>
        /// Scratch list of keys to drop, because the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<CharacterBody> remove = new List<CharacterBody>();
        private readonly List<Candidate> candidates = new List<Candidate>();
        private CharacterBody observer;
        private BuffDef markBuff;
        /// <summary>
        /// Unscaled time of the next Scan; Dispose resets it to 0 so the first Update after a reset
        /// scans at once.
        /// </summary>
        private float nextScan;
        private bool disabled;

        internal void Update(CharacterBody viewer, BuffDef castigateMark)
        {
            // A new viewer or buff drops all marks. Because Dispose also clears disabled, this is
            // the only way a disabled view becomes active again.
            if (observer != viewer || markBuff != castigateMark)
            {
                Dispose();
                observer = viewer;
                markBuff = castigateMark;
            }
            if (disabled)
            {
                return;
            }
            // Without a live viewer, a team or the buff there is nothing to compare against, so
            // any leftover marks are destroyed each call.
            if (!viewer || !viewer.healthComponent || !viewer.healthComponent.alive
                || !viewer.teamComponent || !castigateMark || !Finite(viewer.corePosition))
            {
                Dispose();
                return;
            }
            try
            {
                if (Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + ScanInterval;
                    Scan(viewer, castigateMark);
                }
                // A NaN or infinite delta counts as no time passing, and a long hitch is capped at
                // 0.1 seconds, so a mark never jumps more than two thirds of the way in one frame.
                float deltaTime = Finite(Time.unscaledDeltaTime) ? Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f) : 0f;
                // Chevrons are turned to face the aim origin (the camera side) when there is an
                // input bank, otherwise the body centre.
                Vector3 eye = viewer.inputBank ? viewer.inputBank.GetAimRay().origin : viewer.corePosition;
                if (!Finite(eye))
                {
                    eye = viewer.corePosition;
                }
                remove.Clear();
                foreach (KeyValuePair<CharacterBody, Mark> pair in marks)
                {
                    CharacterBody body = pair.Key;
                    Mark mark = pair.Value;
                    // A mark whose body died, became invisible or stopped being hostile is dropped
                    // at once, without fading out.
                    if (!VisibleHostile(viewer, body, out _))
                    {
                        remove.Add(body);
                        continue;
                    }
                    bool marked = body.HasBuff(castigateMark);
                    // Fade moves toward 1 while the buff is present and toward 0 once it is gone,
                    // covering the full range in 0.15 seconds; at 60 fps each step is about 0.0167
                    // / 0.15 ≈ 0.11.
                    mark.Fade = Mathf.MoveTowards(mark.Fade, marked ? 1f : 0f, deltaTime / FadeDuration);
                    // A body that has lost the buff keeps its mark until the fade reaches 0; only
                    // then is the mark removed.
                    if (mark.Fade <= 0f && !marked)
                    {
                        remove.Add(body);
                        continue;
                    }
                    Draw(body, mark, eye);
                    // New marks are built inactive, so a mark first appears here once its fade
                    // rises above 0.
                    mark.Root.SetActive(mark.Fade > 0f);
                }
                foreach (CharacterBody body in remove)
                {
                    Remove(body);
                }
            }
            catch (Exception error)
            {
                // Dispose resets observer, buff and disabled, so they are restored right after it.
                // Otherwise the next call would see a changed identity and re-enable the view. The
                // view stays off until a different viewer or buff is passed in.
                Dispose();
                observer = viewer;
                markBuff = castigateMark;
                disabled = true;
                GartatiaPlugin.Warning("Castigate marker unavailable; ability effects remain active: " + error.Message);
            }
        }

        private void Scan(CharacterBody viewer, BuffDef buff)
        {
            candidates.Clear();
            // With no input bank the aim is zero, its normalized dot product is 0, and no target
            // counts as in front.
            Vector3 aim = viewer.inputBank ? viewer.inputBank.GetAimRay().direction : Vector3.zero;
            if (!Finite(aim))
            {
                aim = Vector3.zero;
            }
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!VisibleHostile(viewer, body, out _) || !body.HasBuff(buff))
                {
                    continue;
                }
                Vector3 toTarget = body.corePosition - viewer.corePosition;
                float sqrDistance = toTarget.sqrMagnitude;
                // Only targets within 120 m are considered (distance squared against 14400).
                if (!Finite(sqrDistance) || sqrDistance > 120f * 120f)
                {
                    continue;
                }
                // In front means within roughly 16 degrees of the aim direction (cosine above
                // 0.96). It subtracts 20000, which exceeds the largest allowed squared distance of
                // 14400, so every in-front target ranks ahead of every other. For example, one 100
                // m ahead scores −10000 and one 10 m to the side scores 100.
                bool inFront = sqrDistance > 0.01f && Vector3.Dot(aim.normalized, toTarget.normalized) > 0.96f;
                candidates.Add(new Candidate(body, sqrDistance - (inFront ? 20000f : 0f)));
            }
            // Ascending sort, so the lowest scores come first: targets in front, then nearer ones.
            candidates.Sort(delegate(Candidate a, Candidate b) { return a.Score.CompareTo(b.Score); });
            foreach (Mark mark in marks.Values)
            {
                mark.Selected = false;
            }
            int selected = Math.Min(MaximumTargets, candidates.Count);
            for (int i = 0; i < selected; i++)
            {
                Mark mark;
                if (marks.TryGetValue(candidates[i].Body, out mark))
                {
                    mark.Selected = true;
                }
            }
            remove.Clear();
            foreach (KeyValuePair<CharacterBody, Mark> pair in marks)
            {
                // Unselected marks are dropped if their body is destroyed or still buffed, which
                // makes room for better ranked targets. Unselected marks whose buff has ended are
                // kept so Update can fade them out.
                if (!pair.Value.Selected && (!pair.Key || pair.Key.HasBuff(buff)))
                {
                    remove.Add(pair.Key);
                }
            }
            foreach (CharacterBody body in remove)
            {
                Remove(body);
            }
            Material template = null;
            for (int i = 0; i < selected; i++)
            {
                CharacterBody body = candidates[i].Body;
                if (marks.ContainsKey(body))
                {
                    continue;
                }
                // Fading marks kept above can still fill the dictionary, so new marks stop at the
                // cap even if selected targets remain.
                if (marks.Count >= MaximumTargets)
                {
                    break;
                }
                // The template is looked up at most once per scan, and only when a new mark
                // actually has to be built.
                if (!template)
                {
                    template = Template(viewer);
                }
                // If the viewer's model gives no usable material, no marks can be built this scan.
                if (!template)
                {
                    break;
                }
                marks.Add(body, Build(template));
            }
        }

        /// <summary>
        /// Returns true only for a live, enemy-team body other than the viewer, with finite
        /// position and radius and an active model whose CharacterModel is fully visible. The model
        /// is set as soon as it is found, even when visibility fails.
        /// </summary>
        internal static bool VisibleHostile(
            CharacterBody viewer, CharacterBody target, out CharacterModel model)
        {
            model = null;
            if (!target || target == viewer || !target.healthComponent || !target.healthComponent.alive
                || !target.teamComponent || !TeamMask.GetEnemyTeams(viewer.teamComponent.teamIndex)
                    .HasTeam(target.teamComponent.teamIndex)
                || !Finite(target.corePosition) || !Finite(target.footPosition) || !Finite(target.radius))
            {
                return false;
            }
            ModelLocator locator = target.GetComponent<ModelLocator>();
            if (!locator || !locator.modelTransform || !locator.modelTransform.gameObject.activeInHierarchy)
            {
                return false;
            }
            model = locator.modelTransform.GetComponent<CharacterModel>();
            return model && model.visibility == VisibilityLevel.Visible;
        }

        /// <summary>
        /// Picks a material from the viewer's own model to copy, so marks are drawn with the same
        /// kind of shader as the body; returns null if the model or its renderer infos are missing.
        /// </summary>
        private static Material Template(CharacterBody viewer)
        {
            ModelLocator viewerLocator = viewer.GetComponent<ModelLocator>();
            CharacterModel model = viewerLocator && viewerLocator.modelTransform
                ? viewerLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (!model || model.baseRendererInfos == null)
            {
                return null;
            }
            Material fallback = null;
            foreach (CharacterModel.RendererInfo renderer in model.baseRendererInfos)
            {
                Material material = renderer.defaultMaterial;
                if (!GartatiaMaterials.IsBodyMaterial(material))
                {
                    continue;
                }
                // A material whose name starts with GartatiaBlackStarCloth is used first. Otherwise
                // the first body material found is used.
                if (material.name.StartsWith("GartatiaBlackStarCloth", StringComparison.Ordinal))
                {
                    return material;
                }
                if (!fallback)
                {
                    fallback = material;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Builds one mark from an opaque purple copy of the template, then strips its textures and
        /// highlights so only the flat colour and emission remain.
        /// </summary>
        private static Mark Build(Material template)
        {
            Mark mark = new Mark();
            try
            {
                mark.Material = GartatiaMaterials.OpaqueCopy(template, "GartatiaCastigateMarkPurple",
                    new Color(0.22f, 0.015f, 0.36f));
                // White textures make the sampled colour equal the tint alone, whatever the
                // template showed.
                foreach (string name in new[] { "_MainTex", "_EmTex", "_EmissionMap" })
                {
                    if (mark.Material.HasProperty(name))
                    {
                        mark.Material.SetTexture(name, Texture2D.whiteTexture);
                    }
                }
                foreach (string name in new[] { "_SpecularStrength", "_DiffuseStrength", "_FresnelBoost",
                    "_Glossiness", "_Smoothness", "_Metallic" })
                {
                    if (mark.Material.HasProperty(name))
                    {
                        mark.Material.SetFloat(name, 0f);
                    }
                }
                foreach (string name in new[] { "_SpecColor", "_RimColor", "_FresnelColor" })
                {
                    if (mark.Material.HasProperty(name))
                    {
                        mark.Material.SetColor(name, Color.black);
                    }
                }
                // The fresnel keyword is turned off so edge glow does not recolour the thin lines;
                // _EMISSION is turned on only when the shader has an emission colour, which Draw
                // then sets.
                mark.Material.DisableKeyword("FRESNEL_EMISSION");
                if (mark.Material.HasProperty("_EmissionColor"))
                {
                    mark.Material.EnableKeyword("_EMISSION");
                }
                mark.Root = new GameObject("GartatiaCastigateMark");
                mark.Root.SetActive(false);
                // 41 points for 40 segments: the last point, at angle 2π, falls on the first and
                // closes the ring.
                mark.Ring = Line(mark.Root, mark.Material, "Ring", RingSegments + 1);
                mark.Upper = Line(mark.Root, mark.Material, "UpperChevron", 3);
                mark.Lower = Line(mark.Root, mark.Material, "LowerChevron", 3);
                return mark;
            }
            catch
            {
                // A partly built mark is destroyed before the error is rethrown, so no GameObject
                // or material is left behind; Update's catch then disables the view.
                Destroy(mark);
                throw;
            }
        }

        /// <summary>
        /// Each line lives on its own child of the mark root and uses world-space positions, so the
        /// root's transform never needs to follow the body.
        /// </summary>
        private static LineRenderer Line(GameObject root, Material material, string name, int points)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            line.positionCount = points;
            line.numCornerVertices = 2;
            line.numCapVertices = 2;
            line.generateLightingData = true;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Recomputes all geometry each frame from the body's current feet, centre and radius. For
        /// example, radius 1 gives a ring span of 1.25 and a chevron span of clamp(0.5, 0.22, 0.65)
        /// = 0.5. A centre 1 m above the feet gives height 2, so the lower chevron tip sits 2.28 m
        /// above the feet.
        /// </summary>
        private static void Draw(CharacterBody body, Mark mark, Vector3 eye)
        {
            float span = Mathf.Clamp(body.radius + 0.25f, 0.55f, 4.5f);
            float height = Mathf.Clamp((body.corePosition.y - body.footPosition.y) * 2f, 1.2f, 10f);
            Vector3 floor = body.footPosition + Vector3.up * 0.12f;
            for (int i = 0; i <= RingSegments; i++)
            {
                float angle = i / (float)RingSegments * Mathf.PI * 2f;
                mark.Ring.SetPosition(i, floor + new Vector3(Mathf.Cos(angle) * span, 0f, Mathf.Sin(angle) * span));
            }
            // Only the horizontal direction to the eye counts; (z, 0, −x) is perpendicular to it,
            // so each chevron spreads sideways across the line of sight.
            Vector3 toward = eye - body.corePosition;
            toward.y = 0f;
            Vector3 right = !Finite(toward) || !Finite(toward.sqrMagnitude) || toward.sqrMagnitude <= 0.01f
                ? Vector3.right : new Vector3(toward.z, 0f, -toward.x).normalized;
            float chevronSpan = Mathf.Clamp(span * 0.4f, 0.22f, 0.65f);
            Vector3 lower = body.footPosition + Vector3.up * (height + 0.28f);
            Chevron(mark.Lower, lower, right, chevronSpan);
            Chevron(mark.Upper, lower + Vector3.up * (chevronSpan + 0.08f), right, chevronSpan);
            // Widths scale with fade, so a mark shrinks to zero width while fading out instead of
            // turning transparent.
            mark.Ring.startWidth = mark.Ring.endWidth = 0.045f * mark.Fade;
            mark.Upper.startWidth = mark.Upper.endWidth = mark.Lower.startWidth = mark.Lower.endWidth =
                0.055f * mark.Fade;
            Color color = new Color(0.35f, 0.035f, 0.62f);
            // The material is shared by the mark's three lines, so setting emission here tints all
            // of them and scales their glow with fade.
            if (mark.Material.HasProperty("_EmColor"))
            {
                mark.Material.SetColor("_EmColor", color);
            }
            if (mark.Material.HasProperty("_EmPower"))
            {
                mark.Material.SetFloat("_EmPower", 1.2f * mark.Fade);
            }
            if (mark.Material.HasProperty("_EmissionColor"))
            {
                mark.Material.SetColor("_EmissionColor", new Color(
                    color.r * 1.2f * mark.Fade, color.g * 1.2f * mark.Fade, color.b * 1.2f * mark.Fade));
            }
        }

        /// <summary>
        /// Draws a V with its tip at the bottom: both arms rise span upward and reach span to
        /// either side.
        /// </summary>
        private static void Chevron(LineRenderer line, Vector3 tip, Vector3 right, float span)
        {
            line.SetPosition(0, tip - right * span + Vector3.up * span);
            line.SetPosition(1, tip);
            line.SetPosition(2, tip + right * span + Vector3.up * span);
        }

        private static bool Finite(Vector3 point)
        {
            return Finite(point.x) && Finite(point.y) && Finite(point.z);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void Remove(CharacterBody body)
        {
            Mark mark;
            if (marks.TryGetValue(body, out mark))
            {
                Destroy(mark);
                marks.Remove(body);
            }
        }

        private static void Destroy(Mark mark)
        {
            if (mark.Root)
            {
                mark.Root.SetActive(false);
                UnityEngine.Object.Destroy(mark.Root);
            }
            if (mark.Material)
            {
                UnityEngine.Object.Destroy(mark.Material);
            }
        }

        /// <summary>
        /// Destroys every mark and resets all state, including disabled, so the next Update starts
        /// a fresh scan.
        /// </summary>
        public void Dispose()
        {
            foreach (Mark mark in marks.Values)
            {
                Destroy(mark);
            }
            marks.Clear();
            remove.Clear();
            candidates.Clear();
            observer = null;
            markBuff = null;
            nextScan = 0f;
            disabled = false;
        }

        /// <summary>
        /// Selected is only meaningful inside Scan, which clears and sets it before removing
        /// unselected marks.
        /// </summary>
        private sealed class Mark
        {
            internal GameObject Root;
            internal Material Material;
            internal LineRenderer Ring, Upper, Lower;
            internal float Fade;
            internal bool Selected;
        }

        private readonly struct Candidate
        {
            internal readonly CharacterBody Body;
            internal readonly float Score;

            internal Candidate(CharacterBody body, float score)
            {
                Body = body;
                Score = score;
            }
        }
    }
}

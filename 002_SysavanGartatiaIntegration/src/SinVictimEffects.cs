/*
 * Tracks per-victim Sin, Wages, Penance and Legacy stacks plus Price and mark timers, one entry
 * per attacking owner. It mirrors their totals onto the victim's buffs and, on the server, deals
 * periodic damage from them. StagePurchases keeps a set of spawned purchase interactions and
 * caches one category string for each. StarMipmaps builds a mip chain whose upper levels keep
 * bright cores. SummonChantInk restyles chant text; for the animated kind it rebuilds glyphs as a
 * subdivided mesh and recolors its vertices from a looping dust field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using Sysavan.Gartatia.Core;

namespace Sysavan.Gartatia.Integration
{
    /// <summary>
    /// Lives on the victim's HealthComponent object. Get creates it, the Add methods change
    /// entries, and Publish writes summed counts to buffs. Tick and Reconcile then pick up stacks
    /// that other code removed through those buffs.
    /// </summary>
    public sealed class SinVictimEffects : MonoBehaviour
    {
        /// <summary>
        /// One owner's contribution on this victim. The *Until fields are Time.time deadlines and
        /// count as active only while still in the future.
        /// </summary>
        internal sealed class Entry
        {
            internal GartatiaProgressionRuntime.PlayerState Owner;
            internal CharacterBody Source;
            internal int Sin;
            internal int Wages;
            internal int Penance;
            internal int Legacy;
            internal float PriceUntil;
            internal float MarkedUntil;
            internal float PenancePauseUntil;
        }

        /// <summary>
        /// Every record handed out by Get, so ClearAll can reach them all; OnDestroy removes each
        /// one.
        /// </summary>
        private static readonly HashSet<SinVictimEffects> active = new HashSet<SinVictimEffects>();
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Counts last written to the six buffs, indexed like Buff and Count; Reconcile compares
        /// them with the body to spot external removal.
        /// </summary>
        private readonly int[] published = new int[6];
        private HealthComponent victim;
        /// <summary>
        /// Time accumulated toward the next half-second pulse.
        /// </summary>
        private float timer;
        /// <summary>
        /// Field index to buff: 0–3 are stack kinds, 4 is Price, and every other index falls to
        /// CastigateMark.
        /// </summary>
        private static BuffDef Buff(int field)
        {
            switch (field) { case 0: return SinEffects.Sin; case 1: return SinEffects.Wages; case 2: return SinEffects.Penance; case 3: return SinEffects.Legacy; case 4: return SinEffects.Price; default: return SinEffects.CastigateMark; }
        }
        /// <summary>
        /// Reuses or adds the component and reconciles before returning, so callers see stacks
        /// already reduced by any external buff removal.
        /// </summary>
        internal static SinVictimEffects Get(HealthComponent target)
        {
            SinVictimEffects record = target.GetComponent<SinVictimEffects>();
            if (!record) record = target.gameObject.AddComponent<SinVictimEffects>();
            record.victim = target;
            active.Add(record);
            record.Reconcile();
            return record;
        }
        /// <summary>
        /// Stacks an owner built with an earlier source body are dropped before a new source
        /// applies anything.
        /// </summary>
        internal Entry Own(GartatiaProgressionRuntime.PlayerState owner, CharacterBody source)
        {
            entries.RemoveAll(e => e.Owner == owner && e.Source != source);
            Entry record = Find(owner);
            if (record == null) { record = new Entry { Owner = owner, Source = source }; entries.Add(record); }
            return record;
        }
        /// <summary>
        /// Ignores entries whose owner, source or hostility no longer hold.
        /// </summary>
        internal Entry Find(GartatiaProgressionRuntime.PlayerState owner) { return entries.Find(e => e.Owner == owner && Valid(e)); }
        /// <summary>
        /// Unlike AddSin, no affliction resistance roll applies here.
        /// </summary>
        internal void AddPenance(GartatiaProgressionRuntime.PlayerState owner, CharacterBody source, int count)
        {
            if (!SinEffects.Eligible(source, victim)) return;
            Entry record = Own(owner, source);
            int before = record.Penance;
            record.Penance = SinRules.ClampStacks(record.Penance, count, SinRules.MaxStacks); Publish();
            // Reports only the gain left after clamping, so at the cap this is 0.
            GartatiaProgressionRuntime.Instance?.Applied(source, record.Penance - before);
        }
        /// <summary>
        /// Adds one stack to each kind the owner already has; kinds at zero stay zero. The earlier
        /// Reconcile makes the reported gain start from the body's real counts.
        /// </summary>
        internal void GrowExisting(GartatiaProgressionRuntime.PlayerState owner)
        {
            Reconcile(); Entry record = Find(owner); if (record == null) return;
            int before = record.Sin + record.Wages + record.Penance + record.Legacy;
            if (record.Sin > 0) record.Sin = SinRules.ClampStacks(record.Sin, 1, SinRules.MaxStacks);
            if (record.Wages > 0) record.Wages = SinRules.ClampStacks(record.Wages, 1, SinRules.MaxStacks);
            if (record.Penance > 0) record.Penance = SinRules.ClampStacks(record.Penance, 1, SinRules.MaxStacks);
            if (record.Legacy > 0) record.Legacy = SinRules.ClampStacks(record.Legacy, 1, SinRules.MaxStacks);
            Publish();
            GartatiaProgressionRuntime.Instance?.Applied(record.Source, record.Sin + record.Wages + record.Penance + record.Legacy - before);
        }
        internal void AddSin(GartatiaProgressionRuntime.PlayerState owner, CharacterBody source, int count)
        {
            if (!SinEffects.Eligible(source, victim) || SinEffects.TryResistAffliction(victim)) return;
            Entry record = Own(owner, source);
            int before = record.Sin;
            record.Sin = SinRules.ClampStacks(record.Sin, count, SinRules.MaxStacks);
            Publish();
            GartatiaProgressionRuntime.Instance?.Applied(source, record.Sin - before);
        }
        /// <summary>
        /// Returns the largest multiplier over valid entries with a live mark while the body
        /// carries the mark buff; with none it stays 1.
        /// </summary>
        internal float MarkedMultiplier()
        {
            float multiplier = 1f; SinPower power;
            foreach (Entry record in entries)
                if (Valid(record) && record.MarkedUntil > Time.time && victim.body.GetBuffCount(SinEffects.CastigateMark) > 0 && SinRules.TryAbility(record.Owner.Progress.Snapshot(), AbilityId.Castigate, out power)) multiplier = Math.Max(multiplier, SinRules.MarkedDamageMultiplier(power, true, true));
            return multiplier;
        }
        /// <summary>
        /// Returns how many kinds were present across all entries, not how many stacks. Two entries
        /// with Sin plus one with Wages gives 2. Only the non-ally path runs RemovedSin, because
        /// the ally path also clears Price.
        /// </summary>
        internal int Cleanse(bool ally)
        {
            Reconcile(); int count = 0; 
            if (entries.Any(e => e.Sin > 0)) ++count; if (entries.Any(e => e.Wages > 0)) ++count; if (entries.Any(e => e.MarkedUntil > Time.time)) ++count;
            if (ally)
            {
                if (entries.Any(e => e.Penance > 0)) ++count; if (entries.Any(e => e.Legacy > 0)) ++count; if (entries.Any(e => e.PriceUntil > Time.time)) ++count;
            }
            foreach (Entry record in entries)
            {
                int removed = record.Sin;
                record.Sin = 0; record.Wages = 0; record.MarkedUntil = 0;
                if (ally) { record.Penance = 0; record.Legacy = 0; record.PriceUntil = 0; } else RemovedSin(record, removed);
            }
            Publish(); return count;
        }
        /// <summary>
        /// Sums each field over all entries in a long so many capped entries cannot overflow, then
        /// clamps to int.MaxValue. Price and mark collapse to a 0/1 flag.
        /// </summary>
        internal void Publish()
        {
            if (!victim || !victim.body) return;
            for (int field = 0; field < 6; ++field)
            {
                long raw = 0;
                foreach (Entry record in entries) raw += Count(record, field);
                int value = (int)Math.Min(int.MaxValue, raw);
                if (field >= 4) value = value > 0 ? 1 : 0;
                published[field] = value; SinEffects.Set(victim.body, Buff(field), value);
            }
        }
        /// <summary>
        /// Timer fields count 1 while their deadline is ahead of Time.time.
        /// </summary>
        private static int Count(Entry entry, int field)
        {
            switch (field) { case 0: return entry.Sin; case 1: return entry.Wages; case 2: return entry.Penance; case 3: return entry.Legacy; case 4: return entry.PriceUntil > Time.time ? 1 : 0; case 5: return entry.MarkedUntil > Time.time ? 1 : 0; default: return 0; }
        }
        private void Reconcile()
        {
            if (!victim || !victim.body) return;
            for (int field = 0; field < 6; ++field)
            {
                // The buffs published last time are compared with what the body still carries; a
                // shortfall means something outside this class removed stacks, so the same number
                // is taken from the entries, first entry first, and the published count follows the
                // body so it is taken only once. For the Price and mark flags, any drop clears the
                // timer of every entry.
                int excess = Math.Max(0, published[field] - victim.body.GetBuffCount(Buff(field)));
                if (excess == 0) continue;
                published[field] -= excess;
                foreach (Entry record in entries)
                    if (field >= 4) { if (field == 4) record.PriceUntil = 0; else record.MarkedUntil = 0; }
                    else
                    {
                        // Example: published Sin 5, body shows 3, entries hold 2 and 4. The excess
                        // of 2 comes wholly from the first entry, and the second keeps 4. Sin
                        // taken this way still triggers Price damage.
                        int removed = Math.Min(excess, Count(record, field)); excess -= removed;
                        switch (field) { case 0: record.Sin -= removed; RemovedSin(record, removed); break; case 1: record.Wages -= removed; break; case 2: record.Penance -= removed; break; case 3: record.Legacy -= removed; break; }
                        if (excess == 0) break;
                    }
            }
        }
        /// <summary>
        /// Price damage for Sin that disappears. It needs a live Price timer on the entry, the
        /// Price buff on the body, a valid entry and the owner's Punish ability, and it scales with
        /// the amount removed.
        /// </summary>
        private void RemovedSin(Entry entry, int amount)
        {
            if (amount <= 0 || entry.PriceUntil <= Time.time || !victim.body.HasBuff(SinEffects.Price) || !Valid(entry)) return;
            SinPower power; if (!SinRules.TryAbility(entry.Owner.Progress.Snapshot(), AbilityId.Punish, out power)) return;
            SinEffects.Deal(entry.Source, victim, entry.Source.damage * SinRules.PriceDamageCoefficient(power, amount), true);
        }
        /// <summary>
        /// Valid only while the victim lives, the owner's master's current body is still the
        /// source, that source is alive, and it is hostile to the victim.
        /// </summary>
        private bool Valid(Entry entry) { return victim && victim.alive && entry.Owner.Master && entry.Owner.Master.GetBody() == entry.Source && entry.Source && entry.Source.healthComponent && entry.Source.healthComponent.alive && GartatiaProgressionRuntime.Hostile(entry.Source, victim.body); }
        void FixedUpdate() { Tick(Time.fixedDeltaTime); }
        /// <summary>
        /// Server only. Losing readiness or the victim clears every entry and its buffs. Each call
        /// runs at most four half-second pulses, so one long frame spends no more than two seconds
        /// of backlog.
        /// </summary>
        internal void Tick(float dt)
        {
            if (!NetworkServer.active) return; if (!SinEffects.Ready || !victim || !victim.alive || !victim.body) { Clear(); return; }
            try
            {
            // Reconcile comes before pruning so stacks removed externally are taken from entries
            // that may be dropped next.
            Reconcile(); entries.RemoveAll(e => !Valid(e)); Publish(); timer += dt;
            for (int tick = 0; tick < 4 && timer >= .5f && victim.alive; ++tick)
            {
                timer -= .5f;
                // Pulses walk a copy, so entries changed while damage resolves do not break the
                // enumeration.
                foreach (Entry entry in new List<Entry>(entries))
                {
                    if (!victim.alive) break;
                    // Wages damage per pulse is source damage × coefficient × stacks × 0.5, raised
                    // by the necrotic multiplier for the entry's Sin count.
                    if (entry.Wages > 0 && SinRules.TryAbility(entry.Owner.Progress.Snapshot(), AbilityId.Punish, out SinPower punish)) SinEffects.Deal(entry.Source, victim, entry.Source.damage * punish.WagesTickCoefficient * entry.Wages * .5f * SinRules.NecroticDamageMultiplier(punish, entry.Sin, true), true);
                    if (entry.Penance > 0 && victim.alive)
                    {
                        float before = victim.combinedHealth + victim.barrier;
                        // Per stack, 0.08 of the source's damage per second plus 0.02 per Sin
                        // tier step, halved for the half-second pulse. With no tier the bonus is
                        // 0, and at tier 2 the rate is 0.14.
                        SinEffects.Deal(entry.Source, victim, entry.Source.damage * (.08f + .02f * (((int?)entry.Owner.Progress.Snapshot().Tier(Essence.Sin) ?? -1) + 1)) * entry.Penance * .5f, true);
                        // Penance decay depends on whether health plus barrier actually fell this
                        // pulse and whether its pause window is still open.
                        entry.Penance = SinRules.PenanceAfterTick(entry.Penance, victim.combinedHealth + victim.barrier < before, Time.time < entry.PenancePauseUntil);
                    }
                }
            }
            // Leftover time is capped at one pulse, so a backlog beyond four pulses is dropped
            // rather than carried.
            timer = Mathf.Min(timer, .5f); Publish();
            }
            catch (Exception exception) { if (!EffectFailure.Recoverable(exception)) throw; EffectFailure.Reject("Sin target tick", exception); }
        }
        /// <summary>
        /// Publishing with no entries sets every buff count to zero.
        /// </summary>
        private void Clear() { entries.Clear(); timer = 0; Publish(); }
        /// <summary>
        /// Iterates a snapshot and skips destroyed components before emptying the set.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (SinVictimEffects effects in active.ToArray()) if (effects) effects.Clear();
            active.Clear();
        }
        /// <summary>
        /// Only the server clears, since buff counts are written there.
        /// </summary>
        void OnDestroy() { active.Remove(this); if (NetworkServer.active) Clear(); }
    }

    /// <summary>
    /// Purchases are registered when spawned. Categories are computed once per instance and held
    /// weakly, so a destroyed purchase does not keep its string alive.
    /// </summary>
    internal static class StagePurchases
    {
        private static readonly HashSet<PurchaseInteraction> spawned = new HashSet<PurchaseInteraction>();
        private static readonly ConditionalWeakTable<PurchaseInteraction, string> categories = new ConditionalWeakTable<PurchaseInteraction, string>();
        internal static void Register(PurchaseInteraction purchase) { spawned.Add(purchase); }
        /// <summary>
        /// Destroyed entries are pruned for good; inactive ones stay registered but are not
        /// returned.
        /// </summary>
        internal static PurchaseInteraction[] Active() { spawned.RemoveWhere(p => !p); return spawned.Where(p => p.gameObject.activeInHierarchy).ToArray(); }
        internal static string Category(PurchaseInteraction purchase)
        {
            return categories.GetValue(purchase, p => ContractEvents.Category(p.gameObject));
        }
        internal static void Clear() { spawned.Clear(); categories.Clear(); }
    }

    /// <summary>
    /// Level 0 is copied as-is and each further level is reduced from the previous one. Levels 1–5
    /// keep bright cores, later ones use a plain average. Apply(false, true) uploads these levels
    /// without regenerating them and leaves the texture unreadable.
    /// </summary>
    internal static class StarMipmaps
    {
        internal static Texture2D Create(Texture2D source)
        {
            int width = source.width; int height = source.height;
            Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, true)
            { name = "GartatiaGameplayStarEmission", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            Color32[] level = source.GetPixels32(); result.SetPixels32(level, 0);
            for (int mip = 1; mip < result.mipmapCount; ++mip) { level = Reduce(level, width, height, mip <= 5); width = Mathf.Max(1, width / 2); height = Mathf.Max(1, height / 2); result.SetPixels32(level, mip); }
            result.Apply(false, true); return result;
        }
        /// <summary>
        /// 2×2 reduction; on an odd or unit edge the far sample clamps to the last column or row. A
        /// 1×8 level becomes 1×4 with each pixel read twice. Output alpha is always 255.
        /// </summary>
        internal static Color32[] Reduce(Color32[] source, int width, int height, bool retainCore)
        {
            int nextWidth = Mathf.Max(1, width / 2), nextHeight = Mathf.Max(1, height / 2);
            Color32[] next = new Color32[nextWidth * nextHeight];
            for (int y = 0; y < nextHeight; ++y)
                for (int x = 0; x < nextWidth; ++x)
                {
                    int x0 = x * 2, x1 = Mathf.Min(x0 + 1, width - 1), y0 = y * 2, y1 = Mathf.Min(y0 + 1, height - 1);
                    Color32 a = source[y0 * width + x0], b = source[y0 * width + x1], c = source[y1 * width + x0], d = source[y1 * width + x1];
                    next[y * nextWidth + x] = new Color32(Channel(a.r, b.r, c.r, d.r, retainCore), Channel(a.g, b.g, c.g, d.g, retainCore), Channel(a.b, b.b, c.b, d.b, retainCore), 255);
                }
            return next;
        }
        private static byte Channel(byte a, byte b, byte c, byte d, bool retainCore)
        {
            int sum = a + b + c + d;
            // Core mode mixes 3/16 of the sum with 4/16 of the brightest sample. For 0,0,0,255 it
            // gives (765+1020+8)/16 = 112, where the plain rounded average gives 64.
            return (byte)(retainCore ? (3 * sum + 4 * Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d)) + 8) / 16 : (sum + 2) / 4);
        }
    }

    // Summon chant text styling. The Gordon chant is animated: each glyph's
    // rectangle is subdivided and its vertex colors sample a looping dust field.
    public sealed class SummonChantInk : MonoBehaviour
    {
        /// <summary>
        /// AddComponent runs OnEnable before label is set, so that Prepare returns early; the
        /// explicit Prepare below does the real setup.
        /// </summary>
        internal static void Apply(TMP_Text target, FamiliarKind kind)
        {
            SummonChantInk ink = target.gameObject.AddComponent<SummonChantInk>();
            ink.label = target; ink.animated = kind == FamiliarKind.Gordon; ink.kind = kind; target.color = ink.FaceColor; ink.Prepare();
        }
        private TMP_Text label; private Material ownedMaterial; private Mesh mesh; private MeshFilter worldFilter; private CanvasRenderer hudRenderer; private FamiliarKind kind;
        private bool geometryDirty = true; private bool animated; private int lastTick = -1;
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector4> tangents = new List<Vector4>();
        private readonly List<Vector2> atlasUV = new List<Vector2>();
        private readonly List<Vector2> sdfUV = new List<Vector2>();
        private readonly List<int> triangles = new List<int>();
        private readonly List<int> samples = new List<int>();
        private readonly List<Color32> colors = new List<Color32>();
        private Color32 FaceColor
        {
            get
            {
                if (kind == FamiliarKind.Shade) return new Color32(0, 0, 0, 255);
                if (kind == FamiliarKind.Colin) return new Color32(255, 57, 63, 255);
                return new Color32(255, 255, 255, 255);
            }
        }
        /// <summary>
        /// Dust frames are Side×Side RGB. Each glyph becomes (Across+1)×(Down+1) = 54 vertices and
        /// 80 triangles.
        /// </summary>
        const int Side = 48, Frames = 64, Across = 5, Down = 8;
        /// <summary>
        /// Shared by all instances and loaded on first paint.
        /// </summary>
        private static byte[] dust;

        /// <summary>
        /// Clones the font material once, so color and outline changes stay on this label.
        /// Non-animated kinds disable the component once styled.
        /// </summary>
        private void Prepare()
        {
            if (!isActiveAndEnabled || !label) return;
            if (!ownedMaterial)
            {
                Material original = label.fontSharedMaterial; if (!original) return;
                ownedMaterial = new Material(original);
                // The face color moves into the material, so the vertex color is reset to white to
                // avoid tinting twice.
                if (ownedMaterial.HasProperty("_FaceColor")) { ownedMaterial.SetColor("_FaceColor", FaceColor); label.color = Color.white; }
                if (ownedMaterial.HasProperty("_OutlineColor")) ownedMaterial.SetColor("_OutlineColor", kind == FamiliarKind.Shade ? Color.clear : (Color)new Color32(24, 14, 25, 255));
                if (ownedMaterial.HasProperty("_OutlineWidth")) ownedMaterial.SetFloat("_OutlineWidth", kind == FamiliarKind.Shade ? 0f : .18f);
                if (kind == FamiliarKind.Shade) { ownedMaterial.DisableKeyword("OUTLINE_ON"); ownedMaterial.DisableKeyword("UNDERLAY_ON"); ownedMaterial.DisableKeyword("UNDERLAY_INNER"); ownedMaterial.DisableKeyword("GLOW_ON"); }
                else ownedMaterial.EnableKeyword("OUTLINE_ON");
                label.fontSharedMaterial = ownedMaterial;
                // Outline width changes the padding the mesh needs.
                label.UpdateMeshPadding();
            }
            if (!animated) { enabled = false; return; }
            // Chooses where Paint pushes the rebuilt mesh: the canvas renderer for UI text, the
            // mesh filter for world text.
            if (label is TextMeshProUGUI) hudRenderer = label.GetComponent<CanvasRenderer>(); else worldFilter = label.GetComponent<MeshFilter>();
            Connect();
        }

        /// <summary>
        /// Removing before adding keeps repeated Prepare calls from double-subscribing.
        /// </summary>
        private void Connect()
        {
            label.OnPreRenderText -= GeometryChanged;
            label.OnPreRenderText += GeometryChanged;
            Canvas.willRenderCanvases -= Paint;
            Canvas.willRenderCanvases += Paint;
            geometryDirty = true;
        }

        private void OnEnable() { Prepare(); }
        private void OnDisable()
        {
            Canvas.willRenderCanvases -= Paint;
            if (label) label.OnPreRenderText -= GeometryChanged;
        }

        private void GeometryChanged(TMP_TextInfo info) { geometryDirty = true; }
        /// <summary>
        /// Retries Prepare until the font material exists. Paint also runs from willRenderCanvases,
        /// and lastTick keeps a second call in the same tick from redoing work.
        /// </summary>
        private void LateUpdate()
        {
            if (!ownedMaterial) Prepare();
            if (ownedMaterial && animated) Paint();
        }

        /// <summary>
        /// The resource is raw deflate data; anything shorter than 48·48·64·3 = 442368 bytes is
        /// rejected.
        /// </summary>
        private static byte[] LoadDust()
        {
            using (Stream raw = typeof(SummonChantInk).Assembly.GetManifestResourceStream("Sysavan.Gartatia.ChantInk"))
            using (DeflateStream stream = new DeflateStream(raw, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                const int size = Side * Side * Frames * 3;
                byte[] data = reader.ReadBytes(size);
                if (data.Length != size) throw new InvalidDataException("Incomplete Gordon chant texture");
                return data;
            }
        }
        private void Paint()
        {
            if (!animated || !label || string.IsNullOrEmpty(label.text) || !label.isActiveAndEnabled) return;
            // Twenty loop steps per second.
            int tick = Mathf.FloorToInt(Time.time * 20f);
            try
            {
                // A forced update raises OnPreRenderText, which marks the geometry dirty for the
                // rebuild below.
                if (label.havePropertiesChanged) label.ForceMeshUpdate(false, false);
                if (lastTick == tick && !geometryDirty) return;
                if (dust == null) dust = LoadDust();
                if (geometryDirty) Rebuild();
                if (!mesh || colors.Count == 0) return;
                // Over 252 ticks, pingpong runs 0→126→0 and frames 0→63→0. Tick 3 gives 1.5,
                // blending frames 1 and 2; tick 200 gives pingpong 52, exactly frame 26.
                int loop = tick % ((Frames - 1) * 4), pingpong = loop <= (Frames - 1) * 2 ? loop : (Frames - 1) * 4 - loop;
                float continuous = pingpong / 2f; int low = (int)continuous, high = Mathf.Min(low + 1, Frames - 1), lowStart = low * Side * Side * 3, highStart = high * Side * Side * 3; bool blend = continuous > low;
                for (int k = 0; k < colors.Count; ++k)
                {
                    int left = lowStart + samples[k], right = highStart + samples[k];
                    colors[k] = blend ? new Color32((byte)((dust[left] + dust[right]) / 2), (byte)((dust[left + 1] + dust[right + 1]) / 2), (byte)((dust[left + 2] + dust[right + 2]) / 2), 255) : new Color32(dust[left], dust[left + 1], dust[left + 2], 255);
                }
                mesh.SetColors(colors);
                if (hudRenderer) hudRenderer.SetMesh(mesh);
                else if (worldFilter) worldFilter.sharedMesh = mesh;
                else label.UpdateGeometry(mesh, 0);
                lastTick = tick;
            }
            catch (Exception exception)
            {
                // On failure, the label's own mesh is restored and a static two-color gradient
                // replaces the animation.
                GartatiaPlugin.Warning("Gordon chant ink unavailable: " + exception.Message);
                enabled = false;
                if (hudRenderer) hudRenderer.SetMesh(label.mesh);
                else if (worldFilter) worldFilter.sharedMesh = label.mesh;
                Color cyan = new Color(.29f, .81f, 1f), orange = new Color(1f, .64f, .26f);
                label.color = Color.white; label.colorGradient = new VertexGradient(cyan, orange, cyan, orange); label.enableVertexGradient = true; label.havePropertiesChanged = true;
            }
        }

        // Subdivide each visible glyph quad into one dynamic, indexed mesh
        // whose vertex colors sample the dust field.
        private void Rebuild()
        {
            // Only visible glyphs in submesh 0 are rebuilt; others are left out of this mesh.
            geometryDirty = false; points.Clear(); normals.Clear(); tangents.Clear(); atlasUV.Clear(); sdfUV.Clear(); samples.Clear(); colors.Clear(); triangles.Clear();
            TMP_TextInfo info = label.textInfo;
            if (info == null || info.meshInfo.Length == 0) return;
            TMP_MeshInfo source = info.meshInfo[0];
            for (int character = 0; character < info.characterCount; ++character)
            {
                TMP_CharacterInfo ch = info.characterInfo[character];
                if (!ch.isVisible || ch.materialReferenceIndex != 0) continue;
                int start = points.Count, at = ch.vertexIndex; TMP_LineInfo line = info.lineInfo[ch.lineNumber]; float height = Mathf.Max(.001f, line.ascender - line.descender);
                for (int row = 0; row <= Down; ++row)
                {
                    float v = row / (float)Down;
                    for (int col = 0; col <= Across; ++col)
                    {
                        float u = col / (float)Across;
                        // Bilinear position inside the glyph quad: u runs along the 0–3 and 1–2
                        // edges, and v blends between them.
                        Vector3 point = Vector3.Lerp(Vector3.Lerp(source.vertices[at], source.vertices[at + 3], u), Vector3.Lerp(source.vertices[at + 1], source.vertices[at + 2], u), v);
                        points.Add(point);
                        normals.Add(source.normals != null && at < source.normals.Length ? source.normals[at] : Vector3.back);
                        tangents.Add(source.tangents != null && at < source.tangents.Length ? source.tangents[at] : new Vector4(-1, 0, 0, 1));
                        atlasUV.Add(Quad(source.uvs0, at, u, v)); sdfUV.Add(Quad(source.uvs2, at, u, v));
                        // Horizontal sampling is mirrored every 1/0.48 line heights; vertical
                        // sampling maps the ascender to row 0.
                        int sampleX = Mathf.RoundToInt(Mathf.PingPong((point.x - line.lineExtents.min.x) / height * .48f, 1f) * (Side - 1));
                        int sampleY = Mathf.RoundToInt(Mathf.Clamp01((line.ascender - point.y) / height) * (Side - 1));
                        // Byte offset within one frame; Paint adds the frame start.
                        samples.Add((sampleY * Side + sampleX) * 3);
                        colors.Add(new Color32(255, 255, 255, 255));
                        // Only vertices with a neighbor to the right and above start a cell.
                        if (row == Down || col == Across) continue;
                        // j is the vertex one row further along v.
                        int i = start + row * (Across + 1) + col, j = i + Across + 1;
                        triangles.Add(i); triangles.Add(j); triangles.Add(j + 1); triangles.Add(i); triangles.Add(j + 1); triangles.Add(i + 1);
                    }
                }
            }
            // Marked dynamic because colors are rewritten every tick.
            if (!mesh) { mesh = new Mesh { name = "Gordon nebula glyphs" }; mesh.MarkDynamic(); }
            mesh.Clear(); mesh.SetVertices(points); mesh.SetNormals(normals); mesh.SetTangents(tangents); mesh.SetUVs(0, atlasUV); mesh.SetUVs(1, sdfUV); mesh.SetTriangles(triangles, 0);
        }

        private static Vector2 Quad(Vector2[] uv, int k, float u, float v)
        {
            return Vector2.Lerp(Vector2.Lerp(uv[k], uv[k + 3], u), Vector2.Lerp(uv[k + 1], uv[k + 2], u), v);
        }

        /// <summary>
        /// Unsubscribes, then destroys the mesh and material this component created.
        /// </summary>
        private void OnDestroy()
        {
            OnDisable();
            if (mesh) Destroy(mesh);
            if (ownedMaterial) Destroy(ownedMaterial);
        }
    }
}

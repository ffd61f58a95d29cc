/*
 * Draws per-client shadow effects around a character body: a cloak-driven wing fold, up to eight
 * arms placed on the cloak's back, a sphere-built bird while the body is transformed, and dark
 * motes while it has shield, barrier or blessing. Update decides whether flight is deployed and
 * drives the flight pose before animation. LateUpdate then finishes the pose, hides the model
 * while transformed, syncs the spread state from the authority client, eases the wing openness,
 * and shows or hides the effect anchor. All effect objects are built lazily under one anchor when
 * something first needs showing. OnDisable undoes the model hiding and the cloak fold, and tells
 * other clients the wings are closed.
 */
using System;
using RoR2;
using RoR2.Networking;
using Sysavan.Gartatia;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration
{
    /// Personal shadow wings and motes, mounted independently for each client.
    [DefaultExecutionOrder(10000)]
    public sealed class GartatiaAdvancedView : MonoBehaviour
    {
        /// <summary>
        /// Cached once in Start and read every frame; each frame handler bails out while body or
        /// model is missing.
        /// </summary>
        private RoR2.CharacterBody body;
        private CharacterModel model;
        private Transform anchor;
        private Transform bird;
        private Material ink;
        private Material stars;
        private ParticleSystem particles;
        private SkinnedMeshRenderer cloth;
        private SkinnedMeshRenderer sleeve;
        private SkinnedMeshRenderer doomBlade;
        private SkinnedMeshRenderer doomCrystal;
        /// <summary>
        /// Arms are created on demand and kept; ones beyond the current count are only deactivated,
        /// so their indices stay stable.
        /// </summary>
        private readonly MountedCloakArm[] hands = new MountedCloakArm[8];
        private MaterialPropertyBlock capeProperties;
        private MaterialPropertyBlock capeSlotProperties;
        /// <summary>
        /// Built once from a seed shared by every client, so arm placement matches across clients.
        /// </summary>
        private CloakBackSurface surface;
        private Texture2D glow;
        private float nextMote;
        /// <summary>
        /// Ranges from 0 (folded) to 1 (fully spread) and feeds both the cloak fold and the arm
        /// poses.
        /// </summary>
        private float wingOpenness;
        private float phase;
        /// <summary>
        /// Tracks whether this component holds one increment of model.invisibilityCount, so it is
        /// added and removed exactly once.
        /// </summary>
        private bool concealed;
        /// <summary>
        /// Last deployed value successfully sent over the network; a new send is attempted only
        /// when deployed differs from it.
        /// </summary>
        private bool sentSpread;
        private bool deployed;
        private GartatiaFlightPose flightPose;
        private float nextFlightSync;
        private float nextPoseBind;
        private NetworkIdentity identity;
        /// <summary>
        /// Starts empty so the foreach loops in Update are safe before Start has run.
        /// </summary>
        private EntityStateMachine[] flightStates = Array.Empty<EntityStateMachine>();

        private void Start()
        {
            identity = GetComponent<NetworkIdentity>();
            flightStates = GetComponents<EntityStateMachine>();
            body = GetComponent<RoR2.CharacterBody>();
            var locator = GetComponent<ModelLocator>();
            if (locator && locator.modelTransform)
                model = locator.modelTransform.GetComponent<CharacterModel>();
        }

        /// <summary>
        /// worldPositionStays is false, so the new node sits at its parent's origin with identity
        /// local rotation.
        /// </summary>
        private Transform Node(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.transform;
        }

        /// <summary>
        /// Makes one tinted ellipsoid for the bird: the sphere's collider is removed at once so the
        /// shape never collides, and the colour goes through a property block so every part shares
        /// the ink material without copying it.
        /// </summary>
        private Transform Part(Transform parent, Vector3 at, Vector3 size,
            Color color, float tilt = 0f)
        {
            var obj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.DestroyImmediate(obj.GetComponent<Collider>());
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = at;
            obj.transform.localScale = size;
            obj.transform.localRotation = Quaternion.Euler(0f, 0f, tilt);
            var renderer = obj.GetComponent<Renderer>();
            renderer.sharedMaterial = ink;
            var properties = new MaterialPropertyBlock();
            properties.SetColor("_Color", color);
            renderer.SetPropertyBlock(properties);
            return obj.transform;
        }

        private static readonly Color dark = new Color(0.10f, 0.045f, 0.15f);
        private static readonly Color violet = new Color(0.48f, 0.23f, 0.68f);

        /// <summary>
        /// Runs only on the first call, because anchor is set there. Looks up the cloak, sleeve and
        /// doom blade renderers on the model by exact name; if a name appears more than once, the
        /// last match wins.
        /// </summary>
        private void Prepare()
        {
            if (anchor) return;
            anchor = Node("Gartatia shadow effects", transform);
            ink = BeamSurface.Create(anchor.gameObject, "Shadow limbs");
            stars = BeamSurface.Create(anchor.gameObject, "Rising starlight");
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.name == "SasukeCloak") cloth = renderer;
                if (renderer.name == "StarterShirt") sleeve = renderer;
                if (renderer.name == "GartatiaDoomDagger") doomBlade = renderer;
                if (renderer.name == "GartatiaDoomCrystal") doomCrystal = renderer;
            }
            capeProperties = new MaterialPropertyBlock();
            capeSlotProperties = new MaterialPropertyBlock();
            glow = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                name = "Gartatia soft mote",
                wrapMode = TextureWrapMode.Clamp
            };
            // Radial alpha falloff: the centre pixels come out near 1, while edge midpoints (nx =
            // -1, ny ≈ -0.07) and corners clamp to 0, giving a soft round dot.
            var pixels = new Color[256];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    var nx = (x - 7.5f) / 7.5f;
                    var ny = (y - 7.5f) / 7.5f;
                    pixels[y * 16 + x] = new Color(1f, 1f, 1f,
                        Mathf.Clamp01(1f - nx * nx - ny * ny));
                }
            glow.SetPixels(pixels);
            glow.Apply();
            stars.mainTexture = glow;
            var emitter = Node("Shadow motes", anchor);
            particles = emitter.gameObject.AddComponent<ParticleSystem>();
            // Emission and shape are switched off, so the only particles are the ones Emit places.
            // World space lets motes keep rising after the anchor has moved on.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 150;
            main.startLifetime = 0.55f;
            var emission = particles.emission; emission.enabled = false;
            var shape = particles.shape; shape.enabled = false;
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = stars;
            particles.Play();
        }

        /// <summary>
        /// Clamps the count to 0..8, then cuts it to 0 unless the sleeve and a rendered cloak
        /// exist, the master has a nonzero network id and a run is active.
        /// </summary>
        private void ShowHands(int count)
        {
            count = Mathf.Clamp(count, 0, hands.Length);
            if (count > 0 && sleeve && cloth && !cloth.forceRenderingOff &&
                body.master && body.master.netId.Value != 0 && RoR2.Run.instance)
            {
                if (surface == null)
                {
                    // The seed mixes the run start time with the master's netId, so every client
                    // builds the same surface. A zero start time returns early and leaves the
                    // current arms as they are.
                    var startTicks = (ulong)RoR2.Run.instance.GetStartTimeUtc().Ticks;
                    if (startTicks == 0) return;
                    var seed = (int)(startTicks ^ ((startTicks >> 32) ^ body.master.netId.Value * 2654435761U));
                    surface = new CloakBackSurface(cloth, seed, ShadowWingFold.Rest);
                    // Creation happens only once, so the warning is logged once at most, and an
                    // unavailable surface keeps the count at 0 from then on.
                    if (!surface.Available) GartatiaPlugin.Warning("Gartatia cloak has no eligible back faces.");
                }
                if (surface.Available && CeremonialHand.Available())
                {
                    surface.Grow(count);
                    count = Math.Min(count, surface.Count);
                }
                else count = 0;
            }
            else count = 0;
            if (count > 0)
                surface.FollowFold(ShadowWingFold.NativeLift, Mathf.SmoothStep(0f, 1f, wingOpenness));
            var torso = count > 0 ? surface.TorsoRotation(model.transform) : Quaternion.identity;
            bool blade = count > 0 && body.HasBuff(GartatiaGear.DoomBlade);
            Material capeMaterial = null;
            if (count > 0)
            {
                // The cape's material and its renderer-level and slot-0 property blocks are copied
                // onto each arm so the arms look like the cloak.
                capeMaterial = cloth.sharedMaterial;
                cloth.GetPropertyBlock(capeProperties);
                cloth.GetPropertyBlock(capeSlotProperties, 0);
            }
            for (int i = 0; i < hands.Length; i++)
            {
                if (i < count)
                {
                    var arm = hands[i] ?? (hands[i] = CeremonialHand.Create(anchor, sleeve));
                    if (doomBlade && doomCrystal) arm.ShowWeapon(blade, doomBlade, doomCrystal);
                    arm.MatchCape(capeMaterial, capeProperties, capeSlotProperties);
                    arm.Apply(surface.Pose(i, torso));
                    if (!arm.Root.gameObject.activeSelf) arm.Root.gameObject.SetActive(true);
                }
                else if (hands[i] != null && hands[i].Root.gameObject.activeSelf)
                    hands[i].Root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Builds the phoenix from spheres: body, head and beak, then five rows of wing feathers
        /// per side, each row reaching 0.18 further out and shorter, with alternating colours. Five
        /// tail feathers are spread at x = -0.16..0.16, the middle one 1.05 long and the outer ones
        /// 0.85.
        /// </summary>
        private Transform Bird()
        {
            var root = Node("Star Phoenix", anchor);
            Part(root, Vector3.zero, new Vector3(0.52f, 0.55f, 1.08f), dark);
            Part(root, new Vector3(0f, 0.27f, 0.48f), Vector3.one * 0.34f, violet);
            Part(root, new Vector3(0f, 0.25f, 0.68f), new Vector3(0.12f, 0.10f, 0.33f),
                new Color(0.93f, 0.70f, 0.96f));
            for (int feather = 0; feather < 5; feather++)
            {
                float reach = feather * 0.18f;
                foreach (int sign in new[] {-1, 1})
                    Part(root, new Vector3(sign * (0.38f + reach), 0.13f + reach * 0.35f, -reach * 0.55f),
                        new Vector3(0.38f, 0.10f, 1.05f - reach * 0.55f), feather % 2 == 0 ? dark : violet,
                        sign * 20f);
                Part(root, new Vector3((feather - 2) * 0.08f, 0f, -0.66f),
                    new Vector3(0.12f, 0.11f, 1.05f - Math.Abs(feather - 2) * 0.10f), violet);
            }
            return root;
        }

        private void Emit(Vector3 pos, Color color, float size, Vector3 velocity)
        {
            var emit = new ParticleSystem.EmitParams
            {
                position = pos,
                startColor = color,
                startSize = size,
                velocity = velocity,
                startLifetime = 0.55f
            };
            // The lifetime here equals main.startLifetime, so every mote fades after 0.55 s.
            particles.Emit(emit, 1);
        }

        /// <summary>
        /// The authority client decides from its own flight states. Other clients read two
        /// replicated buffs, which are the state SendFlightPose propagates.
        /// </summary>
        private void Update()
        {
            if (!body || !model || !body.healthComponent || !body.healthComponent.alive)
            {
                deployed = false;
                flightPose?.Reset();
                return;
            }
            bool authority = body.hasEffectiveAuthority;
            deployed = authority
                ? GartatiaGoldFlight.Eligible(body, flightStates)
                : body.HasBuff(GartatiaGear.WingsSpread) && body.HasBuff(GartatiaGear.Wings);
            deployed = deployed && !GartatiaGear.Transformed(body);
            // A failed Bind is retried at most every 0.5 s of unscaled time, not every frame.
            if (flightPose == null && deployed && Time.unscaledTime >= nextPoseBind)
            {
                flightPose = GartatiaFlightPose.Bind(model.transform);
                nextPoseBind = Time.unscaledTime + 0.5f;
            }
            if (flightPose == null) return;
            bool meleeActive = false;
            // Melee states are scanned only while the pose matters: when deployed, or while a
            // visual pose is still easing out.
            if (deployed || flightPose.HasVisualPose)
                foreach (var machine in flightStates)
                    if (machine && machine.state is TakaMeleeState) { meleeActive = true; break; }
            var motor = body.characterMotor;
            // BeforeAnimation runs here in Update and AfterAnimation in LateUpdate, bracketing the
            // animator pass; DefaultExecutionOrder puts both after lower-ordered scripts.
            flightPose.BeforeAnimation(deployed, meleeActive, authority, transform.position,
                motor ? motor.velocity : Vector3.zero, body.moveSpeed, Time.deltaTime);
        }

        private void LateUpdate()
        {
            if (!body || !model || !body.healthComponent)
            {
                flightPose?.Reset();
                return;
            }
            bool conceal = GartatiaGear.Transformed(body);
            // Changes the invisibility count only when the transformed state flips, keeping it
            // balanced with the decrement in OnDisable.
            if (conceal != concealed)
            {
                model.invisibilityCount += conceal ? 1 : -1;
                concealed = conceal;
            }
            // While transformed, the model counts as visible for effect purposes if our own
            // increment is the only one and no Cloak buff is present, so the bird still shows.
            bool visible = model.visibility == VisibilityLevel.Visible ||
                (conceal && model.invisibilityCount == 1 &&
                 !body.HasBuff(RoR2.RoR2Content.Buffs.Cloak));
            int handCount = body.GetBuffCount(GartatiaGear.Hands);
            if (conceal || !body.healthComponent.alive)
            {
                deployed = false;
                flightPose?.Reset();
            }
            else flightPose?.AfterAnimation();
            // sentSpread changes only after a successful send. A failed send is retried 0.25 s
            // later, while a successful one leaves the next change free to send at once.
            if (body.hasEffectiveAuthority && deployed != sentSpread &&
                Time.unscaledTime >= nextFlightSync)
            {
                var runtime = GartatiaProgressionRuntime.Instance;
                if (identity && runtime && runtime.SendFlightPose(
                    body.master, identity.netId.Value, deployed)) sentSpread = deployed;
                else nextFlightSync = Time.unscaledTime + 0.25f;
            }
            bool target = visible && !conceal && deployed;
            float previous = wingOpenness;
            // Forced to 0 when hidden, transformed or dead. Otherwise it moves at 1/0.36 per
            // second while opening and 1/0.26 while closing; at 60 fps an opening step is about
            // 0.046.
            wingOpenness = !visible || conceal || !body.healthComponent.alive
                ? 0f
                : Mathf.MoveTowards(wingOpenness, target ? 1f : 0f,
                    Time.deltaTime / (target ? 0.36f : 0.26f));
            if (cloth && wingOpenness != previous) ShadowWingFold.Present(cloth, wingOpenness);
            // Each Blessing stack counts as 1% of full combined health; 3 stacks at 1000 health
            // add 30.
            float shield = body.healthComponent.shield + body.healthComponent.barrier +
                body.GetBuffCount(GartatiaGear.Blessing) * 0.01f * body.healthComponent.fullCombinedHealth;
            // Returns before Prepare, so no effect objects are built until hands, wings, shield or
            // transformation need showing.
            if (!visible || (!conceal && handCount == 0 && wingOpenness <= 0f && shield <= 0f))
            {
                if (anchor)
                    anchor.gameObject.SetActive(false);
                return;
            }
            bool fresh = !anchor;
            Prepare();
            // The cloak is found only inside Prepare, so earlier Present calls had no cloak, and
            // the fold is applied once here.
            if (fresh && cloth && wingOpenness > 0f) ShadowWingFold.Present(cloth, wingOpenness);
            anchor.gameObject.SetActive(true);
            anchor.position = body.corePosition;
            if (body.characterDirection)
                anchor.rotation = Quaternion.Euler(0f, body.characterDirection.yaw, 0f);
            if (conceal && !bird) bird = Bird();
            if (bird)
            {
                bird.gameObject.SetActive(conceal);
                bird.localPosition = Vector3.up * (0.55f +
                    0.12f * Mathf.Sin(Time.time * 5f));
            }
            // Passing 0 while transformed hides every arm without destroying it.
            ShowHands(conceal ? 0 : handCount);
            if (shield > 0f && Time.time >= nextMote)
            {
                // The interval shrinks from 0.27 s to 0.06 s as shield approaches full combined
                // health; at half, it is 0.165 s. Max(1, ...) keeps the divisor nonzero.
                nextMote = Time.time + Mathf.Lerp(0.27f, 0.06f,
                    Mathf.Clamp01(shield / Math.Max(1f, body.healthComponent.fullCombinedHealth)));
                // Each mote steps 2.4 rad further around a 0.46-radius ring below the core, so
                // consecutive motes spawn at spread-out angles.
                phase += 2.4f;
                Emit(anchor.TransformPoint(new Vector3(0.46f * Mathf.Cos(phase), -0.55f,
                    0.46f * Mathf.Sin(phase))), dark, 0.075f, Vector3.up * 1.1f);
            }
        }

        /// <summary>
        /// Undoes the visible side effects: closes the wings for other clients if open was last
        /// sent, unfolds the cloak, and gives back the invisibility increment. The arms and the
        /// bird are only hidden along with the anchor.
        /// </summary>
        private void OnDisable()
        {
            flightPose?.Reset();
            deployed = false;
            var runtime = GartatiaProgressionRuntime.Instance;
            if (sentSpread && body && body.hasEffectiveAuthority && identity && runtime)
                runtime.SendFlightPose(body.master, identity.netId.Value, false);
            sentSpread = false; wingOpenness = 0f;
            if (cloth) ShadowWingFold.Present(cloth, 0f);
            if (concealed && model) model.invisibilityCount--;
            concealed = false;
            if (anchor)
                anchor.gameObject.SetActive(false);
        }

        /// <summary>
        /// The materials and texture were created at runtime, so they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (ink) UnityEngine.Object.Destroy(ink);
            if (stars) UnityEngine.Object.Destroy(stars);
            if (glow) UnityEngine.Object.Destroy(glow);
        }
    }
}

// P22: the appearance and visual components, from the body's own start and the local HUD, on the placeholder art.
using System;
using System.Linq;
using RoR2;
using RoR2.UI;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Sysavan.Gartatia.Tests;

file static class Looks
{
    static int mark;

    /// <summary>A run with the local HUD and its camera; with a rank, every power at that rank by the plug-in's preview command.</summary>
    internal static void Run(string rank, Action<CharacterBody, Transform> test)
    {
        HUD hud = null;
        try
        {
            var body = GartatiaHost.StartRun();
            // Only this HUD: one left by an earlier test would draw its own views of the same body.
            foreach (var other in HUD.readOnlyInstanceList.ToArray()) UnityEngine.Object.DestroyImmediate(other.gameObject);
            hud = HUD.StandInCreate(LocalUserManager.GetFirstLocalUser());
            hud.cameraRigController.sceneCam.transform.position = new Vector3(0, 2, -6);
            lock (GartatiaHost.Log) mark = GartatiaHost.Log.Count;
            int faults = StandInHost.Exceptions.Count;
            if (rank != null) RoR2.Console.instance.SubmitCmd((NetworkUser)null, "gartatia_test_rank " + rank);
            GartatiaHost.Frames(20);
            test(body, body.modelLocator.modelTransform);
            Assert.Empty(StandInHost.Exceptions.Skip(faults));
        }
        finally
        {
            if (hud) { UnityEngine.Object.DestroyImmediate(hud.cameraRigController.gameObject); UnityEngine.Object.DestroyImmediate(hud.localUserViewer.eventSystem.gameObject); UnityEngine.Object.DestroyImmediate(hud.gameObject); }
        }
    }

    internal static string[] Log { get { lock (GartatiaHost.Log) return GartatiaHost.Log.Skip(mark).ToArray(); } }
    internal static SkinnedMeshRenderer Part(Transform model, string name) => model.Find(name).GetComponent<SkinnedMeshRenderer>();
    internal static GameObject Shown(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name && g.activeInHierarchy);
}

public class AppearanceTests
{
    [Fact]
    public void Job_P22_GoldGartatiaWearsTheCloakWithShadowEffectsCutsWingsAndShadowOverlays()
    {
        Looks.Run("Gold", (body, model) =>
        {
            var character = model.GetComponent<CharacterModel>();
            Assert.Equal(0, model.GetComponent<ModelSkinController>().currentSkinIndex);
            // Cloak of Night gives the cloak-form buff: the cloaked look replaces the starter outfit.
            Assert.Equal(1, body.GetBuffCount(GartatiaGear.CloakForm));
            Assert.False(Looks.Part(model, "SasukeCloak").forceRenderingOff);
            Assert.True(Looks.Part(model, "StarterShirt").forceRenderingOff);
            Assert.Same(Looks.Part(model, "SasukeBody"), character.mainSkinnedMeshRendererView);
            // The capes sway on six bones that collide with the legs' six capsules.
            Assert.All(model.GetComponentsInChildren<DynamicBone>(), b => Assert.Equal(6, b.m_Colliders.Count));
            Assert.Equal(6, model.GetComponentsInChildren<DynamicBone>().Length);
            // Four hands: the shadow effects and motes come up; the cloak arms stop at the blank cloak as the view handles it.
            Assert.Equal(4, body.GetBuffCount(GartatiaGear.Hands));
            Assert.True(body.transform.Find("Gartatia shadow effects/Shadow motes").gameObject.activeInHierarchy);
            Assert.Single(Looks.Log, l => l == "Warning: Gartatia cloak has no eligible back faces.");
            // Holding jump in the air spreads the shadow wings: the buff is sent, the cloak unfurls and the hips lean into the flight.
            var cloak = Looks.Part(model, "SasukeCloak");
            body.inputBank.moveVector = Vector3.forward;
            body.inputBank.jump.PushState(true); GartatiaHost.Frames(40);
            Assert.Equal(1, body.GetBuffCount(GartatiaGear.WingsSpread));
            Assert.Same(ShadowWingFold.Spread, cloak.sharedMesh);
            Assert.True(cloak.GetBlendShapeWeight(0) > 0f);
            Assert.Equal(GartatiaFlightPose.MaxLean, model.Find("2ssybod1/2ssy00t0 trall/2ssy00t0").localEulerAngles.x, 2);
            body.inputBank.moveVector = Vector3.zero;
            body.inputBank.jump.PushState(false); GartatiaHost.Seconds(2);
            Assert.Equal(0, body.GetBuffCount(GartatiaGear.WingsSpread));
            Assert.Same(ShadowWingFold.Rest, cloak.sharedMesh);
            // A swing draws the purple cuts in front, then hides them.
            body.inputBank.skill1.PushState(true); GartatiaHost.Frames(1); body.inputBank.skill1.PushState(false);
            LineRenderer[] Cuts() => body.GetComponentsInChildren<LineRenderer>().Where(l => l.name is "Purple cut" or "Cut highlight").ToArray();
            int drawn = 0;
            for (int i = 0; i < 50; i++) { GartatiaHost.Frames(1); if (Cuts().Length == 2 && Cuts().All(l => l.enabled)) drawn++; }
            Assert.InRange(drawn, 8, 40);
            Assert.All(Cuts(), l => Assert.False(l.enabled));
            // The game's cloaked overlay is drawn in Gartatia's shadow copy.
            body.AddTimedBuff(RoR2Content.Buffs.Cloak, 5f); GartatiaHost.Frames(2);
            Assert.Equal(new[] { "GartatiaTakaBody", "GartatiaShadow_matCloaked" }, Looks.Part(model, "SasukeBody").sharedMaterials.Select(m => m.name));
        });
    }

    [Fact]
    public void StarterOutfitShowsUntilCloakOfNightIsAwakened()
    {
        Looks.Run(null, (body, model) =>
        {
            Assert.False(Looks.Part(model, "StarterShirt").forceRenderingOff);
            Assert.True(Looks.Part(model, "SasukeCloak").forceRenderingOff);
            Assert.Same(Looks.Part(model, "StarterShirt"), model.GetComponent<CharacterModel>().mainSkinnedMeshRendererView);
            GartatiaHost.Player(body).Progress.Awaken(AbilityId.CloakOfNight);
            GartatiaHost.Frames(3);
            Assert.True(Looks.Part(model, "StarterShirt").forceRenderingOff);
            Assert.Same(Looks.Part(model, "SasukeBody"), model.GetComponent<CharacterModel>().mainSkinnedMeshRendererView);
        });
    }

    /// <summary>A jump stance built from one sample keeps blending toward that sample's poses after another sample loads.</summary>
    [Fact]
    public void JumpStanceKeepsTheSampleItWasBuiltFrom()
    {
        GartatiaHost.Load();
        string Sample(params string[] joints)
        {
            var file = System.IO.Path.GetTempFileName();
            using var writer = new System.IO.BinaryWriter(System.IO.File.Create(file));
            writer.Write("JJP1"u8.ToArray()); writer.Write(joints.Length);
            foreach (var joint in joints)
            {
                writer.Write((ushort)joint.Length); writer.Write(System.Text.Encoding.UTF8.GetBytes(joint));
                foreach (var value in new[] { 0f, 2f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f }) writer.Write(value);
            }
            return file;
        }
        var model = new GameObject("Model").transform;
        var hips = new GameObject("Hips").transform; hips.SetParent(model, false);
        var chest = new GameObject("Chest").transform; chest.SetParent(model, false);
        try
        {
            GartatiaJumpSample.Load(Sample("Hips", "Chest"));
            var stance = new GartatiaJumpSample(model);
            GartatiaJumpSample.Load(Sample("Hips"));
            stance.Apply(1f);
            Assert.Equal(new Vector3(0f, 2f, 0f), chest.localPosition);
        }
        finally
        {
            GartatiaJumpSample.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "TakaHiro", "FlightJump.pose"));
            UnityEngine.Object.DestroyImmediate(model.gameObject);
        }
    }

    /// <summary>The transpiled heal flash: a heal flashes green, except on a Gartatia behind a barrier.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HealFlashIsHiddenOnlyWhileShielded(bool barrier)
    {
        Assert.Contains("Info: Gartatia shield heal flash filter active on UpdateMaterials.", GartatiaHost.StartLog);
        Looks.Run(null, (body, model) =>
        {
            var health = body.healthComponent;
            health.TakeDamage(new DamageInfo { damage = 50f, position = body.corePosition });
            GartatiaHost.Seconds(1);
            if (barrier) health.AddBarrier(40f);
            health.Heal(30f, default);
            GartatiaHost.Frames(1);
            Assert.Equal(barrier, model.GetComponent<CharacterModel>().currentHealFlashColor.a == 0f);
        });
    }

    [Fact]
    public void HudViewsDrawRitualSigilsAndOutlineCastigatedEnemiesOnlyWhileTheCameraCulls()
    {
        Looks.Run("Gold", (body, model) =>
        {
            // One ritual at a time: each draws its circle while it lasts.
            body.master.money = 20000;
            foreach (var (kind, view, lines) in new[] { (FamiliarKind.Shade, "GartatiaShadeRitualAndTarget", 4), (FamiliarKind.Colin, "Colin blood ritual", 3), (FamiliarKind.Gordon, "GordonSummoningPortal", 0) })
            {
                GartatiaHost.Runtime.RequestFamiliar(body.master, kind, FamiliarCommand.Summon);
                GartatiaHost.Frames(10);
                Assert.Equal(lines, Looks.Shown(view).GetComponentsInChildren<LineRenderer>().Count(l => l.enabled));
                GartatiaHost.Seconds(21);
                Assert.Null(Looks.Shown(view));
            }
            var enemy = GartatiaHost.SpawnEnemy("GolemMaster", new Vector3(10, 0, 0));
            body.inputBank.aimDirection = enemy.corePosition - body.inputBank.aimOrigin;
            GartatiaHost.Frames(12);
            GartatiaHost.Runtime.Request(body.master, AbilityId.Castigate);
            GartatiaHost.Seconds(.5f);
            var outline = Assert.Single(enemy.modelLocator.modelTransform.GetComponentsInChildren<Highlight>());
            Assert.False(outline.isOn);
            StandInGraphics.Render();
            Assert.True(outline.isOn);
            // Verdict's cast visual: seven beams and two rings.
            GartatiaHost.Runtime.Request(body.master, AbilityId.Verdict);
            GartatiaHost.Frames(2);
            Assert.Equal(9, Looks.Shown("SysavanGartatiaVerdict(Clone)").GetComponentsInChildren<LineRenderer>(true).Length);
        });
    }
}

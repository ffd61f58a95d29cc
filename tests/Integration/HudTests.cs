/*
 * Tests drive the ability selector HUD with keys. A held slot key with a bracket or the wheel
 * changes that slot's ability, a tap casts it, and a summon ritual shows its chant lines in order.
 * HudView.Run turns on test powers, starts a run, builds the local HUD with a camera, and runs
 * frames so the HUD exists before the test. It always destroys the HUD, the camera rig and the
 * event system, and turns test powers back off. Hold presses, waits and releases a key together
 * with both brackets. Box reads the texts of one selector slot, and Shown reads every text on the
 * HUD.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.UI;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using TMPro;
using UnityEngine;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class HudTests
{
    [Fact]
    public void Job_P7_SelectorKeysScrollChooseAndTapToCast()
    {
        HudView.Run((body, hud) =>
        {
            var player = GartatiaHost.Player(body);
            // Killing a Beetle leaves one corpse, which the later Blood Harvest notice counts.
            GartatiaHost.SpawnEnemy("BeetleMaster", new Vector3(0, 0, 3)).healthComponent.Suicide(body.gameObject);
            // Slot 0 lists its key, ability and rank; slot 3 lists the Shade summon and its state.
            Assert.Equal(new[] { "Z", "Blood Harvest", "Unranked" }, HudView.Box(hud, 0));
            Assert.Equal(new[] { "1 Shade", "Summon", "Unsummoned · 0" }, HudView.Box(hud, 3));
            // Pressing ] while Z is held changes slot 0 to Haemorrhage. Its ReadyAt stays 0, so
            // choosing an ability starts no cooldown.
            HudView.Hold(KeyCode.Z, 20, () => StandInHost.PressKey(KeyCode.RightBracket));
            Assert.Equal("Haemorrhage", HudView.Box(hud, 0)[1]);
            Assert.Equal(0f, player.ReadyAt[(int)AbilityId.Haemorrhage]);
            // After the scroll, a second one-frame tap of Z casts Blood Harvest, which shows a 12
            // s cooldown and a corpse-count notice.
            HudView.Hold(KeyCode.Z, 1, () => StandInHost.ScrollWheel(1f));
            HudView.Hold(KeyCode.Z, 1);
            GartatiaHost.Seconds(.5f); // off the 12 s boundary, where a float sum at a late clock can round up
            Assert.Equal("12s", HudView.Box(hud, 0)[2]);
            Assert.Contains(HudView.Shown(hud), t => t.StartsWith("Blood Harvest: 1 corpses"));
            // Five seconds after the cast, the Blood Harvest notice must be gone.
            GartatiaHost.Seconds(4.5f);
            Assert.DoesNotContain(HudView.Shown(hud), t => t.StartsWith("Blood Harvest:"));
            // A tap of 1 on the Shade slot must put the bond into Ritual mode.
            HudView.Hold(KeyCode.Alpha1, 1);
            Assert.Equal(FamiliarMode.Ritual, player.Shade.Bond.Mode);
        });
    }

    [Fact]
    public void Chant_RitualShowsItsLinesInOrderThenItsClosingLine()
    {
        HudView.Run((body, hud) =>
        {
            HudView.Hold(KeyCode.Alpha1, 1);
            var seen = new System.Collections.Generic.List<string>();
            // The HUD is sampled once a second for 25 s, and a line is added only when it differs
            // from the last one kept. This collects the second line of both the in-progress and
            // the finished notices as one sequence.
            for (int i = 0; i < 25; i++)
            {
                foreach (var line in HudView.Shown(hud).Where(t => t.StartsWith("Summoning Shade ·") || t.StartsWith("Shade summoned\n")).Select(t => t.Split('\n')[1]))
                    if (seen.LastOrDefault() != line) seen.Add(line);
                GartatiaHost.Seconds(1);
            }
            // The lines seen must equal the localized chant split on newlines, in order, and the
            // finished notice must have cleared by the end.
            Assert.Equal(Language.GetString("SYSAVAN_GARTATIA_CHANT_SHADE").Split('\n'), seen);
            Assert.DoesNotContain(HudView.Shown(hud), t => t.StartsWith("Shade summoned\n"));
        });
    }

    [Theory]
    [InlineData("paused")]
    [InlineData("typing")]
    [InlineData("cursor")]
    public void SelectorInput_IsBlockedWhilePausedOrTyping(string focus)
    {
        // Each case blocks input in its own way: time scale 0, a selected text input, or an opened
        // cursor. A Z tap must then not cast Blood Harvest.
        HudView.Run((body, hud) =>
        {
            var events = hud.localUserViewer.eventSystem;
            var input = new GameObject("Chat input", typeof(TMP_InputField));
            if (focus == "paused") Time.timeScale = 0;
            if (focus == "typing") events.SetSelectedGameObject(input);
            if (focus == "cursor") events.cursorOpenerCount++;
            try { HudView.Hold(KeyCode.Z, 1); }
            finally { Time.timeScale = 1; events.SetSelectedGameObject(null); events.cursorOpenerCount = 0; UnityEngine.Object.DestroyImmediate(input); }
            GartatiaHost.Frames(5);
            Assert.DoesNotContain("Blood Harvest", GartatiaHost.Player(body).Notice);
        });
    }
}

file static class HudView
{
    /// <summary>A run with the test powers, the local player's HUD and a camera behind the character.</summary>
    internal static void Run(Action<CharacterBody, HUD> test)
    {
        GartatiaHost.Load();
        // The flag must be set before StartRun so the run begins with the powers. The finally
        // clears it.
        GartatiaPlugin.Instance.TestPowersAtRunStart = true;
        HUD hud = null;
        try
        {
            var body = GartatiaHost.StartRun();
            hud = HUD.StandInCreate(LocalUserManager.GetFirstLocalUser());
            // The camera sits 6 m behind and 2 m above the origin so the HUD has a view to draw
            // against.
            hud.cameraRigController.sceneCam.transform.position = new Vector3(0, 2, -6);
            GartatiaHost.Frames(20);
            test(body, hud);
        }
        finally
        {
            GartatiaPlugin.Instance.TestPowersAtRunStart = false;
            // The camera rig and the event system are each destroyed directly, before the HUD.
            if (hud) { UnityEngine.Object.DestroyImmediate(hud.cameraRigController.gameObject); UnityEngine.Object.DestroyImmediate(hud.localUserViewer.eventSystem.gameObject); UnityEngine.Object.DestroyImmediate(hud.gameObject); }
        }
    }

    /// <summary>Presses a key, holds it for some frames (running an action on the first), releases it.</summary>
    internal static void Hold(KeyCode key, int frames, Action during = null)
    {
        StandInHost.PressKey(key); GartatiaHost.Frames(1);
        during?.Invoke(); GartatiaHost.Frames(frames);
        // Both bracket keys are released as well because a during action may have pressed them.
        // The last two frames let the release register.
        StandInHost.ReleaseKey(key); StandInHost.ReleaseKey(KeyCode.RightBracket); StandInHost.ReleaseKey(KeyCode.LeftBracket);
        GartatiaHost.Frames(2);
    }

    /// <summary>
    /// Texts are picked by their parent's name, "GartatiaSelector" followed by the slot number, in
    /// child order.
    /// </summary>
    internal static string[] Box(HUD hud, int slot) =>
        hud.GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.transform.parent.name == "GartatiaSelector" + slot).Select(t => t.text).ToArray();

    internal static string[] Shown(HUD hud) => hud.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
}

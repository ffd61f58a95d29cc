/*
 * Loads the plugin into the host and checks that its survivor, body, primary and secondary skills,
 * unlockable and runtime services are all registered.
 */
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Integration;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class StartTests
{
    [Fact]
    public void Job_P1_PluginStartsAndRegistersTheSurvivor()
    {
        var plugin = GartatiaHost.Load();
        var survivor = SurvivorCatalog.FindSurvivorDef("SysavanGartatia");
        Assert.NotNull(survivor);
        Assert.Same(survivor, GartatiaPlugin.RegisteredSurvivor);
        Assert.Equal(BodyCatalog.FindBodyIndex(survivor.bodyPrefab), GartatiaPlugin.RegisteredBody);
        var skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
        Assert.Equal("SysavanGartatiaMELEE", skills.primary.skillFamily.variants[0].skillDef.skillName);
        Assert.Equal("SysavanGartatiaHAND_OF_REAPER", skills.secondary.skillFamily.variants[0].skillDef.skillName);
        Assert.NotNull(UnlockableCatalog.GetUnlockableDef("Sysavan.Gartatia.Otherworlder"));
        Assert.NotNull(plugin.GetComponent<GartatiaProgressionRuntime>());
        Assert.NotNull(plugin.GetComponent<GartatiaArrivalService>());
        // The start log must report the roster check passing, and no line may begin with Error or
        // Warning.
        Assert.Contains(GartatiaHost.StartLog, l => l.Contains("roster check PASS"));
        Assert.DoesNotContain(GartatiaHost.StartLog, l => l.StartsWith("Error") || l.StartsWith("Warning"));
    }
}

using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LocalSuteraSwap.Tests;

/// <summary>Each job of the plug-in, run through the example host as a user runs it.</summary>
public class JobTests
{
    [Fact]
    public void LoadWritesEveryEntryAndStartsTheDriver()
    {
        using var session = new Session();
        session.Run("frames 1");
        var config = File.ReadAllText(session.ConfigPath).Replace("\r", "");
        foreach (var entry in new[] { "Enabled", "ReplaceAllPlayers", "ReplaceFirstPersonArms", "BodyScaleMultiplier", "ModelBackwardOffset",
                     "SelectedOutfit", "FirstPersonUseLilToon", "UseGameCharacterShader", "EnhancedStockingsAndCrystals", "StockingFabricSheen",
                     "UseLilToon", "LilToonBrightness", "LilToonEmissionRatio", "LobbyBrightness", "LobbyArmClearanceDegrees",
                     "WideModelArmLateralOffsetMeters", "SecondaryMotion", "SecondaryMotionStrength" })
            Assert.Contains("\n" + entry + " = ", config);
        foreach (var (label, scale) in new[] { ("NAILONG", "1"), ("NAIDAN", "0.7"), ("NAIWA", "1"), ("nai", "0.4") })
            Assert.Matches($@"\[Outfit\.{label}\]\n(\n|##.*\n)*ScaleMultiplier = {scale}\n(\n|##.*\n)*ReplaceFirstPerson = True\n(\n|##.*\n)*VerticalOffset = 0\n", config);
        Assert.Contains("Avatar replacement installed", session.Log);
        Assert.Single(Object.FindObjectsOfType<Driver>());
        Assert.True(Driver.Instance);
    }

    [Fact]
    public void ThirdPersonBodyReplacesTheNativeModelUntilF7()
    {
        using var session = new Session();
        session.Run("level", "frames 120");
        Assert.Equal("Body_Body(Clone)", Session.MeshOf(session.Native("PlayerAgent_1/PlayerCharacter/Torso")).name);
        Assert.Equal("SUTERA_EmptyOriginal", Session.MeshOf(session.Native("PlayerAgent_1/PlayerCharacter/Legs")).name);
        Assert.True(session.Native("PlayerAgent_1/PlayerCharacter/PlayerCharacter_rig/Hips/Spine/Chest/Neck/Head/Eyes").forceRenderingOff);
        var nativeHips = Object.FindObjectsOfType<Transform>().Single(t => Session.PathOf(t) == "PlayerAgent_1/PlayerCharacter/PlayerCharacter_rig/Hips");
        var avatarHips = Session.Roots("SUTERA_ThirdPerson").Select(r => r.Find("Hips")).ToArray();
        Assert.Contains(avatarHips, h => Vector3.Distance(h.position, nativeHips.position) < 1e-4f);

        session.Run("key F7", "frames 2");
        Assert.Empty(Session.Roots("SUTERA_ThirdPerson"));
        Assert.All(session.Host.NativeRenderers, r =>
        {
            Assert.EndsWith(r.name + "_Mesh", Session.MeshOf(r).name);
            Assert.False(r.forceRenderingOff);
        });
    }
}

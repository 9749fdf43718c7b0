// The plug-in's jobs, loaded once as the loader does; each test starts from the cfg loading wrote.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using PassiveTree;
using PoVHuginSight;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public sealed class Loaded
{
    public readonly Plugin Plugin;
    public readonly string Written;

    public Loaded()
    {
        // A new temporary folder as the game root gives each run a fresh cfg, so Written holds the
        // defaults.
        Paths.GameRootPath = Directory.CreateTempSubdirectory().FullName;
        _ = typeof(HuginFlight).Assembly; // the hard dependency first
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // Edit matches lines on the text before '=' as it stands, so 'Intensity = 1.5' replaces
        // 'Intensity = 1' because both start with 'Intensity '; keys left out go back to what
        // loading wrote, and a key absent from the file is not added.
        Written = File.ReadAllText(Plugin.Config.ConfigFilePath);
    }

    // Writes the cfg as loading wrote it, but for the given `Key = value` lines.
    public void Edit(params string[] lines) => File.WriteAllLines(Plugin.Config.ConfigFilePath, Written.Split('\n')
        .Select(old => lines.FirstOrDefault(line => line.Split('=')[0] == old.Split('=')[0]) ?? old));
}

public sealed class PluginTests(Loaded game) : IClassFixture<Loaded>
{
    private static RawImage Vignette => HuginFlight.overlay.transform.Find("Vignette").GetComponent<RawImage>();

    /// <summary>
    /// Reload comes before the repaint so that UpdateOverlay shows the edited values without
    /// waiting for a frame.
    /// </summary>
    private void Apply(params string[] lines)
    {
        game.Edit(lines);
        game.Plugin.Config.Reload();
        HuginFlight.UpdateOverlay();
    }

    /// <summary>
    /// Zip stops at the shorter list, so fewer than four values check only the leading channels,
    /// each within 0.001.
    /// </summary>
    private static void AssertColour(Graphic g, params float[] rgba)
        => Assert.All(rgba.Zip(new[] { g.color.r, g.color.g, g.color.b, g.color.a }), p => Assert.Equal(p.First, p.Second, 0.001f));

    [Fact]
    public void LoadingWritesTheDefaultsAndTheNextUpdateRebuildsTheTextures()
    {
        Assert.All(new[] { "## Colour of the darkening towards the screen edges, RRGGBBAA.", "Enabled = true", "Intensity = 1",
            "Tint colour = 596BF212", "Vignette colour = 080514EB", "Feathers colour = 4C428C8C" }, l => Assert.Contains(l, game.Written));
        HuginFlight.UpdateOverlay();
        Texture vignette = Vignette.texture, feathers = HuginFlight.feathers.texture;
        // Textures of 256x256 rather than the 64x64 that Build makes show that the update replaced
        // them; the vignette clamps while the feathers repeat.
        Assert.Equal((256, 256, TextureWrapMode.Clamp), (vignette.width, vignette.height, vignette.wrapMode));
        Assert.Equal((256, 256, TextureWrapMode.Repeat), (feathers.width, feathers.height, feathers.wrapMode));
    }

    [Fact]
    public void RestylePaintsTheColoursWithAlphaScaledByIntensity()
    {
        Apply("Intensity = 1.5", "Tint colour = FF000040", "Vignette colour = 00FF00CC", "Feathers colour = 0000FF33");
        AssertColour(Vignette, 0f, 1f, 0f, 1f); // 0.8 x 1.5, clamped
        // 0x33 = 51/255 = 0.2, and times 1.5 that gives 0.3.
        AssertColour(HuginFlight.feathers, 0f, 0f, 1f, 0.3f);
        AssertColour(HuginFlight.tint, 1f, 0f, 0f, 64 / 255f * (0.06f + 0.02f * Mathf.Sin(Time.time * 1.3f)) / 0.07f * 1.5f);
        // The rings are clear at the centre and painted at the corner.
        Color32[] vignette = ((Texture2D)Vignette.texture).GetPixels32(), feathers = ((Texture2D)HuginFlight.feathers.texture).GetPixels32();
        Assert.Equal((0, 0, 255), (vignette[128 * 256 + 128].a, feathers[128 * 256 + 128].a, vignette[0].a));
        Assert.InRange(feathers[0].a, 140, 255);
    }

    [Fact]
    public void DisabledTurnsTheCanvasOffAndLeavesPoVsColoursUntilEnabledAgain()
    {
        Apply("Enabled = false", "Vignette colour = FF0000FF");
        Assert.False(HuginFlight.overlay.GetComponent<Canvas>().enabled);
        AssertColour(Vignette, 0.03f, 0.02f, 0.08f, 0.92f);
        // Enabled is left out here, so Edit restores 'Enabled = true' from the defaults and the
        // canvas comes back.
        Apply("Vignette colour = FF0000FF");
        Assert.True(HuginFlight.overlay.GetComponent<Canvas>().enabled);
        AssertColour(Vignette, 1f, 0f, 0f, 1f);
    }

    [Fact]
    public void AnEditOnDiskShowsAfterTheNextFramesWithIntensityClamped()
    {
        // Only the file changes, with no Reload call, so the new values must come through the
        // frames alone.
        game.Edit("Intensity = 5", "Feathers colour = 0000FF33");
        var clock = Stopwatch.StartNew();
        // Each pass sleeps 10 ms in real time, for up to five seconds, until the feathers alpha
        // reaches 0.6.
        do
        {
            Thread.Sleep(10);
            MonoBehaviour.RunFrame(0.01f);
            HuginFlight.UpdateOverlay();
        }
        while (clock.ElapsedMilliseconds < 5000 && Math.Abs(HuginFlight.feathers.color.a - 0.6f) > 0.001f);
        AssertColour(HuginFlight.feathers, 0f, 0f, 1f, 0.6f); // 0.2 x 3, as 5 is out of range
    }

    [Fact]
    public void ANewOverlayGetsItsTexturesRebuiltAndTheReplacedOnesDestroyed()
    {
        // After this update the feathers texture is the plug-in's own, which is kept as before.
        HuginFlight.UpdateOverlay();
        Texture before = HuginFlight.feathers.texture;
        HuginFlight.Build(); // as after HuginFlight.overlay = null
        Texture vignette = Vignette.texture, feathers = HuginFlight.feathers.texture;
        HuginFlight.UpdateOverlay();
        // Comparing with null uses the == of UnityEngine.Object, which is true once an object is
        // destroyed, so the 64x64 textures from Build must be gone.
        Assert.True(vignette == null && feathers == null);
        // The rebuilt texture is a new one, not the earlier one handed back.
        Assert.NotSame(before, HuginFlight.feathers.texture);
        Assert.Equal(256, HuginFlight.feathers.texture.width);
    }
}

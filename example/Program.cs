// The start: plays the loader and the game, flying all along, until a line or the end of input.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using PassiveTree;
using PoVHuginSight;
using UnityEngine;
using UnityEngine.UI;

// Without an argument the game folder, and so the place of the cfg, is the current directory.
Paths.GameRootPath = args.Length > 0 ? args[0] : Environment.CurrentDirectory;
_ = typeof(HuginFlight).Assembly; // the hard dependency first
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
// A typed line or the end of input completes this task and ends the loop, while frames keep
// running meanwhile.
Task<string> stop = Task.Run(Console.ReadLine);
var clock = Stopwatch.StartNew();
// Starting printed at -1 makes the frame at t=0 print, and each pass sleeps 16 ms, about 60 frames
// a second.
for (int printed = -1; !stop.IsCompleted; Thread.Sleep(1000 / 60))
{
    HuginFlight.UpdateOverlay(); // as PoV does each frame while flying
    // Stepping by wall-clock time minus Time.time keeps Time.time on real seconds even after a
    // slow frame.
    MonoBehaviour.RunFrame((float)clock.Elapsed.TotalSeconds - Time.time);
    // Both t=1.02 and t=1.9 truncate to 1, so each whole second prints once.
    if ((int)Time.time == printed) { continue; }
    printed = (int)Time.time;
    RawImage vignette = HuginFlight.overlay.transform.Find("Vignette").GetComponent<RawImage>();
    Console.WriteLine($"t={printed}s canvas {(HuginFlight.overlay.GetComponent<Canvas>().enabled ? "enabled" : "disabled")}, RGBA tint "
        + $"{Rgba(HuginFlight.tint)}, vignette {Rgba(vignette)}, feathers {Rgba(HuginFlight.feathers)}\n"
        + $"  vignette texture {Texture(vignette)}, feathers texture {Texture(HuginFlight.feathers)}");
}
UnityEngine.Object.Destroy(plugin);

static string Rgba(Graphic g) => FormattableString.Invariant($"{g.color.r:0.000} {g.color.g:0.000} {g.color.b:0.000} {g.color.a:0.000}");

static string Texture(RawImage image)
{
    var texture = (Texture2D)image.texture;
    int w = texture.width, h = texture.height;
    Color32[] pixels = texture.GetPixels32();
    // The edge sample is the first pixel of the middle row, and on a 256x256 texture the centre is
    // index 128*256+128 = 32896.
    return $"{w}x{h} {texture.wrapMode}, alpha at centre {pixels[h / 2 * w + w / 2].a}, edge {pixels[h / 2 * w].a}, corner {pixels[0].a}";
}

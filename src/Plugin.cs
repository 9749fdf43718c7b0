/*
 * Restyles the HuginFlight screen overlay by adding a postfix to its UpdateOverlay method, which
 * it finds by reflection, and by reading the overlay object and its feather and tint images
 * through static field refs. On the first call for each overlay object it swaps the vignette and
 * feather textures for white procedural rings. Every call then switches the overlay canvas with
 * the Enabled setting and repaints the three layers from the colour settings, scaled by Intensity.
 * A file watcher flags config changes from its own thread, and Update reloads them on the main
 * thread. If the expected method or fields are missing, nothing is patched and no watcher starts.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PoVHuginSight
{
    // Path of Valheiman dresses the screen-edge effect of Hugin's Flight in a fixed violet:
    // a colour filter at a flat alpha of 0.07, a dark vignette and a violet feather ring. This
    // keeps the effect and replaces the paintable layers by its own values, so each of them
    // can be hidden or set freely - including back to PoV's look at an intensity of 1.
    // Needs PoV installed.
    [BepInPlugin(Guid, "PoVHuginSight", "1.0.0")]
    [BepInDependency(PovGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "calvetro.povhuginsight";
        private const string PovGuid = "prirazo.pathofvalheiman"; // PoV's BepInEx GUID
        /// <summary>
        /// Restyle divides the tint alpha by this value, so a tint alpha of 0.07 at intensity 1
        /// reproduces the base pulse exactly.
        /// </summary>
        private const float PovTintAlpha = 0.07f; // the alpha the colour filter rests at in PoV

        private static readonly Color PovTint = new Color(0.35f, 0.42f, 0.95f, PovTintAlpha);
        private static readonly Color PovVignette = new Color(0.03f, 0.02f, 0.08f, 0.92f);
        private static readonly Color PovFeathers = new Color(0.30f, 0.26f, 0.55f, 0.55f);

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _intensity;
        private static ConfigEntry<Color> _tint;
        private static ConfigEntry<Color> _vignette;
        private static ConfigEntry<Color> _feathers;
        /// <summary>
        /// These refs read the current value of HuginFlight's static fields on every call, so a
        /// replaced overlay or image is picked up.
        /// </summary>
        private static AccessTools.FieldRef<GameObject> _overlay;
        private static AccessTools.FieldRef<RawImage> _featherImage;
        private static AccessTools.FieldRef<Image> _tintImage;
        /// <summary>
        /// When the overlay object changes, Restyle rebuilds the textures and looks up the canvas
        /// and vignette again.
        /// </summary>
        private static GameObject _restyled; // the overlay object its sprites were rebuilt for
        private static Canvas _canvas;
        private static RawImage _vignetteImage;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Volatile because the watcher's Changed event can run off the main thread while Update
        /// reads the flag.
        /// </summary>
        private volatile bool _reload;

        private void Awake()
        {
            _enabled = Config.Bind("Hugin Flight", "Enabled", true,
                "Show the screen effect of Hugin's Flight at all. Off: the screen stays clear while flying.");
            _intensity = Config.Bind("Hugin Flight", "Intensity", 1f,
                new ConfigDescription("Multiplies the opacity of every layer: 1 is Path of Valheiman's look, "
                    + "0.5 half as strong, 0 invisible.",
                    new AcceptableValueRange<float>(0f, 3f)));
            _tint = Config.Bind("Hugin Flight", "Tint colour", PovTint,
                "Colour over the whole screen, RRGGBBAA. The alpha is its strength before Intensity; it pulses slightly around it.");
            _vignette = Config.Bind("Hugin Flight", "Vignette colour", PovVignette,
                "Colour of the darkening towards the screen edges, RRGGBBAA.");
            _feathers = Config.Bind("Hugin Flight", "Feathers colour", PovFeathers,
                "Colour of the ragged violet ring at the screen edges, RRGGBBAA.");

            // Every lookup is null-guarded, so a missing type leaves all four results null and the
            // check below rejects them.
            Type huginFlight = AccessTools.TypeByName("PassiveTree.HuginFlight");
            MethodInfo update = huginFlight != null ? AccessTools.Method(huginFlight, "UpdateOverlay") : null;
            FieldInfo overlayField = huginFlight != null ? AccessTools.Field(huginFlight, "overlay") : null;
            FieldInfo featherField = huginFlight != null ? AccessTools.Field(huginFlight, "feathers") : null;
            FieldInfo tintField = huginFlight != null ? AccessTools.Field(huginFlight, "tint") : null;
            // A null field makes its FieldType comparison true, so a missing field and a field of
            // the wrong type are both rejected.
            if (update == null || overlayField?.FieldType != typeof(GameObject)
                || featherField?.FieldType != typeof(RawImage) || tintField?.FieldType != typeof(Image))
            {
                Logger.LogError("Path of Valheiman's Hugin's Flight code has changed (HuginFlight.UpdateOverlay, "
                    + "overlay, feathers, tint); nothing is patched.");
                return;
            }
            _overlay = AccessTools.StaticFieldRefAccess<GameObject>(overlayField);
            _featherImage = AccessTools.StaticFieldRefAccess<RawImage>(featherField);
            _tintImage = AccessTools.StaticFieldRefAccess<Image>(tintField);
            // The patch goes in only after the three refs exist, because Restyle calls them
            // without null checks.
            new Harmony(Guid).Patch(update, postfix: new HarmonyMethod(typeof(Plugin), nameof(Restyle)));

            // The watcher only sets a flag, because Config.Reload is left to Update on the main
            // thread.
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath),
                Path.GetFileName(Config.ConfigFilePath))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                EnableRaisingEvents = true
            };
            _watcher.Changed += (_, __) => _reload = true;
            Logger.LogInfo("Hugin's Flight screen effect follows this mod's settings.");
        }

        private void Update()
        {
            // Several change events before the next frame collapse into a single reload.
            if (!_reload) { return; }
            _reload = false;
            // An IOException sets the flag again, so the reload is retried each frame until the
            // file can be read.
            try { Config.Reload(); }
            catch (IOException) { _reload = true; }
        }

        private void OnDestroy()
        {
            _watcher?.Dispose();
        }

        // Runs after PoV's UpdateOverlay, so it wins over the constants each time.
        private static void Restyle()
        {
            GameObject overlay = _overlay();
            if (overlay == null) { return; }

            // Once per overlay object, the vignette and feather textures are rebuilt white,
            // so their tone is left to the colour settings alone.
            if (_restyled != overlay)
            {
                _restyled = overlay;
                _canvas = overlay.GetComponent<Canvas>();
                Transform vignette = overlay.transform.Find("Vignette");
                _vignetteImage = vignette != null ? vignette.GetComponent<RawImage>() : null;
                // Whiten destroys each image's old texture, and doing it once per overlay keeps
                // later frames from rebuilding and replacing the textures.
                Whiten(_vignetteImage, 0.45f, false);
                Whiten(_featherImage(), 0.55f, true);
            }
            // The canvas is written only when it differs from the setting. Disabling it hides
            // every layer at once, which is why painting is skipped below.
            if (_canvas != null && _canvas.enabled != _enabled.Value) { _canvas.enabled = _enabled.Value; }
            if (!_enabled.Value) { return; }

            float k = _intensity.Value;
            Image tintImage = _tintImage();
            if (tintImage != null)
            {
                Color t = _tint.Value;
                // With the default alpha 0.07 and k = 1, this gives 0.07 × (0.04 to 0.08) / 0.07,
                // so the alpha swings between 0.04 and 0.08. At k = 3 it reaches 0.24. Clamp01
                // caps large products at 1.
                t.a = Mathf.Clamp01(t.a * (0.06f + 0.02f * Mathf.Sin(Time.time * 1.3f)) / PovTintAlpha * k);
                tintImage.color = t;
            }
            Paint(_vignetteImage, _vignette.Value, k);
            Paint(_featherImage(), _feathers.Value, k);
        }

        private static void Paint(Graphic g, Color c, float k)
        {
            if (g == null) { return; }
            // For example, vignette alpha 0.92 at k = 1.5 is clamped from 1.38 to 1.
            c.a = Mathf.Clamp01(c.a * k);
            g.color = c;
        }

        // Replaces an overlay image with a white, procedural screen-filling ring: clear to a
        // radius of `inner` (0..1 of the half-diagonal), fully painted at the corners. The
        // feathers add sine bands and Perlin noise so the edge is jagged rather than smooth.
        // White, so the coloured image colour decides the tone.
        private static void Whiten(RawImage image, float inner, bool noise)
        {
            if (image == null) { return; }
            const int size = 256;
            var old = image.texture;
            // Repeat wrapping applies only to the noisy feather texture. The vignette uses Clamp
            // so its edges are not sampled from the opposite side.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = noise ? TextureWrapMode.Repeat : TextureWrapMode.Clamp
            };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map to −1..1, so the grid is symmetric about the screen
                    // centre.
                    float nx = (x + 0.5f) / size * 2f - 1f;
                    float ny = (y + 0.5f) / size * 2f - 1f;
                    // Dividing by √2 puts the corners at r ≈ 1 and the edge midpoints at about
                    // 0.71.
                    float r = Mathf.Sqrt(nx * nx + ny * ny) / 1.4142f;
                    // For the vignette, inner = 0.45 leaves r ≤ 0.45 fully clear, and alpha rises
                    // smoothly to 1 at the corners.
                    float a = Mathf.SmoothStep(0f, 1f, (r - inner) / (1f - inner));
                    if (noise)
                    {
                        float angle = Mathf.Atan2(ny, nx);
                        // Perlin noise lies in 0..1 and the sine factor in 0.2..1, so the
                        // multiplier ranges from 0.55 to 1. The ring gets darker and lighter bands
                        // but never vanishes.
                        a *= 0.55f + 0.45f * Mathf.PerlinNoise(angle * 6f + 10f, r * 3f)
                            * (0.6f + 0.4f * Mathf.Sin(angle * 22f));
                    }
                    // Colour stays white, so the image colour set by Paint alone decides the tone.
                    // Alpha is clamped before it is scaled to a byte.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // The second argument marks the texture no longer readable and frees its CPU-side copy
            // once uploaded.
            texture.Apply(false, true);
            image.texture = texture;
            // The replaced texture is destroyed so that a rebuild for a new overlay releases the
            // previous one.
            if (old != null) { UnityEngine.Object.Destroy(old); }
        }
    }
}

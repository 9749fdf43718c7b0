/*
 * Stand-in for PoV's Hugin's Flight overlay (another mod, which can't be had here): it builds
 * the overlay when there is none and paints PoV's fixed look on every UpdateOverlay call.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static class HuginFlight
    {
        public static GameObject overlay;
        public static RawImage feathers;
        public static Image tint;

        [MethodImpl(MethodImplOptions.NoInlining)] // so that the postfix runs wherever it is called
        public static void UpdateOverlay()
        {
            if (overlay == null) { Build(); }
            tint.color = new Color(0.35f, 0.42f, 0.95f, 0.06f + 0.02f * Mathf.Sin(1.3f * Time.time));
            overlay.transform.Find("Vignette").GetComponent<RawImage>().color = new Color(0.03f, 0.02f, 0.08f, 0.92f);
            feathers.color = new Color(0.30f, 0.26f, 0.55f, 0.55f);
        }

        // Public, so that a test can hold the textures of a new overlay.
        public static void Build()
        {
            overlay = new GameObject("HuginFlightOverlay");
            overlay.AddComponent<Canvas>();
            Layer<RawImage>("Vignette").texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            feathers = Layer<RawImage>("Feathers");
            feathers.texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tint = Layer<Image>("Tint");
        }

        private static T Layer<T>(string name) where T : Component, new()
        {
            var layer = new GameObject(name);
            layer.transform.SetParent(overlay.transform);
            return layer.AddComponent<T>();
        }
    }
}

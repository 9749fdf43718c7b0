/*
 * Stand-in for the Unity engine, no renderer: the members that the plug-in, PoV's stand-in,
 * the example and the tests call. MonoBehaviour.RunFrame is its own call that plays a frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a._destroyed, bGone = b is null || b._destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = [];
        public readonly string name;
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            (component as MonoBehaviour)?.Attach();
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)_components.Find(c => c is T);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = [];
        public void SetParent(Transform parent) => parent._children.Add(this);
        public Transform Find(string name) => _children.Find(t => t.gameObject.name == name);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public sealed class Canvas : Behaviour { }

    // Awake, Update and OnDestroy are found by name, as the engine does.
    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> _live = [];

        internal void Attach()
        {
            _live.Add(this);
            Call("Awake");
        }

        internal override void OnDestroyed()
        {
            _live.Remove(this);
            Call("OnDestroy");
        }

        // Stand-in only: one frame advances Time.time and calls Update on the live behaviours.
        public static void RunFrame(float deltaTime)
        {
            Time.time += deltaTime;
            _live.FindAll(b => b.enabled).ForEach(b => b.Call("Update"));
        }

        private void Call(string name) => GetType()
            .GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
    }

    // Keeps the pixels it is given, readable or not, so that they can be checked.
    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { } // the upload is the renderer's
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int RoundToInt(float f) => (int)Math.Round(f);

        // Eases from `from` to `to` as t goes 0..1 (t clamped), by 3t² - 2t³.
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            return from + (to - from) * t * t * (3f - 2f * t);
        }

        // Gradient noise: a hashed unit gradient at each grid point, the dot products with the
        // offsets blended by the quintic fade. Its ±√½ range is mapped onto 0..1.
        public static float PerlinNoise(float x, float y)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0, u = Fade(fx);
            float bottom = Lerp(Dot(x0, y0, fx, fy), Dot(x0 + 1, y0, fx - 1f, fy), u);
            float top = Lerp(Dot(x0, y0 + 1, fx, fy - 1f), Dot(x0 + 1, y0 + 1, fx - 1f, fy - 1f), u);
            return Clamp01(0.5f + Lerp(bottom, top, Fade(fy)) * 0.7071f);
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Dot(int ix, int iy, float dx, float dy)
        {
            uint h = (uint)(ix * 374761393 + iy * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            double angle = (h ^ (h >> 16)) * (2.0 * Math.PI / 4294967296.0);
            return (float)(dx * Math.Cos(angle) + dy * Math.Sin(angle));
        }
    }
}

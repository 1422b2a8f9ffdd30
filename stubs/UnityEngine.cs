// A plain stand-in for the Unity engine: only the members that the plugin, example/ and the tests call. It
// renders nothing; each member computes its result from what a host gives it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity members the plugin, the example and the tests use: objects that read as
    /// null once destroyed, GameObjects with components and children, messages sent by reflection,
    /// colours, textures held as pixel arrays, shaders found by name, and particle, renderer and
    /// light components.
    /// </summary>
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        /// <summary>
        /// Destroy marks the object at once and detaches nothing; Unity destroys it at the end of
        /// the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is object) obj._destroyed = true;
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y) => ReferenceEquals(Alive(x), Alive(y));
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        private static Object Alive(Object obj) => obj is null || obj._destroyed ? null : obj;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>
        /// The child is only added to the parent's list and is not removed from an earlier parent,
        /// unlike Unity, which moves it.
        /// </summary>
        public void SetParent(Transform parent) => parent.Children.Add(this);
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            _components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, as no object here can be inactive.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _components.OfType<T>()
            .Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
            .ToArray();

        /// <summary>
        /// A component without the method is skipped silently; Unity's SendMessage by default logs
        /// an error when no component receives it.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in _components.ToArray()) Call(component, methodName);
        }

        private static void Call(Component component, string methodName) => component.GetType()
            .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
            ?.Invoke(component, null);
    }

    public static class Time
    {
        /// <summary>
        /// Settable here so a host can advance the clock; in Unity it is read-only.
        /// </summary>
        public static float time { get; set; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
        {
            float max = Math.Max(rgb.r, Math.Max(rgb.g, rgb.b));
            float delta = max - Math.Min(rgb.r, Math.Min(rgb.g, rgb.b));
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f) H = 0f;
            else if (max == rgb.r) H = ((rgb.g - rgb.b) / delta + 6f) % 6f / 6f;
            else if (max == rgb.g) H = ((rgb.b - rgb.r) / delta + 2f) / 6f;
            else H = ((rgb.r - rgb.g) / delta + 4f) / 6f;
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F2}, {1:F2}, {2:F2}, {3:F2})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public static implicit operator Color32(Color c) => new Color32
        {
            r = ToByte(c.r), g = ToByte(c.g), b = ToByte(c.b), a = ToByte(c.a)
        };

        private static byte ToByte(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
    }

    public static class Mathf
    {
        public static float Repeat(float t, float length) => Math.Clamp(t - Floor(t / length) * length, 0f, length);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Floor(float f) => MathF.Floor(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Linear }

    /// <summary>
    /// Holds its pixels row by row from the bottom left, as the engine addresses them.
    /// </summary>
    public class Texture : Object
    {
        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        internal Color[] Pixels { get; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        public void SetPixel(int x, int y, Color color) => Pixels[y * width + x] = color;

        public void Apply()
        {
        }

        public Color32[] GetPixels32() => Pixels.Select(c => (Color32)c).ToArray();

        /// <summary>
        /// Copies the rectangle of RenderTexture.active into this texture at (destX, destY).
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    SetPixel(destX + x, destY + y, from.Pixels[((int)source.y + y) * from.width + (int)source.x + x]);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ignores depth, format and colour space; Unity hands
        /// out pooled textures that ReleaseTemporary returns to the pool, where here it destroys
        /// them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// Resamples the source into dest, taking for each pixel of dest the nearest pixel of the source.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.Pixels[y * dest.width + x] =
                        source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
                }
            }
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Created = new Dictionary<string, Shader>();

        /// <summary>
        /// The host's part: the shader made last under a name is the one found by that name.
        /// </summary>
        public Shader(string name)
        {
            this.name = name;
            Created[name] = this;
        }

        public static Shader Find(string name) => Created.TryGetValue(name, out Shader shader) && shader != null ? shader : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        /// <summary>
        /// True only for properties already set here; in Unity the answer comes from the shader's
        /// properties.
        /// </summary>
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public Texture GetTexture(string name) => _properties.TryGetValue(name, out object value) ? value as Texture : null;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public Color GetColor(string name) => _properties.TryGetValue(name, out object value) ? (Color)value : default;
        public void SetColor(string name, Color value) => _properties[name] = value;
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class ParticleSystem : Component
    {
        private MinMaxGradient _startColor;
        private bool _colorOverLifetimeEnabled;
        private MinMaxGradient _colorOverLifetime;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        // The modules are views: what is set on them is written through to their system.
        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public MinMaxGradient startColor
            {
                get => _system._startColor;
                set => _system._startColor = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get => _system._colorOverLifetimeEnabled;
                set => _system._colorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => _system._colorOverLifetime;
                set => _system._colorOverLifetime = value;
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = default;
                this.gradient = gradient;
            }

            public Color color { get; }
            public Gradient gradient { get; }
        }
    }

    public class ParticleSystemRenderer : Component
    {
        /// <summary>
        /// Returns the very material set; in Unity this getter gives the renderer its own copy of a
        /// shared material.
        /// </summary>
        public Material material { get; set; }
    }

    public class Light : Component
    {
        public Color color { get; set; }
    }
}

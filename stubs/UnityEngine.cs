/*
 * Stand-in for the Unity engine: objects, components and transforms, textures that really encode
 * and decode (through StbImageWriteSharp and StbImageSharp), input, time and a file-only web
 * request. Engine.Frame is the engine's player loop: it calls Update, steps coroutines and calls
 * LateUpdate on every live MonoBehaviour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        public static void Destroy(Object o)
        {
            // Destroy acts at once here, while Unity waits until the end of the frame. Children
            // are only detached here, while Unity also destroys a GameObject's children.
            o.destroyed = true;
            if (o is not GameObject go) return;
            go.transform.parent = null;
            go.components.ForEach(c => c.destroyed = true);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour b) Engine.behaviours.Add(b);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine) => Engine.Resume(routine, this);
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new();
        Transform parentTransform;
        /// <summary>
        /// A plain world position. Moving or reparenting a parent does not move its children here,
        /// unlike Unity.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 localScale = new(1, 1, 1);

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        /// <summary>
        /// Only direct children are matched, by exact name. Unity's Find also takes a path with
        /// '/', which matches nothing here.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }
    }

    public record struct Vector3(float x, float y, float z);
    public record struct Quaternion(float x, float y, float z, float w);
    public record struct Color(float r, float g, float b, float a);
    public enum TextureFormat { RGBA32 }
    public enum KeyCode { Backspace }
    public class Collider : Component { }
    public class Shader : Object { }

    public class Renderer : Component
    {
        /// <summary>
        /// The array itself is returned, so writing an element sticks. Unity's materials getter
        /// returns a copy.
        /// </summary>
        public Material[] materials = { new(null) };
        public Material material { get => materials[0]; set => materials[0] = value; }
    }

    public class MeshRenderer : Renderer { }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new();
        public Shader shader;
        public Material(Shader shader) => this.shader = shader;
        public void SetTexture(string property, Texture t) => textures[property] = t;
        public Texture mainTexture { get => textures.GetValueOrDefault("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public bool isReadable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// miplevel and isReadable are ignored here. Unity throws on a texture that is not
        /// readable.
        /// </summary>
        public Color[] GetPixels(int miplevel) => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        // Uploads to the GPU in the engine; here the pixels already are the texture.
        public void Apply() { }

        public byte[] EncodeToJPG(int quality)
        {
            var rgba = pixels.SelectMany(c => new[] { c.r, c.g, c.b, c.a }).Select(v => (byte)Math.Clamp(v * 255, 0, 255)).ToArray();
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }

        public bool LoadImage(byte[] data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                pixels = image.Data.Chunk(4).Select(p => new Color(p[0] / 255f, p[1] / 255f, p[2] / 255f, p[3] / 255f)).ToArray();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float deltaTime, time;
        public static int frameCount;
    }

    public static class Input
    {
        public static readonly HashSet<KeyCode> keysDown = new();
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class LayerMask
    {
        static readonly List<string> names = new() { "Default" };

        /// <summary>
        /// An unknown name is added and given the next index here, while Unity returns -1 for a
        /// layer that is not defined.
        /// </summary>
        public static int NameToLayer(string name)
        {
            if (!names.Contains(name)) names.Add(name);
            return names.IndexOf(name);
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed value here; Unity's maxTextureSize depends on the GPU.
        /// </summary>
        public const int maxTextureSize = 16384;
    }

    public class GraphicsBuffer { }
    public class Random { }

    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new();
        static readonly List<(IEnumerator routine, MonoBehaviour owner, float at, int frame)> routines = new();

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Call("Update");
            routines.RemoveAll(r => !r.owner);
            var due = routines.Where(r => r.at <= Time.time && r.frame < Time.frameCount).ToList();
            routines.RemoveAll(due.Contains);
            due.ForEach(r => Resume(r.routine, r.owner));
            Call("LateUpdate");
            Input.keysDown.Clear();
            Time.frameCount++;
        }

        internal static void Resume(IEnumerator routine, MonoBehaviour owner)
        {
            // Any yielded value other than WaitForSeconds waits one frame here, even a nested
            // IEnumerator, which Unity runs to its end first.
            if (routine.MoveNext())
                routines.Add((routine, owner, Time.time + (routine.Current is WaitForSeconds w ? w.seconds : 0), Time.frameCount));
        }

        static void Call(string method)
        {
            behaviours.RemoveAll(b => !b);
            // Only the GameObject's own activeSelf is checked here; Unity also skips behaviours
            // under an inactive parent or with enabled off.
            foreach (var b in behaviours.ToList())
                if (b && b.gameObject.activeSelf)
                    b.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)?.Invoke(b, null);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public string url;
        internal byte[] data;

        /// <summary>
        /// The local file is read at once and null is returned, where Unity returns an operation to
        /// yield on. A missing file leaves data null.
        /// </summary>
        public object SendWebRequest()
        {
            try { data = File.ReadAllBytes(new Uri(url).LocalPath); }
            catch (IOException) { }
            return null;
        }

        public void Dispose() => data = null;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new() { url = uri };
    }

    public static class DownloadHandlerTexture
    {
        public static Texture2D GetContent(UnityWebRequest www)
        {
            var texture = new Texture2D(1, 1);
            if (www.data == null || !texture.LoadImage(www.data)) throw new InvalidOperationException("Cannot load a texture from " + www.url);
            return texture;
        }
    }
}

namespace UnityEngine.UI { class Namespace { } }
namespace UnityEngine.Rendering { class Namespace { } }
namespace UnityEngine.Profiling { class Namespace { } }
namespace UnityEngine.PlayerLoop { class Namespace { } }
namespace Unity.Profiling { class Namespace { } }

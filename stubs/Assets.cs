// Stand-in for the Unity engine (there is no engine here): assets read from the Resources folder
// beside the program, textures with real PNG bytes, player prefs kept in a file, and JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BigGustave;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public sealed class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    /// <summary>Blank placeholder art: it has a name and no pixels (there is no renderer).</summary>
    public sealed class Sprite : Object { }

    /// <summary>Placeholder sound: it has a name and nothing to play (there is no audio device).</summary>
    public sealed class AudioClip : Object { }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        internal byte[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The linear and mipChain arguments are ignored here. The texture is always 4 bytes a
        /// pixel with no mipmaps, whereas Unity honours both arguments.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Resize(width, height);

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new byte[w * h * 4];
        }

        /// <summary>Copies from RenderTexture.active, whose pixels are blank: there is no renderer.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            if (RenderTexture.active == null) Debug.LogError("ReadPixels called without an active RenderTexture.");
        }

        /// <summary>
        /// This does nothing here. In Unity, Apply uploads pixel changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var bgra = new byte[tex.pixels.Length];
            for (int i = 0; i < bgra.Length; i += 4)
            {
                bgra[i] = tex.pixels[i + 2];
                bgra[i + 1] = tex.pixels[i + 1];
                bgra[i + 2] = tex.pixels[i];
                bgra[i + 3] = tex.pixels[i + 3];
            }
            return PngBuilder.FromBgra32Pixels(bgra, tex.width, tex.height, true).Save();
        }

        /// <summary>Resizes the texture to the PNG's size; false when the bytes are not a PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            tex.Resize(png.Width, png.Height);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, y);
                    int i = (y * png.Width + x) * 4;
                    tex.pixels[i] = p.R;
                    tex.pixels[i + 1] = p.G;
                    tex.pixels[i + 2] = p.B;
                    tex.pixels[i + 3] = p.A;
                }
            return true;
        }

        /// <summary>
        /// markNonReadable is ignored here. In Unity, passing true leaves the texture unreadable
        /// from script after loading.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false) => tex.LoadImage(data);
    }

    /// <summary>
    /// Reads the Resources folder copied beside the program: a path names a file without its
    /// extension. Each asset is loaded once and the same object is returned after that.
    /// </summary>
    public static class Resources
    {
        static Dictionary<string, string> index;
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        static Dictionary<string, string> Index
        {
            get
            {
                if (index != null) return index;
                index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string root = Path.Combine(AppContext.BaseDirectory, "Resources");
                if (Directory.Exists(root))
                    foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        string rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                        string key = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                        index.TryAdd(key, file);
                    }
                return index;
            }
        }

        public static T Load<T>(string path) where T : Object
        {
            return Index.TryGetValue(path.Trim('/'), out var file) ? LoadFile(file, typeof(T)) as T : null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = path.Trim('/') + "/";
            return Index.Where(kv => kv.Key.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                        .Select(kv => LoadFile(kv.Value, typeof(T)) as T)
                        .Where(a => a != null)
                        .ToArray();
        }

        static Object LoadFile(string file, Type type)
        {
            string key = type.Name + ":" + file;
            if (cache.TryGetValue(key, out var cached)) return cached;

            Object asset = null;
            if (type == typeof(TextAsset)) asset = new TextAsset(File.ReadAllText(file));
            else if (type == typeof(Sprite)) asset = new Sprite();
            else if (type == typeof(AudioClip)) asset = new AudioClip();
            else if (type == typeof(Texture2D)) asset = new Texture2D(1, 1);
            // Any type other than these four gives null here, even when the file exists.
            if (asset == null) return null;

            asset.name = Path.GetFileNameWithoutExtension(file);
            cache[key] = asset;
            return asset;
        }
    }

    /// <summary>Keys kept in PlayerPrefs.json under Application.persistentDataPath, written by Save().</summary>
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        static Store store;
        static string storePath;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store S
        {
            get
            {
                if (store != null && storePath == FilePath) return store;
                storePath = FilePath;
                store = File.Exists(storePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(storePath)) : new Store();
                return store;
            }
        }

        public static bool HasKey(string key) => S.floats.ContainsKey(key) || S.strings.ContainsKey(key);
        public static float GetFloat(string key, float defaultValue = 0f) => S.floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => S.strings.TryGetValue(key, out var v) ? v : defaultValue;

        public static void SetFloat(string key, float value)
        {
            S.strings.Remove(key);
            S.floats[key] = value;
        }

        public static void SetString(string key, string value)
        {
            S.floats.Remove(key);
            S.strings[key] = value;
        }

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(S, Formatting.Indented));
        }

        /// <summary>Drops the keys that were never saved, as a program that ends does.</summary>
        internal static void Forget() => store = null;
    }

    /// <summary>Fields-only JSON, as the engine writes it: public and [SerializeField] fields.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);

        public static T FromJson<T>(string json) =>
            string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json, settings);

        sealed class FieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var fields = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly)
                            fields.Add(f);
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                return p;
            }

            // A type without a parameterless constructor is created empty, then its fields are read.
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                if (objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                {
                    c.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                    c.DefaultCreatorNonPublic = false;
                }
                return c;
            }
        }
    }
}

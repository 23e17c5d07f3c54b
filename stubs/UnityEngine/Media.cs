// Stand-in for Unity's audio, lights, renderers, materials, textures, asset bundles, animator and
// camera: they keep what was set or played, and draw or sound nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum LineAlignment { View, TransformZ }

    public class AudioClip : Object
    {
        internal float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
        public bool GetData(float[] d, int offset) { Array.Copy(data, offset, d, 0, Math.Min(d.Length, data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every one-shot played, in order: the record the stand-in keeps of sound.</summary>
        public static readonly List<(AudioSource source, AudioClip clip, float volume, Vector3 at)> Played = new();
        private Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new();
        public bool playOnAwake = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, volume = 1f;
        public AudioRolloffMode rolloffMode;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Played.Add((this, clip, volumeScale, transform.position));
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves.TryGetValue(type, out var c) ? c : new AnimationCurve();
        internal override void Cloned() => _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>(_curves);
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = new Color(1, 1, 1);
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    public class Camera : Behaviour { }

    public class Animator : Behaviour
    {
        /// <summary>Triggers set and not yet reset.</summary>
        public HashSet<string> Triggers = new();
        /// <summary>
        /// A trigger stays in the set until ResetTrigger removes it; in Unity a trigger is also
        /// cleared when a transition consumes it, which this stub never does.
        /// </summary>
        public void SetTrigger(string name) => Triggers.Add(name);
        public void ResetTrigger(string name) => Triggers.Remove(name);
        internal override void Cloned() => Triggers = new HashSet<string>();
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader carrying the given name, whereas Unity returns null when no
        /// shader of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> props = new();
        internal readonly HashSet<string> keywords = new();
        public Shader shader;
        public int renderQueue;
        public Material(Shader shader) { this.shader = shader; }
        public void SetColor(string n, Color c) => props[n] = c;
        public void SetFloat(string n, float f) => props[n] = f;
        /// <summary>
        /// True only for names already set through SetColor or SetFloat on this material; Unity
        /// answers from the properties the shader declares, whether or not they have been set.
        /// </summary>
        public bool HasProperty(string n) => props.ContainsKey(n);
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public void SetOverrideTag(string tag, string value) => props["tag:" + tag] = value;
        public void SetShaderPassEnabled(string pass, bool on) => props["pass:" + pass] = on;
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, object> props = new();
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) ? (Color)v : default;
    }

    public class Mesh : Object { }

    public class Renderer : Component
    {
        private Dictionary<int, Dictionary<string, object>> _blocks = new();
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock b) => GetPropertyBlock(b, -1);
        public void SetPropertyBlock(MaterialPropertyBlock b) => SetPropertyBlock(b, -1);
        public void GetPropertyBlock(MaterialPropertyBlock b, int index) =>
            b.props = _blocks.TryGetValue(index, out var p) ? new Dictionary<string, object>(p) : new Dictionary<string, object>();
        public void SetPropertyBlock(MaterialPropertyBlock b, int index) => _blocks[index] = new Dictionary<string, object>(b.props);
        internal override void Cloned() => _blocks = new Dictionary<int, Dictionary<string, object>>();
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _points = Array.Empty<Vector3>();
        public bool useWorldSpace = true, loop;
        public int numCapVertices, numCornerVertices;
        public LineAlignment alignment;
        public Color startColor, endColor;
        public AnimationCurve widthCurve = new AnimationCurve();
        public float widthMultiplier = 1f;
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public void SetPosition(int i, Vector3 p) => _points[i] = p;
        public Vector3 GetPosition(int i) => _points[i];
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads the size from a PNG header; the pixels are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted and the texture's pixels stay untouched, so JPEG bytes
            // return false here, although Unity's LoadImage decodes JPEG as well.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    /// <summary>
    /// A placeholder bundle is UTF-8 text: a first line "AssetBundle", then one asset a line,
    /// "Name: material, material", each a GameObject with a MeshRenderer using those materials.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> _assets = new();
        private readonly Dictionary<string, GameObject> _loaded = new();
        private static GameObject _holder;

        public static AssetBundle LoadFromStream(Stream s)
        {
            var lines = new StreamReader(s).ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            if (lines.Count == 0 || lines[0] != "AssetBundle") return null;
            var b = new AssetBundle();
            foreach (string l in lines.Skip(1))
            {
                int c = l.IndexOf(':');
                if (c > 0) b._assets[l[..c].Trim()] = l[(c + 1)..].Split(',').Select(m => m.Trim()).Where(m => m.Length > 0).ToArray();
            }
            return b;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            // Only GameObject assets named in the bundle load, and asking for any other type gives
            // null, while Unity can load any asset type a bundle holds.
            if (typeof(T) != typeof(GameObject) || !_assets.TryGetValue(name, out string[] mats)) return null;
            if (_loaded.TryGetValue(name, out GameObject done)) return done as T;
            if (_holder == null)
            {
                _holder = new GameObject("AssetBundle");
                _holder.SetActive(false);
                DontDestroyOnLoad(_holder);
            }
            var go = new GameObject(name);
            go.transform.SetParent(_holder.transform, false);
            go.AddComponent<MeshRenderer>().sharedMaterials = mats.Select(m => new Material(Shader.Find("HDRP/Lit")) { name = m }).ToArray();
            _loaded[name] = go;
            return go as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Candela, Lumen, Lux, Nits, Ev100 }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity, range;
        public LightUnit lightUnit;
        public Color color;
        public bool shadows = true;
        public void SetIntensity(float value, LightUnit unit) { intensity = value; lightUnit = unit; }
        public void SetRange(float value) => range = value;
        /// <summary>
        /// The colour temperature argument is ignored here; in HDRP a non-negative value also sets
        /// the light's colour temperature.
        /// </summary>
        public void SetColor(Color value, float colorTemperature = -1f) => color = value;
        public void EnableShadows(bool on) => shadows = on;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new Color(1, 1, 1);
        public bool raycastTarget = true;
    }

    public class Image : Graphic { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, BottomRight }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize = 36f;
        public bool enableWordWrapping = true;
        public TextAlignmentOptions alignment;
    }
}

namespace UnityEngine.Networking
{
    /// <summary>Reads file:// URIs: 16-bit PCM wave files, and Ogg Vorbis through NVorbis.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal string uri;
        internal AudioType audioType;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = new Uri(uri).LocalPath;
                if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else
                {
                    clip = audioType == AudioType.OGGVORBIS ? Ogg(path) : Wave(File.ReadAllBytes(path));
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    result = Result.Success;
                }
            }
            catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            // The file is read and decoded inside this call and the operation comes back already
            // done, whereas Unity's request runs asynchronously and finishes on a later frame.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        private static AudioClip Wave(byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a wave file");
            int channels = 0, rate = 0, bits = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ") { channels = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data")
                {
                    if (bits != 16 || channels < 1) throw new InvalidDataException("not 16-bit PCM");
                    int n = Math.Min(size, b.Length - p - 8) / 2;
                    var s = new float[n];
                    for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt16(b, p + 8 + i * 2) / 32768f;
                    return Make(s, channels, rate);
                }
                p += 8 + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        private static AudioClip Ogg(string path)
        {
            using var r = new NVorbis.VorbisReader(path);
            var all = new List<float>();
            var buf = new float[4096];
            for (int n; (n = r.ReadSamples(buf, 0, buf.Length)) > 0;) all.AddRange(buf.Take(n));
            return Make(all.ToArray(), r.Channels, r.SampleRate);
        }

        private static AudioClip Make(float[] s, int channels, int rate)
        {
            var clip = AudioClip.Create("", s.Length / channels, channels, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { uri = uri, audioType = audioType };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) => request.clip;
    }
}

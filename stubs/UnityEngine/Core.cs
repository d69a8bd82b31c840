// Stand-in for the Unity engine, which this machine lacks: transforms, the screen, the device, storage,
// JSON, logs and textures, with only the members that the kit, the example and the tests call. The
// device's settings (platform, reachability, data folder, screen) can be set by the host program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float width, height;

        /// <summary>
        /// The x and y arguments are dropped in this stub, unlike Unity's Rect, which keeps a
        /// position.
        /// </summary>
        public Rect(float x, float y, float width, float height) { this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public static Color white => new Color { r = 1, g = 1, b = 1, a = 1 };
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }

        /// <summary>
        /// worldPositionStays is ignored here, whereas Unity uses it to keep the world position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }

        // An overlay canvas covers the screen; any other rect has the size it was given.
        public Rect rect => GetComponent<Canvas>() != null
            ? new Rect(0, 0, Screen.width, Screen.height)
            : new Rect(0, 0, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum ScreenOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight }

    public static class Screen
    {
        private static ScreenOrientation current = ScreenOrientation.Portrait;

        /// <summary>
        /// A fixed 1080x1920 portrait screen that only setting orientation swaps, where Unity
        /// reports the device's real screen.
        /// </summary>
        public static int width { get; private set; } = 1080;
        public static int height { get; private set; } = 1920;

        /// <summary>
        /// A turn between portrait and landscape swaps the screen's sides and tells every canvas's
        /// components that their rect changed, as the device would.
        /// </summary>
        public static ScreenOrientation orientation
        {
            get => current;
            set
            {
                bool turned = IsLandscape(value) != IsLandscape(current);
                current = value;
                if (!turned)
                    return;
                (width, height) = (height, width);
                foreach (GameObject go in GameObject.scene.ToArray())
                    if (go.GetComponent<Canvas>() != null)
                        go.SendMessage("OnRectTransformDimensionsChange");
            }
        }

        private static bool IsLandscape(ScreenOrientation o) => o == ScreenOrientation.LandscapeLeft || o == ScreenOrientation.LandscapeRight;
    }

    public enum RuntimePlatform { OSXEditor = 0, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxEditor = 16 }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        private static string dataPath = Environment.GetEnvironmentVariable("UNITY_STUB_DATA")
            ?? Path.Combine(AppContext.BaseDirectory, "persistent");

        /// <summary>Set by UNITY_STUB_PLATFORM (a RuntimePlatform name), else an iPhone.</summary>
        public static RuntimePlatform platform { get; set; } =
            Enum.Parse<RuntimePlatform>(Environment.GetEnvironmentVariable("UNITY_STUB_PLATFORM") ?? "IPhonePlayer");

        /// <summary>
        /// Settable in this stub, whereas Unity's internetReachability is read-only.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>Set by UNITY_STUB_DATA, else a folder beside the program; made on first use.</summary>
        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(dataPath); return dataPath; }
            // The setter exists only in this stub; Unity's persistentDataPath is read-only.
            set { dataPath = value; }
        }

        // The store is on the device: the stand-in prints what it was asked to open.
        public static void OpenURL(string url) => Console.WriteLine("Application.OpenURL: " + url);
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
    }

    /// <summary>Kept in PlayerPrefs.json in persistentDataPath.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> prefs;
        private static string prefsFile;

        private static Dictionary<string, string> Prefs()
        {
            string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
            if (file != prefsFile)
            {
                prefsFile = file;
                prefs = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
            }
            return prefs;
        }

        public static string GetString(string key) => Prefs().TryGetValue(key, out string value) ? value : "";

        public static void SetString(string key, string value) => Prefs()[key] = value;

        public static void Save() => File.WriteAllText(prefsFile ?? Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"), JsonSerializer.Serialize(Prefs()));
    }

    /// <summary>Handed on to System.Text.Json, binding public fields by name.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, options);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Takes the size from a PNG's header; false for anything else.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only a PNG header is read and no pixels are decoded, so a JPEG gives false here,
            // where Unity would load it.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
                return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>
        /// Play does nothing in this stub, unlike Unity, which starts the clip.
        /// </summary>
        public void Play() { }
    }
}

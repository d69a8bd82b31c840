// Stand-in for the Unity engine, which this machine lacks: Resources with its prefab reader, the UI
// components, events and a video player (a device renderer, plain here: a fixed-size picture and a
// fixed frame count), with only the members that the kit, the example and the tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>
        /// Reads Resources/path.prefab beside the program. The asset is not in the scene; Instantiate
        /// builds a copy of it.
        /// </summary>
        public static Object Load(string path)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".prefab");
            if (!File.Exists(file))
                return null;
            return new GameObject(Path.GetFileName(path), false) { prefabText = File.ReadAllText(file) };
        }

        private static long FileID(string text, string key)
        {
            Match m = Regex.Match(text, key + @": \{fileID: (\d+)");
            return m.Success ? long.Parse(m.Groups[1].Value) : 0;
        }

        private static IEnumerable<long> FileIDList(string text, string key)
        {
            Match list = Regex.Match(text, @"\n( *)" + key + @":\n((\1- .*\n)*)");
            return Regex.Matches(list.Groups[2].Value, @"fileID: (\d+)").Select(m => long.Parse(m.Groups[1].Value));
        }

        /// <summary>
        /// Builds a prefab's objects, components (MonoBehaviours by m_EditorClassIdentifier) and
        /// children in their order, and the Buttons' persistent calls to the copy's own components.
        /// </summary>
        internal static GameObject Build(string prefab, string rootName)
        {
            Dictionary<long, (int type, string text)> docs = Regex.Matches(prefab, @"--- !u!(\d+) &(\d+)\n((?:(?!---).*\n?)*)")
                .ToDictionary(m => long.Parse(m.Groups[2].Value), m => (int.Parse(m.Groups[1].Value), m.Groups[3].Value));
            Dictionary<long, Object> built = new Dictionary<long, Object>();
            foreach (var doc in docs.Where(d => d.Value.type == 1))
            {
                GameObject go = new GameObject(Regex.Match(doc.Value.text, @"m_Name: (.*)").Groups[1].Value.Trim());
                built[doc.Key] = go;
                foreach (long id in FileIDList(doc.Value.text, "m_Component"))
                {
                    (int type, string text) = docs[id];
                    if (type == 224)
                        built[id] = go.transform;
                    else if (type == 328)
                        built[id] = go.AddComponent<Video.VideoPlayer>();
                    else if (type == 114)
                    {
                        string className = Regex.Match(text, @"m_EditorClassIdentifier: .*::(.*)").Groups[1].Value.Trim();
                        Type t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).First(x => x != null);
                        built[id] = go.AddComponent(t);
                    }
                }
            }
            GameObject root = null;
            foreach (var doc in docs.Where(d => d.Value.type == 224))
            {
                Transform t = (Transform)built[doc.Key];
                foreach (long child in FileIDList(doc.Value.text, "m_Children"))
                    ((Transform)built[child]).SetParent(t, false);
                if (FileID(doc.Value.text, "m_Father") == 0)
                    root = t.gameObject;
            }
            foreach (var doc in docs.Where(d => built.ContainsKey(d.Key) && built[d.Key] is UI.Button))
                foreach (Match call in Regex.Matches(doc.Value.text, @"m_Target: \{fileID: (\d+)[\s\S]*?m_MethodName: (\w+)"))
                    ((UI.Button)built[doc.Key]).onClick.calls.Add((built[long.Parse(call.Groups[1].Value)], call.Groups[2].Value));
            root.name = rootName;
            return root;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        internal readonly List<(Object target, string method)> calls = new List<(Object, string)>();

        /// <summary>Runs the persistent calls, each a method without arguments on its target.</summary>
        public void Invoke()
        {
            foreach ((Object target, string method) in calls.ToArray())
                target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public).Invoke(target, null);
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class RawImage : MonoBehaviour
    {
        public Texture texture { get; set; }
        public Color color { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
}

namespace UnityEngine.Video
{
    /// <summary>
    /// Prepared on a later frame when its url is an existing file, else it reports an error; then its
    /// picture is 1920x1080 and it has 60 frames, numbered 0 to 59, advancing one a frame once playing.
    /// </summary>
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        private bool preparing, playing;

        public event ErrorEventHandler errorReceived;

        public string url { get; set; }
        public bool isPrepared { get; private set; }
        public Texture texture { get; private set; }
        public ulong frameCount => isPrepared ? 60UL : 0UL;
        public long frame { get; private set; }

        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }
        public void Prepare() => preparing = true;
        public void Play() => playing = true;

        internal override void FrameUpdate()
        {
            if (preparing && File.Exists(url))
            {
                isPrepared = true;
                texture = new Texture2D(1920, 1080);
            }
            else if (preparing)
                errorReceived?.Invoke(this, "Cannot read " + url);
            preparing = false;
            if (playing && (ulong)frame + 1 < frameCount)
                frame++;
        }
    }
}

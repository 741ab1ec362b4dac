// Stand-in for Unity's engine, not the engine itself: time, input, logging, resources, settings and assets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; } = Engine.FrameSeconds;
        public static float unscaledDeltaTime { get; private set; } = Engine.FrameSeconds;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
            unscaledTime += seconds;
            // This clock moves by the frame time the engine advances, not by wall-clock time as
            // Unity's does.
            realtimeSinceStartup += seconds;
        }
    }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32 }

    /// <summary>Mouse and keys as the host feeds them once a frame; edges last one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        private static bool held, down, up;
        public static Vector3 mousePosition { get; private set; }

        /// <summary>
        /// Only the left button, index 0, is tracked; any other button always reads false here,
        /// unlike Unity.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && held;
        public static bool GetMouseButtonDown(int button) => button == 0 && down;
        public static bool GetMouseButtonUp(int button) => button == 0 && up;
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);

        /// <summary>Host: moves the pointer, in screen pixels from the bottom-left.</summary>
        public static void SetMousePosition(float x, float y) => mousePosition = new Vector3(x, y, 0f);
        /// <summary>Host: presses or releases the left button.</summary>
        public static void SetMouseButton(bool pressed)
        {
            if (pressed && !held) down = true;
            if (!pressed && held) up = true;
            held = pressed;
        }
        /// <summary>Host: a key goes down for the next frame.</summary>
        public static void PressKey(KeyCode key) => keysDown.Add(key);

        internal static void EndFrame()
        {
            keysDown.Clear();
            down = up = false;
        }
    }

    public static class Application
    {
        /// <summary>
        /// This is always true here, where Unity gives false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message)
        {
            Engine.Errors.Add(Convert.ToString(message, CultureInfo.InvariantCulture));
            Console.Error.WriteLine("Error: " + message);
        }
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Engine.LogException(exception);
    }

    public enum CursorMode { Auto, ForceSoftware }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        /// <summary>
        /// The body is empty, so the cursor image never changes, where Unity replaces it with the
        /// texture.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        /// <summary>Reads Resources/&lt;path&gt;.json beside the binaries; null when it is missing.</summary>
        public static T Load<T>(string path) where T : Object
        {
            // Any type but TextAsset yields null here, where Unity loads any kind of asset kept
            // under a Resources folder.
            if (typeof(T) != typeof(TextAsset)) return null;
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            return File.Exists(file) ? (T)(Object)new TextAsset(File.ReadAllText(file)) { name = path } : null;
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
        /// <summary>
        /// System.Text.Json also fills public properties and skips private fields, even those
        /// marked SerializeField, the reverse of Unity's JsonUtility.
        /// </summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }

    /// <summary>Settings kept in a small file, so they outlive a run.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, float> values;
        /// <summary>Host and tests: where the settings are kept (by default beside the binaries).</summary>
        public static string FilePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "playerprefs.json");

        private static Dictionary<string, float> Values
        {
            get
            {
                if (values == null)
                    values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, float>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, float>();
                return values;
            }
        }
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out float v) ? v : defaultValue;
        /// <summary>
        /// Each set writes the file at once, where Unity writes on Save or on quit.
        /// </summary>
        public static void SetFloat(string key, float value) { Values[key] = value; Save(); }
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        /// <summary>Host and tests: forget the cached values so the file is read again.</summary>
        public static void Reload() => values = null;
    }

    public class Texture2D : Object { }
    public class Sprite : Object { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        /// <summary>Property names the material's shader declares (a placeholder shader declares none).</summary>
        public bool HasProperty(int id) => properties.ContainsKey(id);
        /// <summary>
        /// A set value makes HasProperty true for that id afterwards, where Unity's answer depends
        /// only on the shader.
        /// </summary>
        public void SetFloat(int id, float value) => properties[id] = value;
        public void SetColor(int id, Color value) => properties[id] = value;
        public void SetVector(int id, Vector4 value) => properties[id] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
    }

    public class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component
    {
        public int materialCount { get; set; }
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvases only: world units are screen pixels.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
            => rect.rect.Contains((Vector2)rect.InverseTransformPoint(screenPoint));
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = Engine.ActiveScene };
        /// <summary>The named scene replaces the loaded one at the end of the frame.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName) => Engine.QueueSceneLoad(sceneName);
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>Only imported by PauseMenu.cs; nothing in it is used.</summary>
    internal static class UnusedNamespace { }
}

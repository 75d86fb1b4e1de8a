// Stand-in for the Unity engine, which cannot run here: objects, components, coroutines, maths types
// and application settings, with Unity's names and signatures and only the members that this
// project calls. It has no frames: StartCoroutine runs a coroutine to its end at once.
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
        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, through on_destroy; Unity defers destroying an
            // object until after the current Update loop.
            if (obj != null)
            {
                obj.on_destroy();
            }
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored in this stub; Unity refuses to destroy an asset
            // unless it is true.
            Destroy(obj);
        }

        internal virtual void on_destroy()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public class GameObject : Object
    {
        readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            // Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
            // scripts.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            component.name = name;
            m_components.Add(component);
            // Only Awake is run here; Unity also runs OnEnable at once and Start before the first
            // frame update.
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null)
            {
                awake.Invoke(component, null);
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return m_components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        public Vector3 localScale { get; set; } = Vector3.one;
    }

    public class YieldInstruction
    {
    }

    public class Coroutine : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            run_to_end(routine);
            return new Coroutine();
        }

        // A yielded IEnumerator runs nested; null, WaitForEndOfFrame and the operations, which
        // are already done, go straight on.
        static void run_to_end(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                IEnumerator nested = routine.Current as IEnumerator;
                if (nested != null)
                {
                    run_to_end(nested);
                }
            }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector2Int
    {
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one
        {
            get { return new Vector3(1.0f, 1.0f, 1.0f); }
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1.0f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black
        {
            get { return new Color(0.0f, 0.0f, 0.0f); }
        }
    }

    public static class SystemInfo
    {
        public static bool graphicsUVStartsAtTop
        {
            // Fixed at false here, as on OpenGL; Unity gives true on Direct3D, Metal and Vulkan.
            get { return false; }
        }
    }

    public static class Application
    {
        public static string streamingAssetsPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
        }

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), Assembly.GetEntryAssembly().GetName().Name);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static bool isBatchMode
        {
            get { return Environment.GetCommandLineArgs().Contains("-batchmode"); }
        }
    }

    // Kept in memory for the life of the process.
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> g_values = new Dictionary<string, string>();

        public static string GetString(string key)
        {
            string value;
            return g_values.TryGetValue(key, out value) ? value : string.Empty;
        }

        public static void SetString(string key, string value)
        {
            g_values[key] = value;
        }

        public static bool HasKey(string key)
        {
            return g_values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            g_values.Remove(key);
        }
    }
}

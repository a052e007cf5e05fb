// Stand-in for the Unity engine, which can't be had here: the members that this project's scripts
// and its example call, with Unity's lifecycle (Awake, Start, Update, coroutines,
// OnApplicationQuit, OnDestroy) driven by Engine.Step, which the hosting program calls once a
// frame. Not Unity's code, and no renderer: images are only measured, and a camera sits at the
// origin looking along +z.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go != null && GameObject.All.Remove(go))
                foreach (Component c in go.components.ToArray())
                    Engine.Destroy(c);
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static Object FindObjectOfType(Type type)
        {
            return GameObject.Active.SelectMany(go => go.components).FirstOrDefault(type.IsInstanceOfType);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public string name;
        public bool activeSelf { get; private set; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            All.Add(this);
        }

        internal static IEnumerable<GameObject> Active
        {
            get { return All.Where(go => go.activeSelf).ToArray(); }
        }

        public static GameObject Find(string name)
        {
            return Active.FirstOrDefault(go => go.name == name);
        }

        /// <summary>
        /// Creates the component itself, protected constructors included; on an active object it
        /// is woken at once.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (activeSelf)
                Engine.Awake(component);
            return component;
        }

        /// <summary>
        /// The first component of that type, or implementing that interface.
        /// </summary>
        public T GetComponent<T>()
        {
            return (T)(object)components.FirstOrDefault(c => c is T);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
                foreach (Component c in components.ToArray())
                    Engine.Awake(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine to its first yield now and resumes it on later frames; a yielded WWW
        /// resumes it once its download has finished.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                Engine.Coroutines.Add(routine);
        }
    }

    /// <summary>
    /// The engine's player loop (stand-in only): the program that hosts the scene calls Step once
    /// a frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<IEnumerator> Coroutines = new List<IEnumerator>();
        private static readonly HashSet<Component> awoken = new HashSet<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly Stopwatch clock = new Stopwatch();

        internal static void Awake(Component c)
        {
            if (awoken.Add(c))
                Call(c, "Awake");
        }

        internal static void Destroy(Component c)
        {
            c.gameObject.components.Remove(c);
            if (awoken.Contains(c))
                Call(c, "OnDestroy");
        }

        /// <summary>
        /// One frame: Start for components that have not started, Update for all, then the
        /// coroutines that may resume. Time.deltaTime is the real time since the last frame.
        /// </summary>
        public static void Step()
        {
            Time.deltaTime = clock.IsRunning ? (float)clock.Elapsed.TotalSeconds : 0f;
            clock.Restart();
            Component[] active = GameObject.Active.SelectMany(go => go.components).Where(awoken.Contains).ToArray();
            foreach (Component c in active)
                if (started.Add(c))
                    Call(c, "Start");
            foreach (Component c in active)
                if (c.gameObject.components.Contains(c))
                    Call(c, "Update");
            foreach (IEnumerator routine in Coroutines.ToArray())
            {
                WWW www = routine.Current as WWW;
                if ((www == null || www.isDone) && !routine.MoveNext())
                    Coroutines.Remove(routine);
            }
        }

        /// <summary>
        /// Calls a lifecycle method of any visibility; like Unity, an exception in a script is
        /// logged and the loop goes on.
        /// </summary>
        internal static void Call(Component target, string method)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null)
                    continue;
                try
                {
                    m.Invoke(target, null);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogError(ex.InnerException);
                }
                return;
            }
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } =
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BackEnd");

        /// <summary>
        /// OnApplicationQuit for every component, then every object is destroyed.
        /// </summary>
        public static void Quit()
        {
            foreach (Component c in GameObject.All.SelectMany(go => go.components).ToArray())
                Engine.Call(c, "OnApplicationQuit");
            foreach (GameObject go in GameObject.All.ToArray())
                Object.Destroy(go);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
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

        public bool Contains(Vector3 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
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

        public static Color clear { get { return new Color(0, 0, 0, 0); } }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }
    }

    /// <summary>
    /// The points p with dot(normal, p) + distance >= 0 are on its inner side.
    /// </summary>
    public struct Plane
    {
        public Vector3 normal;
        public float distance;

        public Plane(Vector3 normal, float distance)
        {
            this.normal = normal;
            this.distance = distance;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        public float aspect
        {
            get { return Screen.width / (float)Screen.height; }
        }

        public static Camera main
        {
            get { return (Camera)FindObjectOfType(typeof(Camera)); }
        }
    }

    public static class GeometryUtility
    {
        /// <summary>
        /// Left, right, bottom, top, near and far planes of the camera's view, facing inwards.
        /// </summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            float tanV = (float)Math.Tan(camera.fieldOfView * Math.PI / 360.0);
            float tanH = tanV * camera.aspect;
            return new[] {
                Side(1, 0, tanH), Side(-1, 0, tanH), Side(0, 1, tanV), Side(0, -1, tanV),
                new Plane(new Vector3(0, 0, 1), -camera.nearClipPlane),
                new Plane(new Vector3(0, 0, -1), camera.farClipPlane)
            };
        }

        private static Plane Side(float x, float y, float z)
        {
            float length = (float)Math.Sqrt(x * x + y * y + z * z);
            return new Plane(new Vector3(x / length, y / length, z / length), 0);
        }

        /// <summary>
        /// False when the box lies wholly outside one of the planes.
        /// </summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane p in planes)
            {
                Vector3 c = bounds.center, e = new Vector3(bounds.size.x / 2, bounds.size.y / 2, bounds.size.z / 2);
                float reach = Math.Abs(p.normal.x) * e.x + Math.Abs(p.normal.y) * e.y + Math.Abs(p.normal.z) * e.z;
                if (p.normal.x * c.x + p.normal.y * c.y + p.normal.z * c.z + p.distance + reach < 0)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// On a screen-space canvas: its lower left corner and size, in screen pixels.
    /// </summary>
    public class RectTransform : Component
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            float x = anchoredPosition.x, y = anchoredPosition.y;
            fourCornersArray[0] = new Vector3(x, y, 0);
            fourCornersArray[1] = new Vector3(x, y + sizeDelta.y, 0);
            fourCornersArray[2] = new Vector3(x + sizeDelta.x, y + sizeDelta.y, 0);
            fourCornersArray[3] = new Vector3(x + sizeDelta.x, y, 0);
        }
    }

    public class Renderer : Component
    {
        public Material material = new Material();
        public Bounds bounds;
    }

    public class Material : Object
    {
        public Texture mainTexture;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Takes the size from PNG bytes; false, and no change, for other bytes.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature))
                return false;
            width = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, 16));
            height = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, 20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    /// <summary>
    /// A finished download's text ("" when it failed); isDone turns true when the request has ended. Requests go
    /// through the standard proxy setting.
    /// </summary>
    public class WWW
    {
        public string text { get; private set; }
        public volatile bool isDone;

        public WWW(string url)
        {
            text = "";
            new Thread(() =>
            {
                try
                {
                    using (WebClient client = new WebClient())
                        text = client.DownloadString(url);
                }
                catch (WebException ex)
                {
                    Debug.Log("WWW " + url + ": " + ex.Message);
                }
                isDone = true;
            }) { IsBackground = true }.Start();
        }
    }

    public enum LocationServiceStatus
    {
        Stopped,
        Initializing,
        Running,
        Failed
    }

    public struct LocationInfo
    {
        public float latitude;
        public float longitude;
    }

    /// <summary>
    /// The device: Start reads "latitude,longitude" from the DEVICE_LOCATION setting of the
    /// environment; without it the service is not running.
    /// </summary>
    public class LocationService
    {
        public LocationServiceStatus status { get; private set; }
        public LocationInfo lastData { get; private set; }

        public void Start()
        {
            string[] setting = (Environment.GetEnvironmentVariable("DEVICE_LOCATION") ?? "").Split(',');
            float latitude, longitude;
            if (setting.Length == 2 &&
                float.TryParse(setting[0], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude) &&
                float.TryParse(setting[1], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
            {
                lastData = new LocationInfo { latitude = latitude, longitude = longitude };
                status = LocationServiceStatus.Running;
            }
            else
                status = LocationServiceStatus.Failed;
        }
    }

    public static class Input
    {
        public static readonly LocationService location = new LocationService();
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color;
        public Sprite sprite;
    }
}

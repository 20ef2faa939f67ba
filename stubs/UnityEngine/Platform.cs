// Stand-in for Unity: the device and platform (sensor, application folders, logging, the Java
// bridge), resources, attributes and enums. Values that a device would give are set by the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public enum RuntimePlatform { WindowsEditor = 7, IPhonePlayer = 8, WindowsPlayer = 2, Android = 11, LinuxPlayer = 13 }

    public static class Input
    {
        /// <summary>Stands in for the accelerometer: the host sets it.</summary>
        public static Vector3 acceleration { get; set; }
    }

    public static class Application
    {
        static string persistent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldarel");
        static string cache = Path.Combine(Path.GetTempPath(), "daldarel");

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static string version { get; set; } = "1.0";
        public static bool isPlaying => true;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

        /// <summary>Folders on this machine, made on first use; the host may point them elsewhere.</summary>
        public static string persistentDataPath { get => Directory.CreateDirectory(persistent).FullName; set => persistent = value; }
        public static string temporaryCachePath { get => Directory.CreateDirectory(cache).FullName; set => cache = value; }

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine($"[{type}] {condition}");
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static bool isDebugBuild => true;

        public static void Log(object message) => Application.Raise(message?.ToString(), Stack(), LogType.Log);

        public static void LogWarning(object message) => Application.Raise(message?.ToString(), Stack(), LogType.Warning);

        public static void LogError(object message) => Application.Raise(message?.ToString(), Stack(), LogType.Error);

        public static void LogException(Exception exception) =>
            Application.Raise(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);

        /// <summary>The caller's frames, as the engine reports them: its own and the runtime's left out.</summary>
        static string Stack() => string.Concat(new System.Diagnostics.StackTrace(2, true).GetFrames()
            .Select(f => (f, t: f.GetMethod()?.DeclaringType))
            .Where(x => x.t != null && x.t.Assembly != typeof(Debug).Assembly && !x.t.FullName.StartsWith("System."))
            .Select(x => $"{x.t}:{x.f.GetMethod().Name}() (at {x.f.GetFileName()}:{x.f.GetFileLineNumber()})\n"));
    }

    public static class Resources
    {
        /// <summary>Finds the file under the Resources folder shipped beside the program.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
            if (!Directory.Exists(dir) || !Directory.EnumerateFiles(dir, Path.GetFileName(path) + ".*").Any())
            {
                return null;
            }
            T asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileName(path);
            return asset;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => PlayerLoop.FindAll<T>().ToArray();

        /// <summary>Assets here are held by the runtime's own memory, so there is nothing to unload.</summary>
        public static void UnloadUnusedAssets() { }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions { IncludeFields = true });
    }

    /// <summary>A plain Java object: fields set with Set are read back with Get; a runnable handed to Call runs.</summary>
    public class AndroidJavaObject
    {
        readonly Dictionary<string, object> fields = new Dictionary<string, object>();

        public void Set<T>(string fieldName, T value) => fields[fieldName] = value;

        public T Get<T>(string fieldName) => fields.TryGetValue(fieldName, out object v) ? (T)v : default;

        public void Call(string methodName, params object[] args)
        {
            foreach (AndroidJavaRunnable run in args.OfType<AndroidJavaRunnable>())
            {
                run();
            }
        }

        /// <summary>A getter such as getWindow answers the same object each time.</summary>
        public T Call<T>(string methodName, params object[] args)
        {
            if (!fields.ContainsKey(methodName) && typeof(T) == typeof(AndroidJavaObject))
            {
                fields[methodName] = new AndroidJavaObject();
            }
            return Get<T>(methodName);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        static readonly Dictionary<string, AndroidJavaObject> statics = new Dictionary<string, AndroidJavaObject>();
        readonly AndroidJavaObject classStatics;

        public AndroidJavaClass(string className)
        {
            if (!statics.TryGetValue(className, out classStatics))
            {
                statics[className] = classStatics = new AndroidJavaObject();
            }
        }

        public T GetStatic<T>(string fieldName) => classStatics.Call<T>(fieldName);
    }

    public delegate void AndroidJavaRunnable();

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class ExecuteInEditMode : Attribute { }

    public class DisallowMultipleComponent : Attribute { }

    public class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }
}

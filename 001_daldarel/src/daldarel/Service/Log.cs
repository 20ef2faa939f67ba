/*
 * Writes log messages to a timestamped file through an AsyncLog instance and forwards errors to
 * error handlers. The static constructor creates the Log folder and the file writer, then hooks
 * Application.logMessageReceived so every Unity log message is also queued. Each entry point
 * converts its input to text and reaches Producer, which stamps the time and pushes to asyncLog,
 * or drops the message when asyncLog is null. Errors and exceptions also go to ErrorEvent, whose
 * default handler sends messages containing "Assets" to ErrorHandler and OnUnityError and logs
 * every other message again as an Error line.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;


namespace daldarel.Service
{
    public static class Log
    {
        struct Info
        {
            public LogType Type;
            public System.DateTime Time;
            public object[] Lines;
        }

        const int MaxLogSize = 50 * 1024 * 1024;
        public static AsyncLog asyncLog;

        public static string HomePath
        {
            get
            {
                return Application.persistentDataPath;
            }
        }

        public static string LogPath
        {
            get
            {
                return HomePath + "/log.txt";
            }
        }

        public static string BackPath
        {
            get
            {
                return HomePath + "/log.bak";
            }
        }

        public delegate void UnityErrorLogEvent(string a, string b);

        /// <summary>
        /// Initialized with an empty handler, so ErrorEvent can invoke it even when nothing has
        /// subscribed.
        /// </summary>
        public static event UnityErrorLogEvent OnUnityError = (string s, string s1) => { };

        static int LogSize;

        /// <summary>
        /// Runs on first use of any Log member, so the file and the Unity hook appear lazily.
        /// </summary>
        static Log()
        {
            CreateLogFile();
        }

        /// <summary>
        /// Cleared and reused by every FormatData call to avoid new allocations; calls must not
        /// overlap.
        /// </summary>
        static StringBuilder fmtBuilder = new StringBuilder(1024);
        /// <summary>
        /// Produces three newline-terminated lines: type, message, stack. For example, an Error
        /// with message "x" and stack "s" gives "Error\nx\ns\n".
        /// </summary>
        static string FormatData(string con, string st, UnityEngine.LogType ty)
        {
            fmtBuilder.Remove(0, fmtBuilder.Length);
            fmtBuilder.AppendLine(ty.ToString());
            fmtBuilder.AppendLine(con);
            fmtBuilder.AppendLine(st);
            return fmtBuilder.ToString();
        }

        /// <summary>
        /// The "Assets" test routes messages that mention project script paths to the error UI.
        /// Other messages are pushed again through Line as Error entries.
        /// </summary>
        public static event System.Action<string, string, UnityEngine.LogType> ErrorEvent = (string con, string st, UnityEngine.LogType ty) =>
        {
            var log = FormatData(con, st, ty);

            if (log.Contains("Assets"))
            {
                if (ErrorHandler.Inst != null)
                {
                    ErrorHandler.Inst.SetErrorMsg(log);
                }
                OnUnityError(con, st);
            }
            else
            {
                // This reaches the Line overload with no format arguments, so braces in the text
                // are never passed to string.Format.
                Line(UnityEngine.LogType.Error, log);
            }
        };

        /// <summary>
        /// Any platform not listed, including macOS and the Linux editor, maps to "OtherPlatform".
        /// </summary>
        public static string GetPlatform(RuntimePlatform pt)
        {
            if (pt == RuntimePlatform.Android)
                return "Android";
            if (pt == RuntimePlatform.IPhonePlayer)
                return "Ios";
            if (pt == RuntimePlatform.WindowsPlayer)
                return "Windows";
            if (pt == RuntimePlatform.WindowsEditor)
                return "EditorWin";
            return "OtherPlatform";
        }

        private static void CreateLogFile()
        {
            string logDir = HomePath + "/Log";
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // The "Log" folder is under persistentDataPath, which a player can always write to.
            // Hyphens replace colons in the time because ':' is not allowed in Windows file names.
            string logfile = logDir + "/Log " + System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt";

            // The writer is created before the Unity hook is added, so the first callback already
            // has a target.
            asyncLog = new AsyncLog(logfile);
            UnityEngine.Application.logMessageReceived += UnityLogCallback;
            // Logged after subscribing, so this line also travels through UnityLogCallback into
            // the file.
            UnityEngine.Debug.Log("--->>> add to unity log callback");

            string tip = System.DateTime.Now.ToString() + "\t" + "[log] path: " + logfile;
            UnityEngine.Debug.Log(tip);
            UnityLine(tip);
            tip = System.DateTime.Now.ToString() + "\t" + "[log] persistent data path " + Application.persistentDataPath;
            UnityEngine.Debug.Log(tip);
        }

        /// <summary>
        /// These delegates mirror Unity's log signatures so they can stand in for them; the Ex
        /// forms ignore the context object, and a null message throws on ToString.
        /// </summary>
        public static readonly System.Action<object> UnityLine = (object message) =>
        {
            Line(message.ToString());
        };

        public static readonly System.Action<object, UnityEngine.Object> UnityLineEx = (object message, Object _) =>
        {
            Line(message.ToString());
        };
        public static readonly System.Action<object> UnityWarning = (object message) =>
        {
            Line(message.ToString(), UnityEngine.LogType.Warning);
        };
        public static readonly System.Action<object, UnityEngine.Object> UnityWarningEx = (object message, Object _) =>
        {
            Line(message.ToString(), UnityEngine.LogType.Warning);
        };
        /// <summary>
        /// Error routes through LineError, so it also fires ErrorEvent, unlike the Line and Warning
        /// delegates.
        /// </summary>
        public static readonly System.Action<object> UnityError = (object message) =>
        {
            LineError(message.ToString());
        };
        public static readonly System.Action<object, UnityEngine.Object> UnityErrorEx = (object message, Object _) =>
        {
            LineError(message.ToString());
        };

        /// <summary>
        /// The body is empty; calling it only forces the static constructor to run, which creates
        /// the file and the hook.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>
        /// Unhooking first stops Unity messages from being pushed to a writer that is closing.
        /// </summary>
        public static void Close()
        {
            Application.logMessageReceived -= UnityLogCallback;

            asyncLog.close();
        }

        static void Producer(UnityEngine.LogType type, params object[] lines)
        {
            if (asyncLog != null)
            {
                asyncLog.push(new AsyncLog.Info(type, System.DateTime.Now, lines));
            }
        }

        /// <summary>
        /// The try block stops a failing push or handler from escaping into Unity's log dispatch.
        /// </summary>
        static void UnityLogCallback(string condition, string stackTrace, LogType type)
        {
            try
            {
                Producer(type, condition, stackTrace);
                if (type == LogType.Error || type == LogType.Exception)
                {
                    ErrorEvent?.Invoke(condition, stackTrace, type);
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError("UnityLogCallback Fail:" + e.Message + "\n" + e.StackTrace);
            }
        }

        public static void Flush()
        {
            if (Log.asyncLog != null)
            {
                Log.asyncLog.flush();
            }
        }

        public static void Line(string format)
        {
            Line(LogType.Log, format);
        }

        /// <summary>
        /// With no real trace, "no stack" is passed; if the message lacks "Assets", the default
        /// ErrorEvent handler also pushes a formatted Error copy.
        /// </summary>
        public static  void LineError(string msg)
        {
            Producer(LogType.Error, msg);
            ErrorEvent?.Invoke(msg, "no stack", LogType.Error);
        }

        public static void Line(string format, params object[] objects)
        {
            Line(LogType.Log, format, objects);
        }
        public static void Line(LogType type, string format, params object[] objects)
        {
            // Formatting runs only when arguments exist, e.g. Line("{x}") is stored as is rather
            // than throwing a FormatException.
            string line = objects.Length > 0 ? string.Format(format, objects) : format;
            Producer(type, line);
        }

        public static void Line(string str, LogType type)
        {
            Producer(type, str);
        }

        /// <summary>
        /// Each forwarding overload adds one to skip so the trace starts at the external caller.
        /// Here: skip 1, then 2, then StackTrace(3) skips the inner overload, the uint overload and
        /// this one.
        /// </summary>
        public static void LineTrace(string format)
        {
            LineTrace(1, format);
        }

        public static void LineTrace(string format, params object[] objects)
        {
            LineTrace(1, format, objects);
        }

        public static void LineTrace(uint skip, string format, params object[] objects)
        {
            LineTrace(skip + 1, LogType.Log, format, objects);
        }

        /// <summary>
        /// Passing skip 1 gives StackTrace(2), which skips the inner overload and this one.
        /// </summary>
        public static void LineTrace(LogType type, string format, params object[] objects)
        {
            LineTrace(1, type, format, objects);
        }

        /// <summary>
        /// The StackTrace object is pushed as a second line beside the message.
        /// </summary>
        public static void LineTrace(uint skip, LogType type, string format, params object[] objects)
        {
            var tr = new StackTrace((int)skip + 1, true);
            string line = objects.Length > 0 ? string.Format(format, objects) : format;
            Producer(type, line, tr);
        }

        /// <summary>
        /// With the default skip 0, StackTrace(1) leaves out only this method, so the trace starts
        /// at its caller.
        /// </summary>
        public static void LineTrace(string str, LogType type, uint skip = 0)
        {
            var tr = new StackTrace((int)skip + 1, true);
            Producer(type, str, tr);
        }

        public static void LineTraceThread(string str, uint skip = 0, LogType type = LogType.Log)
        {
            var tr = new StackTrace((int)skip + 1, true);
            Producer(type, str, tr);
        }

    }
}

// Stand-in for the PlatformUtil device bridges (battery level, saving pictures to the gallery).
// The gallery is a folder under Application.persistentDataPath.
using System;
using System.IO;
using System.Linq;

namespace PlatformUtil
{
    public class SysUtil
    {
        public static readonly SysUtil Instance = new SysUtil();

        /// <summary>The battery level the stand-in reports, set by the host.</summary>
        public int batteryLevel = 100;

        public int getBattery()
        {
            return batteryLevel;
        }
    }

    public class Save2Gallery
    {
        public static readonly Save2Gallery Instance = new Save2Gallery();

        static string GalleryDir
        {
            get { return Path.Combine(UnityEngine.Application.persistentDataPath, "Gallery"); }
        }

        /// <summary>Copies the file into the gallery (same name, overwriting); false if it is missing.</summary>
        public void doSave2Gallery(string path, Action<bool> callback)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                callback(false);
                return;
            }
            string dir = GalleryDir;
            Directory.CreateDirectory(dir);
            File.Copy(path, Path.Combine(dir, Path.GetFileName(path)), true);
            callback(true);
        }

        /// <summary>Answers the newest file in the gallery, or null when there is none.</summary>
        public void getImagePath(int type, int fromType, Action<string> callback)
        {
            string dir = GalleryDir;
            string newest = null;
            if (Directory.Exists(dir))
            {
                newest = new DirectoryInfo(dir).GetFiles()
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Select(f => f.FullName)
                    .FirstOrDefault();
            }
            callback(newest);
        }
    }
}

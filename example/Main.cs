// Does the engine's part: sets up the stand-in's folders, creates the boot object with the game's
// start on it, runs frames for the seconds given, then quits.
// Usage: dotnet run --project example -- SECONDS BOOTSTRAP_URL [MORE_URLS...]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

float seconds = float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture);
string home = Path.GetFullPath("run");
Directory.SetCurrentDirectory(Directory.CreateDirectory(home).FullName);
Application.persistentDataPath = Path.Combine(home, "persistent");
Application.temporaryCachePath = Path.Combine(home, "cache");

var boot = new GameObject("GameLuaMain");
boot.AddComponent<daldarel.GameLuaMain>().bootstrapUrls = args.Skip(1).ToArray();

const float frame = 1f / 30;
for (int i = 0; i < seconds / frame; i++)
{
    PlayerLoop.Frame(frame);
    Thread.Sleep(TimeSpan.FromSeconds(frame));
}
PlayerLoop.Quit();
Console.WriteLine("Log written under " + Path.Combine(Application.persistentDataPath, "Log"));

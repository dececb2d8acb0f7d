// The start: sets up what the Unity player would (data folder, server setting, the scene) and runs
// the player loop until the app quits, taking a person's commands on stdin.
using System;
using System.IO;
using System.Threading;
using SFB;
using UnityEngine;

namespace Ivy
{
    public static class Program
    {
        const string Help = "commands: show | set <path> <value> | call <path> <Method> [arg] | file <path> | camera <png> | wait <seconds> | quit";

        public static void Main(string[] args)
        {
            string region = "bg", data = "data", server = "http://127.0.0.1:8765/";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--region") region = args[i + 1];
                else if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--server") server = args[i + 1];
            }
            GameObject app = Start(region, Path.GetFullPath(data), server);
            Console.WriteLine(Help);
            new Thread(() => Read(app)) { IsBackground = true }.Start();
            Player.Run();
        }

        /// <summary>
        /// Points the app at its data folder and server by its own setting, builds the scene and
        /// activates it, as the player does when it loads the scene.
        /// </summary>
        public static GameObject Start(string region, string dataFolder, string serverUrl)
        {
            Application.persistentDataPath = dataFolder;
            // The printer in range has the firmware of the start's region.
            Devices.BluetoothRadio.DefaultCountry = region;
            PlayerPrefs.SetString("serverUrl", serverUrl);
            PlayerPrefs.Save();
            // The update check runs before Init reads the setting.
            Cloud.url = serverUrl;
            GameObject app = Scene.Build(region);
            app.SetActive(true);
            return app;
        }

        static void Read(GameObject app)
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "wait" && words.Length > 1)
                {
                    Thread.Sleep((int)(float.Parse(words[1]) * 1000));
                    continue;
                }
                using (var done = new ManualResetEventSlim())
                {
                    Player.Post(() =>
                    {
                        try
                        {
                            Run(app, words);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("error: " + (e.InnerException ?? e).Message);
                        }
                        done.Set();
                    });
                    done.Wait();
                }
            }
            Player.Post(Application.Quit);
        }

        static void Run(GameObject app, string[] words)
        {
            if (words[0] == "set" || words[0] == "call") words = PathWithSpaces(words);
            string argument = words.Length > 2 ? string.Join(" ", words, 2, words.Length - 2) : null;
            switch (words[0])
            {
                case "show": Console.Write(Scene.Show(app)); break;
                case "set": Scene.Set(Scene.Find(words[1]), argument ?? ""); break;
                case "call": Scene.Call(Scene.Find(words[1]), words[2], words.Length > 3 ? words[3] : null); break;
                case "file": StandaloneFileBrowser.Enqueue(words[1]); break;
                case "camera": WebCamTexture.source = words[1]; break;
                default: Console.WriteLine(Help); break;
            }
        }

        // A path may hold spaces, as a menu's name does: it ends at the first space where it names an object.
        static string[] PathWithSpaces(string[] words)
        {
            string rest = string.Join(" ", words, 1, words.Length - 1);
            int end = rest.IndexOf(' ');
            while (end > 0 && !Exists(rest.Substring(0, end))) end = rest.IndexOf(' ', end + 1);
            if (end < 0) return words;
            string[] tail = rest.Substring(end + 1).Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string[] joined = new string[2 + tail.Length];
            joined[0] = words[0];
            joined[1] = rest.Substring(0, end);
            tail.CopyTo(joined, 2);
            return joined;
        }

        static bool Exists(string path)
        {
            try { Scene.Find(path); return true; } catch (ArgumentException) { return false; }
        }
    }
}

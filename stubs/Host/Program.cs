// The host: does for the plugin what the game and BepInEx's chain loader do. It builds a small
// world, loads the plugin, runs frames and takes the player's keyboard and mouse as typed lines.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string gameDir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            Directory.CreateDirectory(gameDir);
            Paths.GameRootPath = gameDir;
            GameWorld.Output = line => LogSink.Write(line);
            World.Build();
            GameObject manager = LoadPlugins();
            var commands = new Commands(manager);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                try { commands.Run(line); }
                catch (Exception e) { LogSink.Write("[host] error: " + e.Message); }
            }
            UnityEngine.Object.DestroyImmediate(manager);
            LogSink.Write("[host] quit; patched methods left: " + HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Count > 0));
            return 0;
        }

        /// <summary>Adds each [BepInPlugin] class of the plugin's assembly to one object kept for the run.</summary>
        private static GameObject LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            Assembly plugin = Assembly.Load("Quariza.Fixedheim");
            foreach (Type type in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                manager.AddComponent(type);
            return manager;
        }
    }
}

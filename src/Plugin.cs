/*
 * BepInEx entry point. Awake binds the settings before Features.Init runs, Update drives the
 * per-frame ticks (sorting only when enabled), and OnDestroy shuts the features down. Debug writes
 * only when debug logging is switched on.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Quariza.Fixedheim;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "Quariza.Fixedheim";
    public const string Name = "Quariza.Fixedheim";
    public const string Version = "3.5.0";

    internal static Plugin Instance;
    internal static ManualLogSource Log;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        Settings.Bind(Config);
        Features.Init();
        Log.LogInfo(Name + " " + Version + " loaded.");
    }

    private void Update()
    {
        Features.Tick();
        MouseStacks.TickFades();
        if (Features.Sorting) SortFeature.Tick();
        BuildTools.Tick();
    }

    private void OnDestroy()
    {
        Features.Shutdown();
    }

    /// <summary>
    /// The null check lets calls made before Settings.Bind pass silently.
    /// </summary>
    internal static void Debug(string message)
    {
        if (Settings.DebugLogging != null && Settings.DebugLogging.Value) Log.LogInfo("[debug] " + message);
    }
}

// Host example: plays the mod loader's and the game's part for the plug-in (loads it, drives frames, quits); not the game's or the loader's code.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string root = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "host-run");
Paths.SetRoot(Path.Combine(root, "BepInEx"));
Console.WriteLine("Host: loader root " + Paths.BepInExRootPath);

// The loader finds the plug-in class in the built assembly and puts it on a GameObject; Awake runs.
var plugins = Chainloader.LoadPlugins(Assembly.Load("TitanWorlds"));
// The game's UI: notices open as message boxes in its dialog group.
var dialogs = new GameObject("UI Root").AddComponent<UIDialogGroup>();
// Frames: the runtime's Update checks the game version once the game reports it and shows queued notices.
FrameLoop.RunFrames(90);
foreach (UIMessageBox box in dialogs.shown) Console.WriteLine("Host: message box \"" + box.title + "\": " + box.message);

// Quit: the game's quit path runs, then the loader's objects are destroyed (OnDestroy).
Application.quitting += DSPGame.HandleMonoApplicationQuit;
Application.Quit();
foreach (BaseUnityPlugin plugin in plugins) UnityEngine.Object.Destroy(plugin.gameObject);
Console.WriteLine("Host: quit");

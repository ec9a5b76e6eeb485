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

// A profile named by --tw-profile=NAME that the loader's config folder lacks is first saved there
// (as the setup window's profiles tab would), holding the default new-generation settings.
string profileSwitch = Array.Find(args, a => a.StartsWith("--tw-profile="));
if (profileSwitch != null)
{
    string name = profileSwitch.Substring("--tw-profile=".Length).Trim();
    if (!File.Exists(Path.Combine(TitanWorlds.Configuration.ProfileStore.ConfigDirectory, "profiles", name + ".json")))
    {
        var profile = TitanWorlds.Models.P2Profile.CreateNewGeneration(TitanWorlds.Models.PlanetaryLayout.CreatePeripheral());
        profile.Name = name;
        TitanWorlds.Configuration.ProfileStore.WriteProfileFile(profile);
        Console.WriteLine("Host: saved profile " + name);
    }
}

// The new-game screen: opening it runs the plug-in's hook, which adds its launcher and setup window.
var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
var screen = new GameObject("Galaxy select", typeof(RectTransform)).AddComponent<UIGalaxySelect>();
screen.transform.SetParent(canvas.transform, false);
screen.backBtnRect = new GameObject("Back", typeof(RectTransform)).GetComponent<RectTransform>();
screen.backBtnRect.SetParent(screen.transform, false);
screen.startButtonRect = new GameObject("Start", typeof(RectTransform)).GetComponent<RectTransform>();
screen.startButtonRect.SetParent(screen.transform, false);
screen.startButtonText = new GameObject("Start text", typeof(RectTransform)).AddComponent<UnityEngine.UI.Text>();
screen.GoalSetting = new GameObject("Goal setting").AddComponent<UIGoalSetting>();
screen.GoalSetting.gameObject.SetActive(false);
screen.uiCombat = new GameObject("Combat settings").AddComponent<UICombatSettingsDF>();
screen.uiCombat.gameObject.SetActive(false);
screen._Open();
FrameLoop.RunFrames(30);
// The launcher beside Back opens the setup window.
foreach (UnityEngine.UI.Button button in canvas.GetComponentsInChildren<UnityEngine.UI.Button>())
    if (button.GetComponentInChildren<UnityEngine.UI.Text>()?.text == "Titan Worlds") button.onClick.Invoke();
// The game's UI updates the open screen every frame; the window's preview runs after its quiet period.
for (int frame = 0; frame < 60; frame++)
{
    screen._Update();
    FrameLoop.RunFrame();
}
Console.WriteLine("Host: new-game screen open, setup window controls: " + canvas.GetComponentsInChildren<UnityEngine.UI.Button>().Length + " buttons, " + canvas.GetComponentsInChildren<UnityEngine.UI.InputField>().Length + " inputs");
foreach (UnityEngine.UI.Text text in canvas.GetComponentsInChildren<UnityEngine.UI.Text>())
    if (text.text.Contains("system") || text.text.Contains("Preview")) Console.WriteLine("Host:   window shows \"" + text.text.Replace("\n", " ") + "\"");
screen._Close();

// A new game from the seed and star count given (after the folder): the game generates the galaxy through the plug-in's hooks.
string[] numbers = Array.FindAll(args, a => int.TryParse(a, out _));
var desc = new GameDesc { galaxyAlgo = UniverseGen.algoVersion, galaxySeed = numbers.Length > 0 ? int.Parse(numbers[0]) : 1234, starCount = numbers.Length > 1 ? int.Parse(numbers[1]) : 32, resourceMultiplier = 1f, isPeaceMode = true };
GameMain.data = new GameData();
bool started = GameMain.data.NewGame(desc);
Console.WriteLine("Host: new game seed " + desc.galaxySeed + ", " + desc.starCount + " stars: " + (started ? "generated" : "failed"));
if (started)
    foreach (StarData star in GameMain.data.galaxy.stars)
        Console.WriteLine("  " + star.displayName + " (" + star.typeString + "): " + string.Join(", ", Array.ConvertAll(star.planets, p => p.displayName + " r=" + p.realRadius)));

// The star map on the new galaxy: opening it runs the plug-in's finder, badge and roster hooks.
if (started)
{
    // The game's UI root, whose star detail lends its text style to the plug-in's map panels.
    UIRoot ui = new GameObject("UI Root").AddComponent<UIRoot>();
    ui.uiGame = new GameObject("Game UI").AddComponent<UIGame>();
    ui.uiGame.starDetail = new GameObject("Star detail").AddComponent<UIStarDetail>();
    ui.uiGame.starDetail.typeText = new GameObject("Type", typeof(RectTransform)).AddComponent<UnityEngine.UI.Text>();
    var starmap = new GameObject("Starmap", typeof(RectTransform)).AddComponent<UIStarmap>();
    starmap.transform.SetParent(canvas.transform, false);
    starmap.screenCanvas = canvas;
    starmap.starmapScreenUI = new GameObject("Starmap screen", typeof(RectTransform));
    starmap.starmapScreenUI.transform.SetParent(starmap.transform, false);
    starmap._Open();
    starmap._Update();
    starmap._LateUpdate();
    foreach (UnityEngine.UI.Button button in canvas.GetComponentsInChildren<UnityEngine.UI.Button>())
        if (button.name == "Titan Worlds Finder Toggle") button.onClick.Invoke();
    // Typing in the finder's search box lists the matching bodies, 32 to a page.
    var search = Array.Find(canvas.GetComponentsInChildren<UnityEngine.UI.InputField>(), f => f.name == "Search");
    search.text = "Star 1";
    var texts = canvas.GetComponentsInChildren<UnityEngine.UI.Text>();
    Console.WriteLine("Host: star map finder \"" + search.text + "\": " + Array.Find(texts, t => t.text.EndsWith(" matches")).text
        + ", first " + string.Join(", ", Array.ConvertAll(Array.FindAll(texts, t => t.transform.parent.name.StartsWith("Result ") && t.fontSize == 16), t => t.text)[..3])
        + "; size badges on " + Array.FindAll(canvas.GetComponentsInChildren<RectTransform>(), r => r.name == "Titan Worlds starmap badge").Length + " labels");
    starmap._Close();
    starmap._Free();
}

// Save and load it back: the same galaxy must come out of the load.
GameConfig.gameSaveFolder = Path.Combine(root, "saves");
if (started)
{
    string savedHash = TitanWorlds.Plugin.TitanWorldsPlugin.LastSnapshotHash;
    bool saved = GameSave.SaveCurrentGame("host-example");
    bool loaded = saved && GameSave.LoadCurrentGame("host-example");
    Console.WriteLine("Host: saved " + saved + ", loaded " + loaded + ", same galaxy " + (loaded && TitanWorlds.Plugin.TitanWorldsPlugin.LastSnapshotHash == savedHash));
    // Two autosaves: the game's slot rotation moves the first to slot 1, and the plug-in turns the sidecars with it.
    GameSave.AutoSave();
    GameSave.AutoSave();
    Console.WriteLine("Host: autosave files " + string.Join(", ", Array.ConvertAll(Directory.GetFiles(GameConfig.gameSaveFolder, "_autosave_*"), Path.GetFileName)));
}

// Quit: the game's quit path runs, then the loader's objects are destroyed (OnDestroy).
Application.quitting += DSPGame.HandleMonoApplicationQuit;
Application.Quit();
foreach (BaseUnityPlugin plugin in plugins) UnityEngine.Object.Destroy(plugin.gameObject);
Console.WriteLine("Host: quit");

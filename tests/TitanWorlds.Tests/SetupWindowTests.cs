using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TitanWorlds.Plugin;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TitanWorlds.Tests
{
    public class SetupWindowTests
    {
        [Fact]
        public void LauncherOnTheNewGameScreenOpensTheWindowWhosePreviewIsComputed()
        {
            Paths.SetRoot(Path.Combine(TempFolder.Create(), "BepInEx"));
            BaseUnityPlugin plugin = Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
            var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            try
            {
                var screen = new GameObject("Galaxy select", typeof(RectTransform)).AddComponent<UIGalaxySelect>();
                screen.transform.SetParent(canvas.transform, false);
                screen.backBtnRect = new GameObject("Back", typeof(RectTransform)).GetComponent<RectTransform>();
                screen.backBtnRect.SetParent(screen.transform, false);
                screen.startButtonRect = new GameObject("Start", typeof(RectTransform)).GetComponent<RectTransform>();
                screen.startButtonRect.SetParent(screen.transform, false);
                screen.startButtonText = new GameObject("Start text", typeof(RectTransform)).AddComponent<Text>();
                screen.GoalSetting = new GameObject("Goal setting").AddComponent<UIGoalSetting>();
                screen.GoalSetting.gameObject.SetActive(false);
                screen.uiCombat = new GameObject("Combat settings").AddComponent<UICombatSettingsDF>();
                screen.uiCombat.gameObject.SetActive(false);
                screen._Open();

                Button launcher = canvas.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>()?.text == "Titan Worlds");
                launcher.onClick.Invoke();
                for (int frame = 0; frame < 60; frame++) { screen._Update(); FrameLoop.RunFrame(); }

                Assert.Contains(canvas.GetComponentsInChildren<Text>(), text => text.text.StartsWith("● Preview ready"));
                Assert.NotEmpty(canvas.GetComponentsInChildren<InputField>());
                screen._Close();
            }
            finally
            {
                Object.Destroy(canvas.gameObject);
                Object.Destroy(plugin.gameObject);
            }
        }
    }
}

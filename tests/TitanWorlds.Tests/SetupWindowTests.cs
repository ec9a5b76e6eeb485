/*
 * Drives the plug-in's window on the game's new-game screen by pressing buttons, typing into
 * fields and reading text labels. OpenWindow builds the screen with the children and sub-panels it
 * needs, opens it, clicks the Titan Worlds launcher and runs frames. WithWindow adds a BepInEx
 * root in a temp folder, an optional setup step that runs before the plug-in loads, and cleanup.
 * Controls are found by caption, placeholder or shown value, so the tests follow the English
 * labels unless a language is set. Frames run in bursts of sixty wherever a test waits for the
 * preview to catch up.
 */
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
        /// <summary>The new-game screen as the game builds it, opened, with the launcher pressed and a second of frames so the preview runs.</summary>
        internal static UIGalaxySelect OpenWindow(Canvas canvas)
        {
            // The screen is parented under the canvas, so searches that start from the canvas
            // reach the screen's children.
            var screen = new GameObject("Galaxy select", typeof(RectTransform)).AddComponent<UIGalaxySelect>();
            screen.transform.SetParent(canvas.transform, false);
            screen.backBtnRect = new GameObject("Back", typeof(RectTransform)).GetComponent<RectTransform>();
            screen.backBtnRect.SetParent(screen.transform, false);
            screen.startButtonRect = new GameObject("Start", typeof(RectTransform)).GetComponent<RectTransform>();
            screen.startButtonRect.SetParent(screen.transform, false);
            screen.startButtonText = new GameObject("Start text", typeof(RectTransform)).AddComponent<Text>();
            // Goal setting and combat settings start inactive, so a later check of
            // GoalSetting.active shows whether a start was let through.
            screen.GoalSetting = new GameObject("Goal setting").AddComponent<UIGoalSetting>();
            screen.GoalSetting.galaxySelect = screen;
            screen.GoalSetting.gameObject.SetActive(false);
            screen.uiCombat = new GameObject("Combat settings").AddComponent<UICombatSettingsDF>();
            screen.uiCombat.gameObject.SetActive(false);
            screen._Open();

            // Single requires exactly one button labelled Titan Worlds after _Open.
            Button launcher = canvas.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>()?.text == "Titan Worlds");
            launcher.onClick.Invoke();
            for (int frame = 0; frame < 60; frame++) { screen._Update(); FrameLoop.RunFrame(); }
            return screen;
        }

        private static void WithWindow(System.Action<Canvas, UIGalaxySelect> job, System.Action prepare = null)
        {
            Paths.SetRoot(Path.Combine(TempFolder.Create(), "BepInEx"));
            // prepare runs after the root is set and before the plug-in loads, so any files it
            // writes exist when the plug-in starts.
            prepare?.Invoke();
            BaseUnityPlugin plugin = Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
            var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            try
            {
                UIGalaxySelect screen = OpenWindow(canvas);
                job(canvas, screen);
                // _Close runs only when the job finishes; the finally block still removes the
                // world data, the canvas and the plug-in.
                screen._Close();
            }
            finally
            {
                GameMain.data = null;
                Object.Destroy(canvas.gameObject);
                Object.Destroy(plugin.gameObject);
            }
        }

        [Fact]
        public void LauncherOnTheNewGameScreenOpensTheWindowWhosePreviewIsComputed()
        {
            WithWindow((canvas, screen) =>
            {
                // The status line starts with the ready marker once the sixty frames in OpenWindow
                // have run.
                Assert.Contains(canvas.GetComponentsInChildren<Text>(), text => text.text.StartsWith("● Preview ready"));
                Assert.NotEmpty(canvas.GetComponentsInChildren<InputField>());
            });
        }

        [Fact]
        public void StartingFromTheWindowHandsThePreviewedDescriptorToGoalSelectionAndOnToTheNewGame()
        {
            WithWindow((canvas, screen) =>
            {
                // The hash is taken from the preview before start, and the started game must
                // produce the same hash.
                string previewed = TitanWorldsPlugin.LastSnapshotHash;
                canvas.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>()?.text == "Start new game ▶").onClick.Invoke();
                Assert.True(screen.GoalSetting.active);
                GameDesc handed = screen.GoalSetting.gameDesc;
                screen.GoalSetting.OnGoalButtonClick(0);
                Assert.Equal("NewGame", TitanWorldsPlugin.LastContext);
                // This checks the same reference, not only equal values: the descriptor handed to
                // goal selection is the one the game keeps.
                Assert.Same(handed, GameMain.data.gameDesc);
                Assert.Equal(handed.starCount, GameMain.data.galaxy.starCount);
                Assert.Equal(previewed, TitanWorldsPlugin.LastSnapshotHash);
            });
        }

        private static void Type(InputField field, string text)
        {
            // The text is set between activation and deactivation, as typing into a focused field
            // would do.
            field.ActivateInputField();
            field.text = text;
            field.DeactivateInputField();
        }

        /// <summary>
        /// Matches a label's whole text exactly.
        /// </summary>
        private static bool Shows(Canvas canvas, string text) => canvas.GetComponentsInChildren<Text>().Any(label => label.text == text);

        [Theory]
        [InlineData(1033, "Stars in galaxy requires a whole number from 20 to 80.", "Start new game ▶")]
        [InlineData(2052, "星系中恒星：请输入 20–80 的整数。", "开始新游戏 ▶")]
        public void TypedStarCountEditsTheDraftAndAnOutOfRangeOneShowsItsMessageAndBlocksStart(int language, string message, string start)
        {
            // 1033 and 2052 are the LCIDs for US English and Simplified Chinese, and the expected
            // message and start caption follow them. 1033 is restored in finally so later tests
            // see English labels.
            Localization.CurrentLanguageLCID = language;
            try
            {
                WithWindow((canvas, screen) =>
                {
                    // The star count field is found by its shown value of 64. Typing 99, which is
                    // outside 20 to 80, shows the message and disables start at once, without
                    // running frames.
                    Type(canvas.GetComponentsInChildren<InputField>().Single(field => field.text == "64"), "99");
                    Assert.True(Shows(canvas, message));
                    Assert.False(canvas.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>()?.text == start).interactable);

                    Type(canvas.GetComponentsInChildren<InputField>().Single(field => field.text == "99"), "40");
                    // After the valid 40, frames run before the message is checked as gone and
                    // start is pressed; the goal panel's descriptor then carries 40.
                    for (int frame = 0; frame < 60; frame++) { screen._Update(); FrameLoop.RunFrame(); }
                    Assert.False(Shows(canvas, message));
                    canvas.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>()?.text == start).onClick.Invoke();
                    Assert.Equal(40, screen.GoalSetting.gameDesc.starCount);
                });
            }
            finally { Localization.CurrentLanguageLCID = 1033; }
        }

        [Fact]
        public void FixedPrimaryCountRedrawsAsOneCountFieldAndEveryOuterSystemInThePreviewHasThatManyAsTypedOrStepped()
        {
            WithWindow((canvas, screen) =>
            {
                Press(canvas, "Expert");
                Press(canvas, "More planets");
                // The panel is found by object name and looked up afresh each time, because
                // choosing Fixed count redraws it.
                Transform Primaries() => canvas.GetComponentsInChildren<Transform>().First(t => t.name == "outside.planetary.primaries.");
                Primaries().GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>()?.text == "Fixed count").onClick.Invoke();
                Assert.Contains(Primaries().GetComponentsInChildren<Text>(), t => t.text == "Count");
                void ExpectOuterSystemsWith(int count)
                {
                    for (int frame = 0; frame < 60; frame++) { screen._Update(); FrameLoop.RunFrame(); }
                    // Collects labels that start with 'Rocky ' and sit under an object named Row,
                    // skipping the first, which leaves the outer systems. Each row's rocky and
                    // giant counts must add up to count, so 'Rocky 2 · Giants 1' passes for 3.
                    string[] outer = canvas.GetComponentsInChildren<Text>().Where(t => t.text.StartsWith("Rocky ") && t.transform.parent.name == "Row").Skip(1).Select(t => t.text).ToArray();
                    Assert.NotEmpty(outer);
                    Assert.All(outer, row =>
                    {
                        var counts = System.Text.RegularExpressions.Regex.Match(row, @"^Rocky (\d+) · Giants (\d+)");
                        Assert.Equal(count, int.Parse(counts.Groups[1].Value) + int.Parse(counts.Groups[2].Value));
                    });
                }
                Type(Primaries().GetComponentInChildren<InputField>(), "3");
                ExpectOuterSystemsWith(3);
                // The + stepper raises the typed 3 to 4.
                Primaries().GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>()?.text == "+").onClick.Invoke();
                ExpectOuterSystemsWith(4);
            });
        }

        [Fact]
        public void LocatingTheLargestRockyWorldOpensItsSystemWithThatBodyRowMarkedAsTarget()
        {
            WithWindow((canvas, screen) =>
            {
                Press(canvas, "Large worlds");
                for (int frame = 0; frame < 60; frame++) { screen._Update(); FrameLoop.RunFrame(); }
                // Frames run before Locate so the preview reflects Large worlds, and the target
                // marker then appears in the system that opens.
                Press(canvas, "Locate");
                Assert.Contains(canvas.GetComponentsInChildren<Text>(), text => text.text == "★ Target");
            });
        }

        /// <summary>
        /// Uses First, not Single: when several buttons share a label, the first in hierarchy order
        /// is pressed, and a missing label throws.
        /// </summary>
        internal static void Press(Canvas canvas, string label) =>
            canvas.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>()?.text == label).onClick.Invoke();

        [Fact]
        public void SeedHunterStopsOnTheFirstMatchingSeedOrWhenCancelled()
        {
            WithWindow((canvas, screen) =>
            {
                Press(canvas, "▸ Seed hunter");
                Press(canvas, "Starting system");
                Press(canvas, "Ocean");
                Press(canvas, "Hunt seed");
                // The loop ends as soon as Stop is gone, gives up after 600 frames, and then
                // asserts that the hunt ended.
                for (int frame = 0; frame < 600 && Shows(canvas, "Stop"); frame++) { screen._Update(); FrameLoop.RunFrame(); }
                Assert.False(Shows(canvas, "Stop"));
                Assert.DoesNotContain(canvas.GetComponentsInChildren<InputField>(), field => field.text == "1");
                for (int frame = 0; frame < 60; frame++) { screen._Update(); FrameLoop.RunFrame(); }

                // The second hunt is stopped after a single update, and the status then reports
                // the stop.
                Press(canvas, "Reset");
                Press(canvas, "Black hole");
                Press(canvas, "Hunt seed");
                screen._Update();
                Press(canvas, "Stop");
                Assert.Contains(canvas.GetComponentsInChildren<Text>(), label => label.text.StartsWith("Hunt stopped after "));
            });
        }

        [Fact]
        public void ProfilesTabSavesADraftLoadsItBackAndDeletesItInTheConfigFolder()
        {
            WithWindow((canvas, screen) =>
            {
                // Profile files are expected in the user-profiles folder under the config
                // directory.
                string folder = Path.Combine(TitanWorlds.Configuration.ProfileStore.ConfigDirectory, "user-profiles");
                Press(canvas, "Profiles");
                Type(canvas.GetComponentsInChildren<InputField>().Single(field => (field.placeholder as Text)?.text == "Profile name"), "Alpha");
                Press(canvas, "Save as");
                Assert.Single(Directory.GetFiles(folder));

                Press(canvas, "← Back to editor");
                // Changing the star count to 40 before loading shows that the load restores the
                // saved 64.
                Type(canvas.GetComponentsInChildren<InputField>().Single(field => field.text == "64"), "40");
                Press(canvas, "Profiles");
                Press(canvas, "Alpha");
                Press(canvas, "Load into current draft");
                Press(canvas, "Confirm");
                Press(canvas, "← Back to editor");
                Assert.Contains(canvas.GetComponentsInChildren<InputField>(), field => field.text == "64");

                Press(canvas, "Profiles");
                // No profile is pressed before Delete; since Alpha is the only one, the folder
                // must end up empty.
                Press(canvas, "Delete");
                Press(canvas, "Confirm");
                Assert.Empty(Directory.GetFiles(folder));
            });
        }

        [Fact]
        public void LegacyGlobalProfileBlocksTheGamesOwnStartUntilIgnoredInTheWindow()
        {
            WithWindow((canvas, screen) =>
            {
                // prepare wrote and selected the profile Old before the plug-in loaded, so the
                // window opens with the notice.
                Assert.True(Shows(canvas, "Old profile selection"));
                Press(canvas, "Close");
                // ApplySetting is the game's own start, and while the old selection stands it does
                // not open goal setting.
                screen.ApplySetting();
                Assert.False(screen.GoalSetting.active);

                Press(canvas, "Titan Worlds");
                // Ignoring the old selection for this game removes the notice and lets the next
                // ApplySetting open goal setting.
                Press(canvas, "Ignore old selection for this game");
                Assert.False(Shows(canvas, "Old profile selection"));
                Press(canvas, "Close");
                screen.ApplySetting();
                Assert.True(screen.GoalSetting.active);
            }, () =>
            {
                TitanWorlds.Configuration.ProfileStore.WriteProfileFile(new TitanWorlds.Models.P2Profile { Name = "Old" });
                TitanWorlds.Configuration.ProfileStore.SelectProfile("Old");
            });
        }

        [Fact]
        public void PreviewListsTheSystemsAFilterNarrowsThemAndOneShowsItsDetail()
        {
            WithWindow((canvas, screen) =>
            {
                Press(canvas, "Browse systems ↓");
                // Rows are buttons whose caption starts with # and ends with ›, and the default
                // draft lists 64 of them.
                System.Func<string[]> rows = () => canvas.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<Text>()?.text).Where(t => t != null && t.StartsWith("#") && t.EndsWith("›")).ToArray();
                Assert.Equal(64, rows().Length);
                Press(canvas, "Rocky ≥3×");
                Assert.Empty(rows());
                Assert.True(Shows(canvas, "No systems match this filter."));
                Press(canvas, "All");
                // Pressing the third row opens the detail view, counted as 3 of 64.
                Press(canvas, rows()[2]);
                Assert.True(Shows(canvas, "System detail · 3 / 64"));
                Assert.Contains(canvas.GetComponentsInChildren<Text>(), label => label.text.StartsWith("System #3 · "));
            });
        }
    }
}

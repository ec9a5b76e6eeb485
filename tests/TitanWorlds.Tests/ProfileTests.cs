/*
 * Covers saving, loading, listing and deleting named user profiles with revision checks. It also
 * covers the error kinds of the profile JSON parser, and choosing a profile with the --tw-profile
 * switch instead of the stored selection. Each test works in a folder from TempFolder.Create.
 */
using System;
using System.IO;
using BepInEx;
using TitanWorlds.Configuration;
using TitanWorlds.Models;
using Xunit;

namespace TitanWorlds.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void UserProfileSavesLoadsAndDeletesAndRefusesAStaleRevision()
        {
            var store = new UserProfileStore(Path.Combine(TempFolder.Create(), "user-profiles"));
            NewGameSettings settings = NewGameSettings.CreateNewGeneration();
            settings.Seed = 4242;
            settings.StarCount = 48;

            // The revision read right after saving is the token that a later Save or Delete must
            // present.
            store.Save("Big worlds", settings);
            UserProfileRevision revision = store.GetRevision("Big worlds");
            NewGameSettings loaded = store.Load("Big worlds");

            Assert.Equal(new[] { "Big worlds" }, store.List());
            Assert.Equal(4242, loaded.Seed);
            Assert.Equal(48, loaded.StarCount);
            // Comparing the serialized forms checks that every field round-trips, not only the
            // seed and star count.
            Assert.Equal(UserProfileJson.Serialize(settings), UserProfileJson.Serialize(loaded));

            settings.Seed = 7;
            // Saving with the current revision succeeds and makes that revision stale. Deleting
            // with the stale revision then throws, while a freshly read revision works.
            store.Save("Big worlds", settings, revision);
            Assert.Throws<UserProfileChangedException>(() => store.Delete("Big worlds", revision));
            store.Delete("Big worlds", store.GetRevision("Big worlds"));
            Assert.Empty(store.List());
            // COM1 is a reserved device name on Windows, and the store refuses it as a profile
            // name.
            Assert.Throws<ArgumentException>(() => store.Save("COM1", settings));
        }

        [Fact]
        public void MalformedProfilesAreRefusedWithTheirError()
        {
            string valid = UserProfileJson.Serialize(NewGameSettings.CreateNewGeneration());

            Assert.Equal(UserProfileFormatError.Empty, Assert.Throws<UserProfileFormatException>(() => UserProfileJson.Parse("  ")).Error);
            // Dropping the last character cuts the JSON short, and Insert at index 1 adds a field
            // right after the opening brace.
            Assert.Equal(UserProfileFormatError.MalformedJson, Assert.Throws<UserProfileFormatException>(() => UserProfileJson.Parse(valid.Substring(0, valid.Length - 1))).Error);
            Assert.Equal(UserProfileFormatError.WrongSchema, Assert.Throws<UserProfileFormatException>(() => UserProfileJson.Parse("{\"schema\":\"other\"}")).Error);
            Assert.Equal(UserProfileFormatError.UnknownField, Assert.Throws<UserProfileFormatException>(() => UserProfileJson.Parse(valid.Insert(1, "\"extra\":1,"))).Error);
        }

        [Fact]
        public void CommandLineSwitchSelectsTheNamedProfile()
        {
            string root = TempFolder.Create();
            Paths.SetRoot(root);
            P2Profile profile = P2Profile.CreateNewGeneration();
            profile.Name = "Big";
            ProfileStore.WriteProfileFile(profile);
            // The stored selection names a profile that was never written, so falling back to it
            // fails.
            ProfileStore.SelectProfile("Other");

            // The switch value is trimmed, so ' Big ' finds Big, and it wins over the stored
            // selection. Other arguments, such as the program name, are passed over.
            Assert.True(ProfileStore.TryGetSelected(ProfileStore.ConfigDirectory, new[] { "game.exe", "--tw-profile= Big " }, out P2Profile selected, out string error), error);
            Assert.Equal("Big", selected.Name);
            // The value none returns false with a null error, so declining a profile is not a
            // failure. A repeated switch, or a stored profile that does not exist, returns false
            // with a message.
            Assert.False(ProfileStore.TryGetSelected(ProfileStore.ConfigDirectory, new[] { "--tw-profile=none" }, out selected, out error));
            Assert.Null(error);
            Assert.False(ProfileStore.TryGetSelected(ProfileStore.ConfigDirectory, new[] { "--tw-profile=Big", "--tw-profile=Big" }, out selected, out error));
            Assert.Contains("more than once", error);
            Assert.False(ProfileStore.TryGetSelected(ProfileStore.ConfigDirectory, new string[0], out selected, out error));
            Assert.Contains("'Other' is missing", error);
        }
    }
}

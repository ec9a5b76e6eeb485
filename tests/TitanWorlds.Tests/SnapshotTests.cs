/*
 * Checks the galaxy snapshot writer and validator against one small hand-built snapshot.
 * Snapshot() builds a new object on every call, so each case can break its own copy without
 * affecting the next. The first test writes the snapshot twice and compares the text, the hash and
 * a few parsed fields. The second breaks one rule at a time and checks the data path the validator
 * reports.
 */
using TitanWorlds.Diagnostics;
using TitanWorlds.Models;
using TitanWorlds.Validation;
using Xunit;

namespace TitanWorlds.Tests
{
    public class SnapshotTests
    {
        private static GalaxySnapshot Snapshot() => new GalaxySnapshot
        {
            Input = new GenerationInput
            {
                AlgorithmVersion = 20200101, Seed = 1234, RequestedStarCount = 2, ResourceMultiplier = 1.0,
                EffectiveThemeIds = new[] { 1, 2, 3 }, CreationVersion = "0.10.33.27026",
                Combat = new CombatSnapshot { Aggressiveness = 0.5 },
            },
            StarCount = 2,
            Stars = new[] { new StarSnapshot { Id = 1, Type = "MainSeqStar", SpectralType = "G", Mass = 1.1 }, null },
        };

        [Fact]
        public void SnapshotJsonAndHashAreTheSameEveryTime()
        {
            string first = SnapshotJson.WriteSnapshot(Snapshot());
            string second = SnapshotJson.WriteSnapshot(Snapshot());

            Assert.Equal(first, second);
            Assert.Equal(SnapshotJson.Hash(first), SnapshotJson.Hash(second));
            // The hash is expected to be a 64-character string.
            Assert.Equal(64, SnapshotJson.Hash(first).Length);
            JsonValue parsed = JsonValue.Parse(first);
            Assert.Equal(1234, parsed.Get("input").Get("seed").AsInt());
            Assert.Empty(parsed.Get("stars").AsArray()[1].Members);
            Assert.StartsWith("{\"schema\":\"titanworlds-p1-snapshot-v1\",\"schemaVersion\":1,", first);
        }

        [Fact]
        public void ValidatorRefusesABrokenSnapshotWithItsDataPath()
        {
            GalaxySnapshot broken = Snapshot();
            // Dropping the null star leaves one entry against a StarCount of 2, and the error is
            // reported on the stars path itself.
            broken.Stars = new[] { broken.Stars[0] };
            Assert.Equal("stars", Assert.Throws<TitanWorldsGenerationException>(() => GalaxyValidator.Validate(broken)).DataPath);

            broken = Snapshot();
            broken.Input.EffectiveThemeIds = new[] { 3, 5, 3 };
            Assert.Equal("input.effectiveThemeIds", Assert.Throws<TitanWorldsGenerationException>(() => GalaxyValidator.Validate(broken)).DataPath);

            broken = Snapshot();
            // The valid snapshot has id 1 at index 0, so id 2 there no longer matches its index.
            broken.Stars[0].Id = 2;
            var error = Assert.Throws<TitanWorldsGenerationException>(() => GalaxyValidator.Validate(broken));
            Assert.Equal("stars[0].id/index", error.DataPath);
        }
    }
}

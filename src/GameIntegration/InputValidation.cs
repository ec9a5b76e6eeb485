/*
 * Checks a generation request and the game's theme tables before generation starts. Each failure
 * throws TitanWorldsGenerationException with a category (Input or Precondition), the offending
 * field and a message. On success, a copy of the theme order is stored as the effective theme
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.GameIntegration;

public static class InputValidation
{
    public static void Validate(GenerationInput input)
    {
        if (input == null) throw new TitanWorldsGenerationException("Input", "gameDesc", "generation descriptor is missing.");
        if (input.AlgorithmVersion < 20200101 || input.AlgorithmVersion > 20591231)
            throw new TitanWorldsGenerationException("Input", "input.algorithmVersion", $"algorithm version {input.AlgorithmVersion} is outside the vanilla accepted range.");
        // Every other int value is accepted, negative seeds included.
        if (input.Seed == int.MinValue) throw new TitanWorldsGenerationException("Input", "input.seed", "int.MinValue cannot be negated by the vanilla random generator.");
        if (input.RequestedStarCount <= 0 || input.RequestedStarCount > 255)
            throw new TitanWorldsGenerationException("Input", "input.requestedStarCount", "star count is outside the vanilla astro-id capacity.");
        // NaN fails every comparison, so it has to be tested on its own before the positive check.
        if (double.IsNaN(input.ResourceMultiplier) || double.IsInfinity(input.ResourceMultiplier) || input.ResourceMultiplier <= 0d)
            throw new TitanWorldsGenerationException("Input", "input.resourceMultiplier", "resource multiplier must be a finite positive number.");
        if (input.CreationVersion == null) throw new TitanWorldsGenerationException("Input", "input.creationVersion", "creation version is missing.");
        if (LDB.themes == null || LDB.themes.Length == 0)
            throw new TitanWorldsGenerationException("Precondition", "themes", "the vanilla theme database is not ready.");
        var order = ThemeProto.themeIds;
        // The order must hold exactly as many ids as the theme database.
        if (order == null || order.Length == 0 || order.Length != LDB.themes.Length)
            throw new TitanWorldsGenerationException("Precondition", "themes", "the vanilla theme order is not initialized consistently with the database.");
        var seen = new HashSet<int>();
        foreach (var id in order)
        {
            // The set rejects duplicates here and later tells whether a requested id belongs to
            // the order.
            if (id <= 0 || !seen.Add(id)) throw new TitanWorldsGenerationException("Precondition", "themes", "the vanilla theme order contains an invalid or duplicate id.");
        }
        // Cloned, so writes to the input's array never reach ThemeProto.themeIds.
        input.EffectiveThemeIds = (int[])order.Clone();
        // Null means no saved restriction. Repeated requested ids are allowed, since each is
        // checked only for membership.
        if (input.RequestedThemeIds != null)
        {
            if (input.RequestedThemeIds.Length == 0)
                throw new TitanWorldsGenerationException("Input", "input.requestedThemeIds", "a saved theme set cannot be empty; vanilla would generate no theme candidates.");
            foreach (var id in input.RequestedThemeIds)
            {
                if (id <= 0 || LDB.themes.Select(id) == null)
                    throw new TitanWorldsGenerationException("Input", "input.requestedThemeIds", $"saved theme id {id} is not present in the current theme database.");
                if (!seen.Contains(id))
                    throw new TitanWorldsGenerationException("Input", "input.requestedThemeIds", $"saved theme id {id} is outside the current theme order.");
            }
        }
        // Combat settings are checked last, after EffectiveThemeIds has already been assigned.
        GalaxyValidator.ValidateCombat(input.Combat, "Input", "combat setting must be finite.");
    }
}

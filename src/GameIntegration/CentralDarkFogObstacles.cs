/*
 * Rewrites the IL of eight Dark Fog sail, realization, engagement and visibility methods. For a
 * star in a central multi-star group, their obstacle scans, position steps and line-of-sight tests
 * then use each member star's current and next position and radii instead of the star's single
 * astro record. Install registers Transform on each method, and Transform picks a patcher by
 * method name. Each patcher checks local slot types, finds anchor instructions with Find, and only
 * then splices in calls to the static helpers below. Every helper goes through TryGetUpdated,
 * which moves the group's shared kinematics to the current game tick before any member position is
 * read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration;

// Keeps Dark Fog movement clear of every member of a central star group rather than its barycentre.
internal static class CentralDarkFogObstacles
{
    /// <summary>
    /// Length of one tick in seconds. The same double is matched as an IL operand beside position
    /// integration, and the helpers use it to undo one tick of velocity. The 60d factors turn a
    /// one-tick displacement back into a velocity, so a step of 2 units becomes 120.
    /// </summary>
    private const double TickDuration = 1d / 60d;
    /// <summary>
    /// Extra gap added beyond a member's radius wherever a point is pushed out of it.
    /// </summary>
    private const double SurfaceSkin = 0.5;
    /// <summary>
    /// Chooses, per patched sail method, where the host StarData comes from, which keep-outside
    /// helper is spliced in and which instruction pattern marks the movement write.
    /// </summary>
    private enum SailKind
    {
        Relay,
        Carrier,
        Tinder,
        Unit
    }

    /// <summary>
    /// Local variable slot numbers for one patched method. ExpectLocal checks each one against its
    /// type before any instruction is changed. ForwardType records whether the heading local is
    /// Vector3 or VectorLF3, so the refresh call knows whether to widen it.
    /// </summary>
    private readonly struct SailLocals
    {
        internal readonly SailKind Kind;
        internal readonly Type ForwardType;
        /// <summary>
        /// Slot of the int local that holds the host astro id. Tinder passes -1, and
        /// ReplaceAstroRead then reads astroId from the StarData in slot 19 instead.
        /// </summary>
        internal readonly int HostId;
        internal readonly int Position;
        internal readonly int Forward;
        internal readonly int Margin;
        internal readonly int Candidate;
        internal readonly int Nearest;
        internal readonly int Obstacle;

        internal SailLocals(SailKind kind, Type forwardType, int hostId,
            int position, int forward, int margin, int candidate, int nearest, int obstacle)
        {
            Kind = kind;
            ForwardType = forwardType;
            HostId = hostId;
            Position = position;
            Forward = forward;
            Margin = margin;
            Candidate = candidate;
            Nearest = nearest;
            Obstacle = obstacle;
        }
    }

    /// <summary>
    /// Sets Transform as transpiler on every target and also adds CheckMemberVisibility as a prefix
    /// on CheckVisible. Each overload is picked by its full parameter list. The return value is the
    /// number of methods patched: four sail or realization methods, two seek methods, CheckVisible
    /// and the lancer engagement.
    /// </summary>
    internal static int Install(Harmony harmony)
    {
        var transform = PatchHelpers.Hook(typeof(CentralDarkFogObstacles), nameof(Transform));
        var astros = typeof(AstroData[]);
        var enemyReference = typeof(EnemyData).MakeByRefType();
        var animReference = typeof(AnimData).MakeByRefType();

        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(DFRelayComponent), nameof(DFRelayComponent.RelaySailLogic),
                typeof(SpaceSector), astros, astros, enemyReference, animReference, typeof(bool)),
            transpiler: transform);
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(DFRelayComponent), nameof(DFRelayComponent.CarrierSailLogic),
                typeof(long), astros, astros), transpiler: transform);
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(DFTinderComponent), nameof(DFTinderComponent.TinderSailLogic),
                typeof(SpaceSector), astros, astros, enemyReference, animReference), transpiler: transform);
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(DFRelayComponent), nameof(DFRelayComponent.SetCarrierRealized),
                typeof(bool), typeof(SpaceSector), typeof(int), astros), transpiler: transform);

        // Both seek methods share one signature here, and Transform tells them apart by name.
        foreach (var name in new[]
        {
            nameof(EnemyUnitComponent.SeekToHive_Space), nameof(EnemyUnitComponent.SeekToTargetPoint_Space)
        })
        {
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(EnemyUnitComponent), name,
                typeof(SpaceSector), typeof(EnemyDFHiveSystem), enemyReference, typeof(PrefabDesc)), transpiler: transform);
        }

        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(EnemyUnitComponent), nameof(EnemyUnitComponent.CheckVisible),
                typeof(StarData), typeof(SpaceSector), typeof(VectorLF3).MakeByRefType(),
                typeof(VectorLF3).MakeByRefType(), typeof(int)),
            PatchHelpers.Hook(typeof(CentralDarkFogObstacles), nameof(CheckMemberVisibility)), transpiler: transform);
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(EnemyUnitComponent), nameof(EnemyUnitComponent.RunBehavior_Engage_SLancer),
                typeof(SpaceSector), typeof(EnemyDFHiveSystem), enemyReference), transpiler: transform);
        return 8;
    }

    /// <summary>
    /// Harmony supplies the target method and an ILGenerator. The method name picks the patcher,
    /// and each sail case passes that method's own slot layout. An unlisted name throws, so this
    /// transpiler cannot silently run on a method it has no layout for.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod, ILGenerator generator)
    {
        var code = new List<CodeInstruction>(instructions);
        switch (__originalMethod.Name)
        {
            case nameof(DFRelayComponent.RelaySailLogic):
                PatchSail(code, __originalMethod, generator, new SailLocals(SailKind.Relay,
                    typeof(VectorLF3), 2, 11, 15, 27, 41, 23, 47));
                break;
            case nameof(DFRelayComponent.CarrierSailLogic):
                PatchSail(code, __originalMethod, generator, new SailLocals(SailKind.Carrier,
                    typeof(Vector3), 37, 26, 33, 53, 54, 49, 60));
                break;
            case nameof(DFTinderComponent.TinderSailLogic):
                PatchSail(code, __originalMethod, generator, new SailLocals(SailKind.Tinder,
                    typeof(Vector3), -1, 10, 9, 35, 36, 31, 42));
                break;
            case nameof(DFRelayComponent.SetCarrierRealized):
                PatchRealization(code, __originalMethod);
                break;
            case nameof(EnemyUnitComponent.SeekToHive_Space):
                PatchSail(code, __originalMethod, generator, new SailLocals(SailKind.Unit,
                    typeof(Vector3), 14, 6, 11, 29, 30, 25, 36));
                break;
            case nameof(EnemyUnitComponent.SeekToTargetPoint_Space):
                PatchSail(code, __originalMethod, generator, new SailLocals(SailKind.Unit,
                    typeof(VectorLF3), 15, 6, 12, 35, 36, 31, 42));
                break;
            case nameof(EnemyUnitComponent.CheckVisible):
                PatchVisibility(code, __originalMethod);
                break;
            case nameof(EnemyUnitComponent.RunBehavior_Engage_SLancer):
                PatchEngagement(code, __originalMethod);
                break;
            default:
                throw new InvalidOperationException("Unexpected Dark Fog obstacle method " + __originalMethod.Name);
        }
        return code;
    }

    /// <summary>
    /// Finds five anchors: the store of the lookahead margin, the scan loop's reads of a
    /// candidate's uRadius and uPos, the read of the chosen obstacle into its ref local, and the
    /// movement point from FindMovement. If they do not appear in exactly that order, patching
    /// stops before any edit.
    /// </summary>
    private static void PatchSail(List<CodeInstruction> code, MethodBase target,
        ILGenerator generator, SailLocals slots)
    {
        ExpectLocal(target, slots.Position, typeof(VectorLF3));
        ExpectLocal(target, slots.Forward, slots.ForwardType);
        ExpectLocal(target, slots.Margin, typeof(float));
        ExpectLocal(target, slots.Candidate, typeof(int));
        ExpectLocal(target, slots.Nearest, typeof(int));
        ExpectLocal(target, slots.Obstacle, typeof(AstroData).MakeByRefType());
        if (slots.Kind == SailKind.Tinder) ExpectLocal(target, 19, typeof(StarData));
        else if (slots.Kind == SailKind.Unit) ExpectLocal(target, 5, typeof(StarData));
        else ExpectLocal(target, slots.HostId, typeof(int));

        // The 5000 constant sits four instructions before the margin store in carrier and unit
        // bodies, and three before it in relay and tinder bodies.
        int lookaheadOffset = slots.Kind == SailKind.Carrier || slots.Kind == SailKind.Unit ? 4 : 3;
        var lookahead = Find(code, target, "5000-unit lookahead", (i) =>
            PatchHelpers.StoresLocal(code[i], slots.Margin)
                && PatchHelpers.IsFloat(code[i - lookaheadOffset], 5000f));
        var astroRadius = PatchHelpers.DeclaredField(typeof(AstroData), nameof(AstroData.uRadius));
        var astroPos = PatchHelpers.DeclaredField(typeof(AstroData), nameof(AstroData.uPos));
        var radiusRead = Find(code, target, "scanned obstacle radius", (i) =>
            AstroAddress(code, i, slots.Candidate) && code[i + 1].LoadsField(astroRadius));
        var positionRead = Find(code, target, "scanned obstacle position", (i) =>
            AstroAddress(code, i, slots.Candidate) && code[i + 1].LoadsField(astroPos));
        var nearestRead = Find(code, target, "selected steering obstacle", (i) =>
            AstroAddress(code, i, slots.Nearest) && PatchHelpers.StoresLocal(code[i + 1], slots.Obstacle));
        int movement = FindMovement(code, target, slots.Kind);
        if (lookahead >= radiusRead || radiusRead >= positionRead || positionRead >= nearestRead || nearestRead >= movement)
            throw Missing(target, "native scan and movement order");

        // Edits run from the highest index to the lowest: first the movement call, then the read
        // replacements from nearestRead back to radiusRead, then the refresh after the lookahead.
        // An insertion only shifts instructions after it, so the indices found above stay valid
        // for the edits still to come.
        var prepare = new List<CodeInstruction>();
        // Every keep-outside helper takes the host StarData first, so AddHost pushes it before the
        // kind-specific arguments.
        AddHost(prepare, slots.Kind);
        switch (slots.Kind)
        {
            case SailKind.Carrier:
                // Passes the carrier's upos field by reference as the step end and the position
                // local by value as the step start, so only upos can be moved.
                ExpectLocal(target, 7, typeof(DFCarrierData).MakeByRefType());
                prepare.Add(LoadLocal(7));
                prepare.Add(new CodeInstruction(OpCodes.Ldflda,
                    PatchHelpers.DeclaredField(typeof(DFCarrierData), nameof(DFCarrierData.upos))));
                prepare.Add(LoadLocal(slots.Position));
                prepare.Add(new CodeInstruction(OpCodes.Call, Own(nameof(KeepCarrierOutside))));
                break;
            case SailKind.Unit:
                // The unit's velocity is passed by reference so KeepAssaultOutside can recompute
                // it from the corrected end.
                ExpectLocal(target, 2, typeof(Vector3).MakeByRefType());
                prepare.Add(LoadLocal(2));
                prepare.Add(LoadAddress(slots.Position));
                prepare.Add(new CodeInstruction(OpCodes.Call, Own(nameof(KeepAssaultOutside))));
                break;
            case SailKind.Relay:
            case SailKind.Tinder:
                // Argument 4 fills the ref EnemyData parameter. For a relay, the position local is
                // the step end and enemy.vel is read. For a tinder, the same local is the step
                // start and enemy.pos is moved.
                prepare.Add(new CodeInstruction(OpCodes.Ldarg_S, (byte)4));
                prepare.Add(LoadAddress(slots.Position));
                prepare.Add(new CodeInstruction(OpCodes.Call, Own(slots.Kind == SailKind.Tinder
                    ? nameof(KeepTinderOutside) : nameof(KeepRelayOutside))));
                break;
        }
        InsertBefore(code, movement, prepare);

        // New local holding the per-scan steering record. ReadSteeringObstacle receives its
        // address, so the reference it returns points into this local.
        var steeringStar = generator.DeclareLocal(typeof(SteeringStar));
        ReplaceAstroRead(code, nearestRead, slots.HostId, steeringStar);
        ReplaceAstroRead(code, positionRead, slots.HostId, steeringStar);
        ReplaceAstroRead(code, radiusRead, slots.HostId, steeringStar);
        // PrepareSteeringStar runs right after each margin store, so the record matches the
        // position, heading and margin the game's scan is about to use.
        var refresh = new List<CodeInstruction>();
        AddHost(refresh, slots.Kind);
        refresh.Add(LoadLocal(slots.Position));
        refresh.Add(LoadLocal(slots.Forward));
        // Vector3 forward locals are widened through VectorLF3's implicit conversion to match
        // PrepareSteeringStar's parameter.
        if (slots.ForwardType == typeof(Vector3))
            refresh.Add(new CodeInstruction(OpCodes.Call,
                PatchHelpers.DeclaredMethod(typeof(VectorLF3), "op_Implicit", typeof(Vector3))));
        refresh.Add(LoadLocal(slots.Margin));
        refresh.Add(new CodeInstruction(OpCodes.Call, Own(nameof(PrepareSteeringStar))));
        refresh.Add(new CodeInstruction(OpCodes.Stloc, steeringStar));
        InsertBefore(code, lookahead + 1, refresh);
    }

    /// <summary>
    /// Returns the index before which the keep-outside call is spliced, found from the instruction
    /// pattern of each kind's position write.
    /// </summary>
    private static int FindMovement(List<CodeInstruction> code, MethodBase target, SailKind kind)
    {
        if (kind == SailKind.Unit)
        {
            var zField = PatchHelpers.DeclaredField(typeof(VectorLF3), nameof(VectorLF3.z));
            // For units this is the instruction just after a z store computed as an add of a
            // product with TickDuration, so the position has already moved this tick. That is why
            // KeepAssaultOutside rebuilds the start from the velocity.
            return Find(code, target, "assault universe-to-host position write", (i) =>
                code[i - 1].StoresField(zField) && code[i - 2].opcode == OpCodes.Add
                    && code[i - 3].opcode == OpCodes.Mul && Equals(code[i - 4].operand, TickDuration)
                    && PatchHelpers.LoadsLocal(code[i], 0) && PatchHelpers.LoadsLocal(code[i + 1], 6));
        }
        if (kind == SailKind.Relay)
        {
            // For relays the match is the InverseTransformToAstro_ref call. Subtracting 8 moves
            // the insertion before its first argument load, so the clamped position is the one
            // that gets transformed.
            return Find(code, target, "relay universe-to-host transform", (i) =>
                code[i].operand is MethodInfo method && method.DeclaringType == typeof(SpaceSector)
                    && method.Name == nameof(SpaceSector.InverseTransformToAstro_ref)
                    && code[i - 8].opcode == OpCodes.Ldarg_1 && PatchHelpers.LoadsLocal(code[i - 7], 2)) - 8;
        }
        var z = PatchHelpers.DeclaredField(typeof(VectorLF3), nameof(VectorLF3.z));
        // For carriers and tinders this is the instruction after the final z store of the universe
        // position, told apart by the neighbouring loads and constants.
        return Find(code, target, "complete universe position write", (i) =>
            code[i - 1].StoresField(z) && (kind == SailKind.Carrier
                ? code[i - 3].LoadsField(z) && PatchHelpers.LoadsLocal(code[i - 4], 34)
                    && PatchHelpers.LoadsLocal(code[i], 29) && Equals(code[i + 1].operand, 6d)
                : PatchHelpers.LoadsLocal(code[i], 15) && PatchHelpers.IsBranch(code[i + 1], false)
                    && code[i + 2].opcode == OpCodes.Ldarg_0 && PatchHelpers.IsFloat(code[i + 3], 1f)));
    }

    /// <summary>
    /// Runs FirstPlanetWhenGrouped on the value copied from local 2 into the loop counter in local
    /// 3. For a grouped star the astro loop then starts one past the star's own id, and the prefix
    /// has already tested the members.
    /// </summary>
    private static void PatchVisibility(List<CodeInstruction> code, MethodBase target)
    {
        var getter = PatchHelpers.DeclaredGetter(typeof(StarData), nameof(StarData.astroId));
        var loopStart = Find(code, target, "visibility astro loop start", (i) =>
            code[i - 2].Calls(getter) && PatchHelpers.StoresLocal(code[i - 1], 2)
                && PatchHelpers.LoadsLocal(code[i], 2) && PatchHelpers.StoresLocal(code[i + 1], 3));
        InsertBefore(code, loopStart + 1, new List<CodeInstruction>
        {
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Call, Own(nameof(FirstPlanetWhenGrouped)))
        });
    }

    /// <summary>
    /// Puts KeepEngagementOutside before the instruction that follows the indirect double store
    /// built with TickDuration. EngagementStarForce is applied to the value that seeds loop counter
    /// 44, and float locals 28 to 30 are passed by address so the helper can overwrite them.
    /// </summary>
    private static void PatchEngagement(List<CodeInstruction> code, MethodBase target)
    {
        ExpectLocal(target, 8, typeof(VectorLF3).MakeByRefType());
        ExpectLocal(target, 41, typeof(StarData));
        for (int slot = 28; slot <= 30; slot++) ExpectLocal(target, slot, typeof(float));
        var vx = PatchHelpers.DeclaredField(typeof(Vector3), nameof(Vector3.x));
        var galaxyAstros = PatchHelpers.DeclaredField(typeof(SpaceSector), nameof(SpaceSector.galaxyAstros));
        var integrate = Find(code, target, "engagement position integration", (i) =>
            code[i - 1].opcode == OpCodes.Stind_R8 && code[i - 2].opcode == OpCodes.Add
                && code[i - 3].opcode == OpCodes.Mul && Equals(code[i - 4].operand, TickDuration)
                && PatchHelpers.LoadsLocal(code[i], 10) && code[i + 1].LoadsField(vx));
        var loopStart = Find(code, target, "engagement astro loop start", (i) =>
            PatchHelpers.LoadsLocal(code[i], 42) && PatchHelpers.StoresLocal(code[i + 1], 44)
                && (code[i + 2].opcode == OpCodes.Br || code[i + 2].opcode == OpCodes.Br_S)
                && code[i + 4].LoadsField(galaxyAstros));
        InsertBefore(code, integrate, new List<CodeInstruction>
        {
            new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Ldarg_3),
            new CodeInstruction(OpCodes.Call, Own(nameof(KeepEngagementOutside)))
        });
        InsertBefore(code, loopStart + 1, new List<CodeInstruction>
        {
            LoadLocal(41), LoadLocal(8), LoadAddress(28), LoadAddress(29), LoadAddress(30),
            new CodeInstruction(OpCodes.Call, Own(nameof(EngagementStarForce)))
        });
    }

    /// <summary>
    /// Makes two edits. KeepRealizedCarrierOutside adjusts local 12 just before it is loaded and
    /// stored into upos. The uRadius read indexed by local 24 is passed through
    /// ReadRealizationRadius, with argument 3 as the star id to compare against.
    /// </summary>
    private static void PatchRealization(List<CodeInstruction> code, MethodBase target)
    {
        ExpectLocal(target, 12, typeof(VectorLF3));
        ExpectLocal(target, 24, typeof(int));
        var uRadius = PatchHelpers.DeclaredField(typeof(AstroData), nameof(AstroData.uRadius));
        var upos = PatchHelpers.DeclaredField(typeof(DFCarrierData), nameof(DFCarrierData.upos));
        var localRead = Find(code, target, "legacy stellar point clamp", (i) =>
            code[i - 1].opcode == OpCodes.Ldelema && Equals(code[i - 1].operand, typeof(AstroData))
                && PatchHelpers.LoadsLocal(code[i - 2], 24) && code[i].LoadsField(uRadius));
        var write = Find(code, target, "realized carrier position write", (i) =>
            code[i].StoresField(upos) && PatchHelpers.LoadsLocal(code[i - 1], 12));
        InsertBefore(code, write - 1, new List<CodeInstruction>
        {
            new CodeInstruction(OpCodes.Ldarg_0), LoadAddress(12),
            new CodeInstruction(OpCodes.Call, Own(nameof(KeepRealizedCarrierOutside)))
        });
        InsertBefore(code, localRead + 1, new List<CodeInstruction>
        {
            new CodeInstruction(OpCodes.Ldarg_0), LoadLocal(24), new CodeInstruction(OpCodes.Ldarg_3),
            new CodeInstruction(OpCodes.Call, Own(nameof(ReadRealizationRadius)))
        });
    }

    /// <summary>
    /// Turns an ldelema of AstroData into a call to ReadSteeringObstacle. Array and index are
    /// already on the stack, so only the host id and the steering local's address are pushed. The
    /// call leaves a managed AstroData reference, just as ldelema did. After InsertBefore, the
    /// moved ldelema sits at index plus the number of inserted instructions.
    /// </summary>
    private static void ReplaceAstroRead(List<CodeInstruction> code, int index, int hostId, LocalBuilder star)
    {
        var args = new List<CodeInstruction>();
        if (hostId >= 0) args.Add(LoadLocal(hostId));
        else
        {
            args.Add(LoadLocal(19));
            args.Add(new CodeInstruction(OpCodes.Callvirt,
                PatchHelpers.DeclaredGetter(typeof(StarData), nameof(StarData.astroId))));
        }
        args.Add(new CodeInstruction(OpCodes.Ldloca, star));
        InsertBefore(code, index, args);
        code[index + args.Count].opcode = OpCodes.Call;
        code[index + args.Count].operand = Own(nameof(ReadSteeringObstacle));
    }

    /// <summary>
    /// Pushes the host StarData: from a local for tinder and unit bodies, otherwise through the
    /// relay's hive.
    /// </summary>
    private static void AddHost(List<CodeInstruction> list, SailKind kind)
    {
        if (kind == SailKind.Tinder) list.Add(LoadLocal(19));
        else if (kind == SailKind.Unit) list.Add(LoadLocal(5));
        else
        {
            list.Add(new CodeInstruction(OpCodes.Ldarg_0));
            list.Add(new CodeInstruction(OpCodes.Ldfld,
                PatchHelpers.DeclaredField(typeof(DFRelayComponent), nameof(DFRelayComponent.hive))));
            list.Add(new CodeInstruction(OpCodes.Ldfld,
                PatchHelpers.DeclaredField(typeof(EnemyDFHiveSystem), nameof(EnemyDFHiveSystem.starData))));
        }
    }

    /// <summary>
    /// True when the instruction takes an AstroData element address whose array comes from argument
    /// 2 or a galaxyAstros field, and whose index is the given local.
    /// </summary>
    private static bool AstroAddress(List<CodeInstruction> code, int index, int slot)
    {
        return code[index].opcode == OpCodes.Ldelema && Equals(code[index].operand, typeof(AstroData))
            && (code[index - 2].opcode == OpCodes.Ldarg_2
                || code[index - 2].LoadsField(PatchHelpers.DeclaredField(typeof(SpaceSector),
                    nameof(SpaceSector.galaxyAstros))))
            && PatchHelpers.LoadsLocal(code[index - 1], slot);
    }

    /// <summary>
    /// Keeps the CodeInstruction object at index, which carries its labels and blocks, as the first
    /// inserted instruction. Its opcode and operand are re-added as a new object after the block.
    /// Jumps to that position therefore enter the inserted code first. The insert list is modified.
    /// </summary>
    private static void InsertBefore(List<CodeInstruction> code, int index, List<CodeInstruction> insert)
    {
        var original = code[index];
        code[index] = new CodeInstruction(original.opcode, original.operand);
        original.opcode = insert[0].opcode;
        original.operand = insert[0].operand;
        insert[0] = original;
        code.InsertRange(index, insert);
    }

    /// <summary>
    /// Requires exactly one match: zero matches or several both throw. The scan starts at 8 and
    /// stops four before the end, so matchers may look up to eight back and four ahead without
    /// range checks.
    /// </summary>
    private static int Find(List<CodeInstruction> code, MethodBase target, string shape, Func<int, bool> match)
    {
        int found = -1;
        for (int i = 8; i + 4 < code.Count; i++)
        {
            if (!match(i)) continue;
            if (found >= 0) throw Missing(target, shape);
            found = i;
        }
        if (found < 0) throw Missing(target, shape);
        return found;
    }

    private static CodeInstruction LoadLocal(int slot) => new CodeInstruction(OpCodes.Ldloc_S, (byte)slot);
    private static CodeInstruction LoadAddress(int slot) => new CodeInstruction(OpCodes.Ldloca_S, (byte)slot);
    /// <summary>
    /// Reads the target method body's declared local table, so a slot out of range or of another
    /// type stops the patch.
    /// </summary>
    private static void ExpectLocal(MethodBase target, int slot, Type type)
    {
        var locals = target.GetMethodBody().LocalVariables;
        if (slot >= locals.Count || locals[slot].LocalType != type)
            throw Missing(target, "local " + slot + " " + type.Name);
    }
    private static MethodInfo Own(string name) =>
        PatchHelpers.DeclaredMethod(typeof(CentralDarkFogObstacles), name);
    private static InvalidOperationException Missing(MethodBase target, string shape)
    {
        return new InvalidOperationException("Expected one " + shape + " in "
            + target.DeclaringType.Name + "." + target.Name + ".");
    }

    /// <summary>
    /// Moves the group's shared kinematics to the current game tick before returning them. members
    /// is null exactly when the host is not in a central group.
    /// </summary>
    private static bool TryGetUpdated(StarData host, out CentralMultiStarSystem system, out CentralStarKinematics members)
    {
        if (!CentralMultiStarRuntime.TryGet(host, out system))
        {
            members = null;
            return false;
        }
        members = system.Kinematics;
        members.Update(GameMain.gameTick);
        return true;
    }

    /// <summary>
    /// Picks the nearest member whose squared distance is under (radius + margin) squared, using
    /// the larger of its physics radius and its occupied radius divided by 2.5. For physics 10 and
    /// occupied 50 that radius is 20, and with margin 5000 a member counts within 5020. The chosen
    /// member becomes a star record that replaces the host entry.
    /// </summary>
    private static SteeringStar PrepareSteeringStar(StarData host, VectorLF3 point, VectorLF3 heading, float margin)
    {
        if (!TryGetUpdated(host, out var system, out var members)) return default;
        double nearest = double.PositiveInfinity;
        int index = -1;
        float radius = 0f;
        for (int i = 0; i < members.Count; i++)
        {
            float actual = (float)Math.Max(members.PhysicsRadii[i], members.OccupiedRadii[i] / 2.5);
            VectorLF3 delta = point - members.Positions[i];
            double distance = delta.sqrMagnitude;
            double along = -Dot(heading, delta);
            float limit = actual + margin;
            // A member behind the heading (along not positive) is dropped unless it is within sqrt
            // 7, about 2.65, times its radius. With radius 20, one behind at distance 100 is
            // dropped (10000 ≥ 2800), but one at 40 is kept (1600 < 2800).
            if (along <= 0d && distance >= actual * actual * 7f) continue;
            if (distance < nearest && distance < limit * limit)
            {
                nearest = distance;
                index = i;
                radius = actual;
            }
        }
        // Grouped but nothing close: IsCentral is still true, so the host slot reads a default
        // record instead of the array entry.
        if (index < 0) return new SteeringStar { IsCentral = true };
        var record = new AstroData
        {
            id = host.astroId, type = EAstroType.Star, uRadius = radius,
            uPos = members.Positions[index], uPosNext = members.NextPositions[index],
            uRot = Quaternion.identity, uRotNext = Quaternion.identity
        };
        return new SteeringStar { IsCentral = true, Record = record };
    }

    /// <summary>
    /// Returns a reference into the steering local only for the host index of a grouped star. Every
    /// other index, and any index for an ungrouped host, returns the array element.
    /// </summary>
    private static ref AstroData ReadSteeringObstacle(AstroData[] astros, int index, int hostId, ref SteeringStar star)
    {
        if (index == hostId && star.IsCentral) return ref star.Record;
        return ref astros[index];
    }

    private struct SteeringStar
    {
        internal bool IsCentral;
        internal AstroData Record;
    }

    /// <summary>
    /// Zeroes the radius read for the host entry when its hive star is grouped. Every other entry
    /// keeps its radius.
    /// </summary>
    private static float ReadRealizationRadius(float radius, DFRelayComponent relay, int index, int starAstroId)
    {
        return index == starAstroId && CentralMultiStarRuntime.TryGet(relay.hive?.starData, out _) ? 0f : radius;
    }

    private static void KeepRelayOutside(StarData host, ref EnemyData enemy, ref VectorLF3 end)
    {
        KeepAssaultOutside(host, ref enemy.vel, ref end);
    }

    /// <summary>
    /// The spliced position local is the step start and enemy.pos the end. Velocity is rewritten
    /// only when the end moved: a one-tick displacement of (1,0,0) becomes (60,0,0).
    /// </summary>
    private static void KeepTinderOutside(StarData host, ref EnemyData enemy, ref VectorLF3 start)
    {
        if (KeepOutside(host, start, ref enemy.pos))
            enemy.vel = (Vector3)((enemy.pos - start) * 60d);
    }

    private static void KeepCarrierOutside(StarData host, ref VectorLF3 end, VectorLF3 start)
    {
        KeepOutside(host, start, ref end);
    }

    /// <summary>
    /// Runs after the position has moved, so the start is rebuilt as end minus one tick of
    /// velocity. End (100,0,0) with velocity (60,0,0) gives start (99,0,0).
    /// </summary>
    private static void KeepAssaultOutside(StarData host, ref Vector3 velocity, ref VectorLF3 end)
    {
        var start = end - (VectorLF3)velocity * TickDuration;
        if (KeepOutside(host, start, ref end)) velocity = (Vector3)((end - start) * 60d);
    }

    /// <summary>
    /// Only enemies whose astroId is the host's are handled, with position taken relative to the
    /// host. The position is moved into universe space for the test and stored back relative after
    /// any change.
    /// </summary>
    private static void KeepEngagementOutside(EnemyDFHiveSystem hive, ref EnemyData enemy)
    {
        var host = hive.starData;
        if (enemy.astroId != host.astroId
            || !TryGetUpdated(host, out var system, out var members)) return;
        var point = enemy.pos + host.uPosition;
        var start = point - (VectorLF3)enemy.vel * TickDuration;
        if (!KeepOutside(members, start, ref point)) return;
        enemy.vel = (Vector3)((point - start) * 60d);
        enemy.pos = point - host.uPosition;
    }

    /// <summary>
    /// Shifts a loop's first astro id by one for grouped stars and leaves it unchanged otherwise.
    /// </summary>
    private static int FirstPlanetWhenGrouped(int astroId, StarData host)
    {
        return CentralMultiStarRuntime.TryGet(host, out _) ? astroId + 1 : astroId;
    }

    /// <summary>
    /// Harmony prefix. Returning true runs the game method, which happens for an ignored or
    /// ungrouped star. Because memberStart equals memberEnd, IntersectsStep measures the closest
    /// point on the self-to-target segment to each member. A member whose occupied radius minus 10
    /// reaches that segment sets the result false and skips the game method.
    /// </summary>
    private static bool CheckMemberVisibility(StarData star, ref VectorLF3 targetUPos,
        ref VectorLF3 selfUPos, int ignoreAstroId, ref bool __result)
    {
        if (star.astroId == ignoreAstroId || !TryGetUpdated(star, out _, out var members)) return true;
        for (int i = 0; i < members.Count; i++)
            if (IntersectsStep(selfUPos, targetUPos, members.Positions[i], members.Positions[i],
                    Math.Max(0d, members.OccupiedRadii[i] - 10d)))
            { __result = false; return false; }
        return true;
    }

    /// <summary>
    /// Writes a push-away vector into x, y and z from the member the point sits deepest inside,
    /// counting occupied radius plus 850 as range.
    /// </summary>
    private static int EngagementStarForce(int astroId, StarData host, ref VectorLF3 localPosition,
        ref float x, ref float y, ref float z)
    {
        if (!TryGetUpdated(host, out _, out var members)) return astroId;
        var point = localPosition + host.uPosition;
        double nearest = double.PositiveInfinity;
        for (int i = 0; i < members.Count; i++)
        {
            VectorLF3 delta = point - members.Positions[i];
            double range = members.OccupiedRadii[i] + 850d;
            double distance = delta.sqrMagnitude;
            if (distance >= range * range) continue;
            double actual = Math.Sqrt(distance);
            // Depth is measured as distance minus range, so a member replaces the current choice
            // only when the point is deeper inside it.
            if (actual - range >= nearest) continue;
            nearest = actual - range;
            // Occupied 100 gives range 950. At distance 475 the factor is (950/475.1) squared,
            // about 4, so a 475-unit offset yields a vector of about 1900 pointing away from the
            // member.
            double force = range / (actual + 0.1f);
            force *= force;
            x = (float)(delta.x * force);
            y = (float)(delta.y * force);
            z = (float)(delta.z * force);
        }
        // Returns astroId + 1 whenever the star is grouped, even with no member in range, so the
        // host entry is always skipped.
        return astroId + 1;
    }

    /// <summary>
    /// Returns false, leaving end unchanged, when the host is not grouped.
    /// </summary>
    private static bool KeepOutside(StarData host, VectorLF3 start, ref VectorLF3 end)
    {
        return TryGetUpdated(host, out _, out var members) && KeepOutside(members, start, ref end);
    }

    /// <summary>
    /// Clamps end against every member, repeating up to one pass per member. With a single member
    /// there is only one pass, so the ClearStep check below decides whether a still-overlapping end
    /// falls back to start. With no members nothing runs and false is returned.
    /// </summary>
    internal static bool KeepOutside(CentralStarKinematics members, VectorLF3 start, ref VectorLF3 end)
    {
        bool changed = false;
        // Re-check until a whole pass is accepted, and fall back to the start
        // when the limited step still overlaps a star but the start does not.
        for (int attempt = 0; attempt < members.Count; attempt++)
        {
            bool any = false;
            for (int i = 0; i < members.Count; i++)
                if (LimitStep(start, ref end, members.Positions[i],
                        members.NextPositions[i], members.OccupiedRadii[i]))
                { any = true; changed = true; }
            if (!any) return changed;
        }
        if (!ClearStep(members, start, end) && ClearStep(members, start, start)) end = start;
        return changed;
    }

    /// <summary>
    /// True when the moving step meets no member during the tick.
    /// </summary>
    private static bool ClearStep(CentralStarKinematics members, VectorLF3 start, VectorLF3 end)
    {
        for (int i = 0; i < members.Count; i++)
            if (IntersectsStep(start, end, members.Positions[i], members.NextPositions[i],
                    members.OccupiedRadii[i])) return false;
        return true;
    }

    /// <summary>
    /// Pushes a stationary point out of any member it meets while that member moves through the
    /// tick. The point is sent away from the member's end position, and passes repeat until none
    /// changes, up to one pass per member.
    /// </summary>
    private static void KeepRealizedCarrierOutside(DFRelayComponent relay, ref VectorLF3 point)
    {
        if (!TryGetUpdated(relay.hive?.starData, out _, out var members)) return;
        for (int pass = 0; pass < members.Count; pass++)
        {
            bool ownerChanged = false;
            for (int i = 0; i < members.Count; i++)
            {
                double occupied = members.RealizationRadii[i];
                var start = members.Positions[i];
                var end = members.NextPositions[i];
                if (!IntersectsStep(point, point, start, end, occupied)) continue;
                var away = point - end;
                var outward = away.sqrMagnitude < 1e-16
                    ? new VectorLF3(0, 1, 0)
                    : away.normalized;
                // The offset covers the member's whole step length as well. Occupied 100, a member
                // moving 3 this tick and a point 40 from its end give a point 103.5 from that end.
                point = end + outward * (occupied + (end - start).magnitude + SurfaceSkin);
                ownerChanged = true;
            }
            if (!ownerChanged) return;
        }
        // The group radius is the largest occupied radius plus that member's farthest start or end
        // distance from Center. Members 200 from Center with occupied 100 give 300, so the escaped
        // point lands at 300.5.
        double radius = 0d;
        bool intersecting = false;
        for (int i = 0; i < members.Count; i++)
        {
            var start = members.Positions[i];
            var end = members.NextPositions[i];
            double occupied = members.RealizationRadii[i];
            intersecting |= IntersectsStep(point, point, start, end, occupied);
            radius = Math.Max(radius, occupied + Math.Max((start - members.Center).magnitude,
                (end - members.Center).magnitude));
        }
        if (!intersecting)
        {
            return;
        }
        // Fall back to escaping the hull of the whole group; an exact centre
        // is pushed straight up.
        const double exitSkin = 0.5;
        var delta = point - members.Center;
        var direction = delta.sqrMagnitude < 1e-16
            ? new VectorLF3(0, 1, 0) : delta.normalized;
        point = members.Center + direction * (radius + exitSkin);
    }

    /// <summary>
    /// Both bodies move linearly over the tick. offset is their separation at the start and drift
    /// is how that separation changes. The closest-approach fraction is clamped to [0,1], and zero
    /// drift tests only the start. For offset (10,0,0) and drift (-20,0,0) the fraction is 0.5 and
    /// the separation reaches zero.
    /// </summary>
    internal static bool IntersectsStep(VectorLF3 start, VectorLF3 end,
        VectorLF3 memberStart, VectorLF3 memberEnd, double radius)
    {
        var offset = start - memberStart;
        var drift = end - memberEnd - offset;
        double denominator = drift.sqrMagnitude;
        double fraction = denominator <= 0d ? 0d
            : Math.Max(0d, Math.Min(1d, -Dot(offset, drift) / denominator));
        return (offset + drift * fraction).sqrMagnitude < radius * radius;
    }

    /// <summary>
    /// Keeps the end's sideways part relative to the member's end position and sets its outward
    /// part to exactly radius plus SurfaceSkin, with outward taken from member start to step start.
    /// For radius 100, offset (150,0,0) and relative end (50,0,0), the end becomes (100.5,0,0), and
    /// the sideways rule below adds (0,100,0).
    /// </summary>
    internal static bool LimitStep(VectorLF3 start, ref VectorLF3 end, VectorLF3 memberStart,
        VectorLF3 memberEnd, double radius)
    {
        if (!IntersectsStep(start, end, memberStart, memberEnd, radius)) return false;
        var offset = start - memberStart;
        var drift = end - memberEnd;
        var outward = offset.sqrMagnitude > 1e-16 ? offset.normalized : new VectorLF3(0, 1, 0);
        double along = Dot(drift, outward);
        var exterior = drift + outward * (radius + SurfaceSkin - along);
        // A step straight along the outward axis gets a sideways component so
        // it slides around the star instead of stopping on its surface.
        if ((drift - outward * along).sqrMagnitude < 1e-12)
        {
            var axis = Math.Abs(outward.y) < 0.9 ? new VectorLF3(0, 1, 0) : new VectorLF3(0, 0, 1);
            var tangent = (axis - outward * Dot(axis, outward)).normalized;
            exterior += tangent * Math.Min((drift - offset).magnitude, radius);
        }
        end = memberEnd + exterior;
        return true;
    }

    /// <summary>
    /// Dot product over the double components of VectorLF3.
    /// </summary>
    private static double Dot(VectorLF3 left, VectorLF3 right)
    {
        return left.x * right.x + left.y * right.y + left.z * right.z;
    }
}

/*
 * Watches the game's autosave slot rotation and then rotates and checks the mod's metadata files
 * that sit beside each autosave. Prefix pushes a Rotation onto a thread-static chain.
 * ObserveRotation makes every native slot move or delete also call RecordChange with its slot
 * number. Finalizer pops the Rotation, passes the recorded slots to
 * SaveMetadataStore.RotateAutosaves, and can turn a native success into failure. Warnings are
 * logged, and a message for the player is queued when verification fails or recovery was needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using TitanWorlds.Persistence;
using TitanWorlds.Plugin;
using static System.Reflection.Emit.OpCodes;

namespace TitanWorlds.GameIntegration
{
    internal static class AutoSaveSidecarPatch
    {
        private const int AutosaveSlots = 5;

        [ThreadStatic]
        private static Rotation _current;

        internal static void Prefix(out Rotation __state)
        {
            // The new Rotation links to any enclosing one. Returning it as __state lets Finalizer
            // confirm that it is popping its own entry.
            _current = __state = new Rotation(_current);
        }

        /// <summary>
        /// Each pattern "load local a; load local a+1; File.Move", for a from 0 to 3, records slot
        /// a. The pattern "load local 4; File.Delete" records slot 4. After each matched call, the
        /// code loads the path argument just before it again, pushes the slot number and calls
        /// RecordChange. For example, Move(local2, local3) records slot 2 with the path from
        /// local3.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ObserveRotation(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            List<CodeInstruction> observed = new List<CodeInstruction>(codes.Count + 15);
            var move = PatchHelpers.DeclaredMethod(typeof(File), nameof(File.Move), typeof(string), typeof(string));
            var delete = PatchHelpers.DeclaredMethod(typeof(File), nameof(File.Delete), typeof(string));
            var recordMethod = PatchHelpers.DeclaredMethod(typeof(AutoSaveSidecarPatch), nameof(RecordChange));
            bool[] seenSlot = new bool[AutosaveSlots];
            for (int index = 0; index < codes.Count; index++)
            {
                observed.Add(codes[index]);
                int slot;
                if (index >= 2 && codes[index].Calls(move) && PatchHelpers.LoadsLocal(codes[index - 2]))
                {
                    slot = PatchHelpers.LocalIndex(codes[index - 2]);
                    // Slot 4 can only be deleted, never moved, because no local 5 exists to
                    // receive it.
                    if (slot < 0 || slot >= AutosaveSlots - 1)
                    {
                        continue;
                    }
                    if (!PatchHelpers.LoadsLocal(codes[index - 1], slot + 1))
                    {
                        continue;
                    }
                }
                else if (index >= 1 && codes[index].Calls(delete) &&
                    PatchHelpers.LoadsLocal(codes[index - 1], AutosaveSlots - 1))
                {
                    slot = AutosaveSlots - 1;
                }
                else
                {
                    continue;
                }

                if (seenSlot[slot])
                {
                    throw new InvalidOperationException("Duplicate native autosave slot operation: " + slot);
                }
                seenSlot[slot] = true;
                // A fresh instruction is built rather than cloned, so labels on the original load
                // are not duplicated.
                observed.Add(new CodeInstruction(codes[index - 1].opcode, codes[index - 1].operand));
                observed.Add(new CodeInstruction(Ldc_I4, slot));
                observed.Add(new CodeInstruction(Call, recordMethod));
            }
            // All five slots must each appear exactly once, or patching fails.
            if (Array.IndexOf(seenSlot, false) >= 0)
            {
                throw new InvalidOperationException("Missing native autosave slot operation.");
            }
            return observed;
        }

        internal static void RecordChange(string mainPath, int slot)
        {
            // Calls outside a Prefix/Finalizer window are ignored. The folder comes from the last
            // recorded path's directory.
            if (_current == null)
            {
                return;
            }
            _current.Folder = Path.GetDirectoryName(mainPath);
            _current.Completed[slot] = true;
        }

        internal static void Finalizer(ref bool __result, Rotation __state, Exception __exception)
        {
            // A state that is not the top of the chain is left alone, so an outer call never pops
            // an inner Rotation.
            if (__state == null || !ReferenceEquals(_current, __state))
            {
                return;
            }
            _current = __state.Previous;
            // Nothing was moved and the native call failed, so there are no metadata files to
            // rotate or check.
            if (__state.Folder == null && !__result)
            {
                return;
            }

            bool complete = false;
            List<string> warnings = new List<string>();
            try
            {
                if (__state.Folder != null)
                {
                    warnings = SaveMetadataStore.RotateAutosaves(
                        __state.Folder, __state.RequiresMetadata, out complete,
                        GameSave.LoadGameDesc, __state.Completed);
                }
                if (!__state.Completed[0])
                {
                    warnings.Add("native autosave did not move its temporary main file into slot zero.");
                }
                if (__exception != null)
                {
                    warnings.Add("autosave failed: " + __exception.Message);
                }
            }
            catch (Exception failure)
            {
                complete = false;
                warnings.Add(failure.GetType().Name + ": " + failure.Message);
            }
            // The reported success requires native success, a complete metadata rotation and no
            // exception.
            __result = __result && complete && __exception == null;
            foreach (string warning in warnings)
            {
                TitanWorldsPlugin.SafeLogError("TW_AUTOSAVE_METADATA_WARNING " + warning);
            }
            if (!complete)
            {
                TitanWorldsRuntime.Enqueue(
                    "The latest autosave could not be verified. Save manually to a new slot " +
                    "and check the BepInEx log for the affected files.");
            }
            else if (__result && warnings.Count != 0)
            {
                TitanWorldsRuntime.Enqueue(
                    "The latest autosave succeeded. Earlier autosave metadata needed recovery. " +
                    "Check the BepInEx log for the affected files.");
            }
        }

        internal sealed class Rotation
        {
            internal readonly Rotation Previous;
            internal readonly bool RequiresMetadata;
            internal string Folder;
            internal readonly bool[] Completed = new bool[AutosaveSlots];

            internal Rotation(Rotation previous)
            {
                Previous = previous;
                // Whether metadata is required is fixed when the rotation starts, from the game
                // description loaded at that moment, which may be null.
                RequiresMetadata = SaveMetadataStore.RequiresMetadata(GameMain.data?.gameDesc);
            }
        }
    }
}

/*
 * Rewrites GameData.NewGame and GameData.Import at runtime so that the one native statement
 * assigning UniverseGen.CreateGalaxy's result to the galaxy field goes through a generation
 * context and then publishes the galaxy. Install attaches each patch class's prefix and finalizer,
 * plus the BindNativeCreation transpiler, to both methods. The transpiler finds the call by the
 * instructions that load its arguments, then simulates the evaluation stack forward to the
 * matching store. It throws if no site or more than one site matches. The rewritten call goes to
 * Create, which wraps native generation in GenerationContext.Push and Pop; the rewritten store
 * goes to AfterAssignment, which publishes only for the live game data.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;

namespace TitanWorlds.GameIntegration
{
    internal static class ActiveGalaxyGeneration
    {
        internal static void Install(Harmony harmony)
        {
            // New games pass the descriptor as argument 1, while loads read it from the gameDesc
            // field; LoadsNativeReceiverAndDescriptor checks for whichever shape applies.
            Install(harmony, typeof(NewGameContextPatch), "NewGame", typeof(GameDesc));
            Install(harmony, typeof(LoadContextPatch), "Import", typeof(BinaryReader));
        }

        private static void Install(Harmony harmony, Type patch, string name, Type argument)
        {
            MethodInfo method = PatchHelpers.DeclaredMethod(typeof(GameData), name, argument);
            harmony.Patch(method,
                prefix: PatchHelpers.Hook(patch, "Prefix"),
                transpiler: PatchHelpers.Hook(typeof(ActiveGalaxyGeneration), nameof(BindNativeCreation)),
                finalizer: PatchHelpers.Hook(patch, "Finalizer"));
        }

        /// <summary>
        /// Harmony supplies the original method, so one transpiler serves both patched methods:
        /// NewGame selects CreateNew, and any other name selects CreateLoaded.
        /// </summary>
        internal static IEnumerable<CodeInstruction> BindNativeCreation(
            IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod,
            ILGenerator generator)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            MethodInfo createGalaxy = PatchHelpers.DeclaredMethod(typeof(UniverseGen), "CreateGalaxy", typeof(GameDesc));
            FieldInfo galaxyField = PatchHelpers.DeclaredField(typeof(GameData), nameof(GameData.galaxy));
            bool newGame = __originalMethod.Name == "NewGame";
            FieldInfo descriptorField = PatchHelpers.DeclaredField(typeof(GameData), nameof(GameData.gameDesc));
            MethodInfo create = PatchHelpers.DeclaredMethod(typeof(ActiveGalaxyGeneration), newGame ? nameof(CreateNew) : nameof(CreateLoaded));
            MethodInfo publish = PatchHelpers.DeclaredMethod(typeof(ActiveGalaxyGeneration), nameof(AfterAssignment));

            int callIndex = -1;
            int storeIndex = -1;
            for (int i = 0; i < codes.Count; i++)
            {
                // A candidate must be preceded by the expected receiver and descriptor loads, and
                // followed by a reachable store into galaxy on that same receiver; any other
                // CreateGalaxy call is left untouched.
                if (!codes[i].Calls(createGalaxy) || !LoadsNativeReceiverAndDescriptor(codes, i, newGame, descriptorField))
                    continue;
                int store = FindReceiverStore(codes, i + 1, galaxyField);
                if (store < 0)
                    continue;
                // Every candidate is checked rather than only the first, so a second verified site
                // throws instead of one being patched arbitrarily.
                if (callIndex >= 0)
                    throw new InvalidOperationException(__originalMethod.Name + " has ambiguous native galaxy creation calls.");
                callIndex = i;
                storeIndex = store;
            }
            if (callIndex < 0)
                throw new InvalidOperationException(__originalMethod.Name + " has no verified native galaxy creation and assignment.");

            // This local holds the new galaxy while the receiver beneath it on the stack is
            // duplicated.
            LocalBuilder galaxy = generator.DeclareLocal(typeof(GalaxyData));
            List<CodeInstruction> output = new List<CodeInstruction>(codes.Count);
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction original = codes[i];
                // Before the call the stack holds [receiver, descriptor]; pushing this supplies
                // the (GameDesc, GameData) pair that CreateNew and CreateLoaded take, which leaves
                // [receiver, galaxy] just as the native call would.
                if (i == callIndex)
                    Emit(output, original, new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, create));
                else if (i == storeIndex)
                    Emit(output, original,
                        new CodeInstruction(OpCodes.Stloc, galaxy),
                        new CodeInstruction(OpCodes.Dup),
                        new CodeInstruction(OpCodes.Ldloc, galaxy),
                        new CodeInstruction(OpCodes.Stfld, galaxyField),
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Call, publish));
                else
                    output.Add(original);
            }
            return output;
        }

        private static bool LoadsNativeReceiverAndDescriptor(List<CodeInstruction> codes, int index, bool newGame, FieldInfo descriptor)
        {
            // Steps the captured index back past Nop instructions and returns it, so successive
            // calls walk to earlier real instructions; a result below zero means the start of the
            // method was reached.
            int Previous()
            {
                while (--index >= 0 && codes[index].opcode == OpCodes.Nop) { }
                return index;
            }
            if (Previous() < 0)
                return false;
            // NewGame must show ldarg.0, ldarg.1 before the call, and Import must show ldarg.0,
            // ldarg.0, ldfld gameDesc; in both cases the first ldarg.0 is the receiver for the
            // later stfld.
            if (newGame)
            {
                if (!codes[index].IsLdarg(1))
                    return false;
            }
            else if (!codes[index].LoadsField(descriptor) || Previous() < 0 || !codes[index].IsLdarg(0))
            {
                return false;
            }
            return Previous() >= 0 && codes[index].IsLdarg(0);
        }

        /// <summary>
        /// owner counts the values above the receiver, starting with the returned galaxy. The
        /// method returns the index of a galaxy store reached at depth 1. It returns -1 when an
        /// instruction would consume the receiver, when StackCount cannot size an instruction, or
        /// when an instruction is not a call, newobj or straight-line instruction, so any branch
        /// ends the search.
        /// </summary>
        private static int FindReceiverStore(List<CodeInstruction> codes, int start, FieldInfo galaxy)
        {
            int owner = 1;
            for (int i = start; i < codes.Count; i++)
            {
                CodeInstruction instruction = codes[i];
                if (owner == 1 && instruction.StoresField(galaxy))
                    return i;
                int pop, push;
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Newobj) &&
                    instruction.operand is MethodBase method)
                {
                    bool construct = instruction.opcode == OpCodes.Newobj;
                    // Instance calls also pop their target, while constructors pop only their
                    // arguments; constructors push the new object, and other calls push one value
                    // unless they return void.
                    pop = method.GetParameters().Length + (construct || method.IsStatic ? 0 : 1);
                    push = construct || method is MethodInfo { ReturnType: not null } info && info.ReturnType != typeof(void) ? 1 : 0;
                }
                else if (instruction.opcode.FlowControl == FlowControl.Next)
                {
                    pop = StackCount(instruction.opcode.StackBehaviourPop);
                    push = StackCount(instruction.opcode.StackBehaviourPush);
                }
                else return -1;
                if (pop < 0 || push < 0 || pop > owner)
                    return -1;
                owner += push - pop;
            }
            return -1;
        }

        /// <summary>
        /// Maps each fixed stack behaviour to its slot count; variable kinds such as Varpop and
        /// Varpush, and any unlisted kind, return -1 so that FindReceiverStore gives up.
        /// </summary>
        private static int StackCount(StackBehaviour behaviour)
        {
            switch (behaviour)
            {
                case StackBehaviour.Pop0:
                case StackBehaviour.Push0: return 0;
                case StackBehaviour.Pop1:
                case StackBehaviour.Popi:
                case StackBehaviour.Popref:
                case StackBehaviour.Push1:
                case StackBehaviour.Pushi:
                case StackBehaviour.Pushi8:
                case StackBehaviour.Pushr4:
                case StackBehaviour.Pushr8:
                case StackBehaviour.Pushref: return 1;
                case StackBehaviour.Pop1_pop1:
                case StackBehaviour.Popi_pop1:
                case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8:
                case StackBehaviour.Popi_popr4:
                case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1:
                case StackBehaviour.Popref_popi:
                case StackBehaviour.Push1_push1: return 2;
                case StackBehaviour.Popi_popi_popi:
                case StackBehaviour.Popref_popi_popi:
                case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4:
                case StackBehaviour.Popref_popi_popr8:
                case StackBehaviour.Popref_popi_popref:
                case StackBehaviour.Popref_popi_pop1: return 3;
                default: return -1;
            }
        }

        /// <summary>
        /// Moves the original's labels onto the first replacement so branches still land on the
        /// rewritten sequence. An exception block end goes on the last replacement and other block
        /// markers on the first, so try regions still enclose the whole sequence.
        /// </summary>
        private static void Emit(List<CodeInstruction> output, CodeInstruction original, params CodeInstruction[] replacement)
        {
            replacement[0].MoveLabelsFrom(original);
            foreach (ExceptionBlock block in original.blocks)
                (block.blockType == ExceptionBlockType.EndExceptionBlock ? replacement[replacement.Length - 1] : replacement[0]).blocks.Add(block);
            output.AddRange(replacement);
        }

        private static GalaxyData CreateNew(GameDesc descriptor, GameData owner)
        {
            return Create(descriptor, owner, "NewGame");
        }

        private static GalaxyData CreateLoaded(GameDesc descriptor, GameData owner)
        {
            return Create(descriptor, owner, "Load");
        }

        private static GalaxyData Create(GameDesc descriptor, GameData owner, string context)
        {
            // Only the live GameMain.data generates under the given context; any other GameData
            // gets Vanilla. The finally pops the token even when CreateGalaxy throws.
            int token = GenerationContext.Push(owner != null && owner == GameMain.data ? context : "Vanilla", descriptor);
            try { return UniverseGen.CreateGalaxy(descriptor); }
            finally { GenerationContext.Pop(token); }
        }

        /// <summary>
        /// receiver is the object whose galaxy field was just assigned, and owner is the patched
        /// method's this; publishing needs both to be the live game data.
        /// </summary>
        private static void AfterAssignment(GameData receiver, GameData owner)
        {
            if (receiver == owner && owner == GameMain.data)
                P2Runtime.PublishWorld(receiver.galaxy);
        }
    }
}

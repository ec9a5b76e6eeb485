/*
 * Rewrites GameData.NewGame and GameData.Import so that their one native UniverseGen.CreateGalaxy
 * call runs inside a generation context, and so that the galaxy is published once it is stored.
 * Install attaches each target's own prefix and finalizer along with the shared BindNativeCreation
 * transpiler. The transpiler first checks the exact load, call and store shape. It then swaps the
 * call for CreateNew or CreateLoaded, and the galaxy store for a sequence that still stores the
 * galaxy and then calls AfterAssignment. Create always pops the context marker it pushed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace TitanWorlds.GameIntegration
{
    static class ActiveGalaxyGeneration
    {
        internal static void Install(Harmony harmony)
        {
            // Each target takes the Prefix and Finalizer of its own patch type, and both targets
            // share BindNativeCreation.
            void Install(Type patch, string name, Type argument)
            {
                MethodInfo original = PatchHelpers.DeclaredMethod(typeof(GameData), name, argument);
                harmony.Patch(original,
                              prefix: PatchHelpers.Hook(patch, "Prefix"),
                              transpiler: PatchHelpers.Hook(typeof(ActiveGalaxyGeneration), nameof(BindNativeCreation)),
                              finalizer: PatchHelpers.Hook(patch, "Finalizer"));
            }

            Install(typeof(NewGameContextPatch), "NewGame", typeof(GameDesc));
            Install(typeof(LoadContextPatch), "Import", typeof(System.IO.BinaryReader));
        }

        internal static IEnumerable<CodeInstruction> BindNativeCreation(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            MethodInfo create = PatchHelpers.DeclaredMethod(typeof(UniverseGen), "CreateGalaxy", typeof(GameDesc));
            FieldInfo galaxyField = PatchHelpers.DeclaredField(typeof(GameData), "galaxy");
            bool newGame = __originalMethod.Name == "NewGame";
            FieldInfo descriptorField = PatchHelpers.DeclaredField(typeof(GameData), "gameDesc");
            MethodInfo wrapper = PatchHelpers.DeclaredMethod(typeof(ActiveGalaxyGeneration), newGame ? "CreateNew" : "CreateLoaded");
            MethodInfo assigned = PatchHelpers.DeclaredMethod(typeof(ActiveGalaxyGeneration), "AfterAssignment");

            int callIndex = -1; int storeIndex = -1;
            for (int i = 0; i < codes.Count; i++)
            {
                // A match needs its arguments loaded in the checked order just before the call and
                // a reachable stfld galaxy after it. A second match throws, and so does having no
                // match at all, so patching fails instead of rewriting an unverified call.
                if (!codes[i].Calls(create) || !LoadsNativeReceiverAndDescriptor(codes, i, newGame, descriptorField)) continue;
                int store = FindReceiverStore(codes, i + 1, galaxyField);
                if (store >= 0)
                {
                    if (callIndex >= 0) throw new InvalidOperationException(__originalMethod.Name + " has ambiguous native galaxy creation calls.");
                    callIndex = i; storeIndex = store;
                }
            }
            if (callIndex < 0)
                throw new InvalidOperationException(__originalMethod.Name + " has no verified native galaxy creation and assignment.");

            LocalBuilder galaxy = generator.DeclareLocal(typeof(GalaxyData));
            List<CodeInstruction> result = new List<CodeInstruction>(codes.Count);
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction original = codes[i];
                if (i == callIndex)
                {
                    // The stack before the call is [receiver, descriptor]. Pushing this adds the
                    // owner, so the two-argument wrapper consumes descriptor and owner and leaves
                    // [receiver, galaxy], which is exactly what the native call left.
                    Emit(result, original, new CodeInstruction(OpCodes.Ldarg_0),
                         new CodeInstruction(OpCodes.Call, wrapper));
                }
                else if (i == storeIndex)
                {
                    // Starting from [receiver, galaxy], stloc leaves [receiver] and dup duplicates
                    // it. ldloc and stfld then do the original store. ldarg.0 and the call pass
                    // (receiver, owner) to AfterAssignment, which leaves the stack empty, as the
                    // original stfld did.
                    Emit(result, original, new CodeInstruction(OpCodes.Stloc, galaxy),
                         new CodeInstruction(OpCodes.Dup),
                         new CodeInstruction(OpCodes.Ldloc, galaxy),
                         new CodeInstruction(OpCodes.Stfld, galaxyField),
                         new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, assigned));
                }
                else result.Add(original);
            }
            return result;
        }

        /// <summary>
        /// Walks backward from the call, skipping nop. For NewGame it requires ldarg.1; for Import
        /// it requires ldfld gameDesc with ldarg.0 before it. In both cases one more ldarg.0 must
        /// sit beneath, and that value is the receiver later consumed by stfld galaxy.
        /// </summary>
        static bool LoadsNativeReceiverAndDescriptor(
            List<CodeInstruction> codes, int index, bool newGame, FieldInfo descriptor)
        {
            int Previous() { do index--; while (index >= 0 && codes[index].opcode == OpCodes.Nop); return index; }
            if (Previous() < 0) return false;
            if (newGame) { if (!codes[index].IsLdarg(1)) return false; }
            else if (!codes[index].LoadsField(descriptor, false) || Previous() < 0 || !codes[index].IsLdarg(0)) return false;
            return Previous() >= 0 && codes[index].IsLdarg(0);
        }

        /// <summary>
        /// Simulates the stack from just after the call, where height 1 is the galaxy on top of the
        /// receiver. For example, an instance call with no parameters that returns a value pops 1
        /// and pushes 1, so a later stfld galaxy still matches. Any branch, any unlisted stack
        /// behaviour, or any pop that reaches the receiver returns -1.
        /// </summary>
        static int FindReceiverStore(List<CodeInstruction> codes, int start, FieldInfo galaxy)
        {
            int height = 1;
            for (int i = start; i < codes.Count; i++)
            {
                CodeInstruction code = codes[i];
                if (height == 1 && code.StoresField(galaxy)) return i;
                int pop, push;
                // Calls and newobj have variable stack effects, so they are derived from the
                // signature. Pops are the parameters plus an instance receiver, and there is one
                // push for a constructor or a non-void return.
                if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt ||
                     code.opcode == OpCodes.Newobj) && code.operand is MethodBase method)
                {
                    bool constructor = code.opcode == OpCodes.Newobj;
                    pop = method.GetParameters().Length + (constructor || method.IsStatic ? 0 : 1);
                    push = constructor || method is MethodInfo info && info.ReturnType != typeof(void) ? 1 : 0;
                }
                else if (code.opcode.FlowControl != FlowControl.Next) return -1;
                else { pop = StackCount(code.opcode.StackBehaviourPop); push = StackCount(code.opcode.StackBehaviourPush); }
                if (pop < 0 || push < 0 || pop > height) return -1;
                height += push - pop;
            }
            return -1;
        }

        static int StackCount(StackBehaviour behaviour) => behaviour switch
        {
            StackBehaviour.Pop0 or StackBehaviour.Push0 => 0,
            StackBehaviour.Pop1 or StackBehaviour.Popi or StackBehaviour.Popref or StackBehaviour.Push1 or
            StackBehaviour.Pushi or StackBehaviour.Pushi8 or StackBehaviour.Pushr4 or
            StackBehaviour.Pushr8 or StackBehaviour.Pushref => 1,
            StackBehaviour.Pop1_pop1 or StackBehaviour.Popi_pop1 or StackBehaviour.Popi_popi or
            StackBehaviour.Popi_popi8 or StackBehaviour.Popi_popr4 or StackBehaviour.Popi_popr8 or
            StackBehaviour.Popref_pop1 or StackBehaviour.Popref_popi or StackBehaviour.Push1_push1 => 2,
            StackBehaviour.Popi_popi_popi or StackBehaviour.Popref_popi_popi or StackBehaviour.Popref_popi_popi8 or
            StackBehaviour.Popref_popi_popr4 or StackBehaviour.Popref_popi_popr8 or
            StackBehaviour.Popref_popi_popref or StackBehaviour.Popref_popi_pop1 => 3,
            _ => -1
        };

        /// <summary>
        /// Labels move to the first new instruction so jumps still land at the start of the
        /// sequence. Exception-block ends go on the last instruction and other block markers on the
        /// first, so the whole sequence stays in the same region.
        /// </summary>
        static void Emit(List<CodeInstruction> output, CodeInstruction original, params CodeInstruction[] replacement)
        {
            original.MoveLabelsTo(replacement[0]);
            foreach (ExceptionBlock block in original.blocks)
                (block.blockType == ExceptionBlockType.EndExceptionBlock ? replacement[replacement.Length - 1] : replacement[0]).blocks.Add(block);
            output.AddRange(replacement);
        }

        static GalaxyData CreateNew(GameDesc descriptor, GameData owner)
            => Create(descriptor, owner, "NewGame");

        static GalaxyData CreateLoaded(GameDesc descriptor, GameData owner)
            => Create(descriptor, owner, "Load");

        static GalaxyData Create(GameDesc descriptor, GameData owner, string context)
        {
            // Only the live GameMain.data gets the NewGame or Load context; any other owner,
            // including null, runs under Vanilla. Pop in finally removes the context even if
            // CreateGalaxy throws.
            int marker = GenerationContext.Push(
                owner != null && owner == GameMain.data ? context : "Vanilla", descriptor);
            try { return UniverseGen.CreateGalaxy(descriptor); }
            finally { GenerationContext.Pop(marker); }
        }

        static void AfterAssignment(GameData receiver, GameData owner)
        {
            // Runs right after the field write, so receiver.galaxy already holds the new galaxy.
            if (receiver == owner && owner == GameMain.data) P2Runtime.PublishWorld(receiver.galaxy);
        }
    }
}

/*
 * Scales logistics dispenser stock and charge draw on non-gas planets whose radius is from 200 to
 * 1000 by radius / 200. It also widens the charge slider in the dispenser window and the
 * control-panel inspector, and clamps the charge power written when settings are pasted or
 * prebuild parameters are applied. For each slider, a prefix saves the slider, its listeners, the
 * planet and the current charge in a ChargeSliderState and detaches the listeners. The stock
 * method then runs, and a finalizer rescales the slider, restores its value and reattaches the
 * listeners. Each transpiler needs exactly one matching IL site and throws
 * InvalidOperationException while patching if it finds none.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static TitanWorlds.GameIntegration.PatchHelpers;

namespace TitanWorlds.GameIntegration
{
    internal static class DispenserPowerPatches
    {
        /// <summary>
        /// One slider unit equals 5000 of charge per tick. ClampChargePower and FinishChargeSlider
        /// use this constant to convert between the two.
        /// </summary>
        internal const long SliderStep = 5000L;
        /// <summary>
        /// Reads the labels field through reflection so that HasEntry can tell whether a jump lands
        /// on an instruction.
        /// </summary>
        private static readonly FieldInfo BranchLabels = DeclaredField(typeof(CodeInstruction), "labels");
        /// <summary>
        /// Caches the plugin's scale field for one assembly. ReadLogisticsChargeScale looks it up
        /// again when the cached field is null or belongs to another assembly.
        /// </summary>
        private static System.Reflection.FieldInfo logisticsChargeScale;
        /// <summary>
        /// Carries data from a slider prefix to EndChargeSlider. A default value with a null Slider
        /// means nothing was detached, so there is nothing to restore.
        /// </summary>
        internal struct ChargeSliderState
        {
            internal Slider Slider; internal Slider.SliderEvent Listeners;
            internal PlanetData Planet; internal long Charge;
            internal float AdditionalChargeScale;
        }

        /// <summary>
        /// Returns the number of patches applied, which must match the six harmony.Patch calls
        /// below.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            var kind = typeof(DispenserPowerPatches);
            harmony.Patch(DeclaredMethod(typeof(PlanetTransport), "NewDispenserComponent",
                                          typeof(int), typeof(int), typeof(PrefabDesc)),
                postfix: Hook(kind, "Initialize"));
            harmony.Patch(DeclaredMethod(typeof(BuildTool_Addon), "SetDefaultParams", typeof(int)),
                transpiler: Hook(kind, "HandDefaults"));
            harmony.Patch(DeclaredMethod(typeof(UIDispenserWindow), "OnDispenserIdChange", Type.EmptyTypes),
                          prefix: Hook(kind, "BeginWindowSlider"), postfix: null,
                          finalizer: Hook(kind, "EndChargeSlider"));
            harmony.Patch(DeclaredMethod(typeof(UIControlPanelDispenserInspector), "OnDispenserIdChange", Type.EmptyTypes),
                          prefix: Hook(kind, "BeginInspectorSlider"), postfix: null,
                          finalizer: Hook(kind, "EndChargeSlider"));
            harmony.Patch(DeclaredMethod(typeof(BuildingParameters), "PasteToFactoryObject",
                                          typeof(int), typeof(PlanetFactory)),
                transpiler: Hook(kind, "PastePower"));
            harmony.Patch(DeclaredMethod(typeof(BuildingParameters), "ApplyPrebuildParametersToEntity",
                                          typeof(int), typeof(int), typeof(int), typeof(int[]),
                                          typeof(string), typeof(PlanetFactory)),
                transpiler: Hook(kind, "PrebuildPower"));
            return 6;
        }

        /// <summary>
        /// The range is inclusive. A radius of 200 passes but gives a multiplier of exactly 1,
        /// while 1000.1 or a gas giant fails and keeps stock values.
        /// </summary>
        private static bool UsesPlanetLimits(PlanetData planet)
        {
            return planet != null && planet.type != EPlanetType.Gas &&
                planet.realRadius >= 200f &&
                planet.realRadius <= 1000f;
        }

        /// <summary>
        /// For example, a rocky planet of radius 150 is clamped here, but Multiplier gives it 1, so
        /// its upper limit stays at the stock value.
        /// </summary>
        private static bool ClampsChargePower(PlanetData planet)
        {
            // Unlike UsesPlanetLimits this also covers non-gas planets below the vanilla radius.
            return planet != null && planet.type != EPlanetType.Gas &&
                planet.realRadius > 0f && planet.realRadius <= 1000f;
        }

        /// <summary>
        /// Radius 600 gives 3 and radius 350 gives 1.75. Any planet that fails UsesPlanetLimits,
        /// including a null planet, gives 1.
        /// </summary>
        internal static double Multiplier(PlanetData planet)
        {
            return UsesPlanetLimits(planet)
                ? planet.realRadius / 200d
                : 1d;
        }

        /// <summary>
        /// A multiplier of 1 returns the stock value untouched, so large values never round-trip
        /// through double. Otherwise the result rounds away from zero: 1,000,001 × 1.5 =
        /// 1,500,001.5, which becomes 1,500,002.
        /// </summary>
        internal static long Scale(long stock, PlanetData planet)
        {
            var multiplier = Multiplier(planet);
            return multiplier == 1d
                ? stock
                : (long)Math.Round(stock * multiplier, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns 1 unless the plugin is registered with the chainloader and has a live instance.
        /// In that case the scale is read from the plugin's assembly.
        /// </summary>
        private static float ActiveLogisticsChargeScale()
        {
            return Chainloader.PluginInfos.TryGetValue("examplemodder.plugin.LogisticsBotsTweaks",
                       out var info) && info.Instance != null
                ? ReadLogisticsChargeScale(info.Instance.GetType().Assembly) : 1f;
        }

        /// <summary>
        /// Returns 1 when the assembly is null, when the type or static field is absent, or when
        /// the field is not a float. A failed lookup leaves the cache null, so the next call tries
        /// again.
        /// </summary>
        internal static float ReadLogisticsChargeScale(System.Reflection.Assembly assembly)
        {
            if (assembly == null)
                return 1f;
            if (logisticsChargeScale?.DeclaringType.Assembly != assembly)
                logisticsChargeScale = assembly
                    .GetType("LogisticsBotsTweaks.Patch_Distributor")
                    ?.GetField("maxChargePowerScale", BindingFlags.Public | BindingFlags.Static);
            return logisticsChargeScale?.FieldType == typeof(float) ? (float)logisticsChargeScale.GetValue(null) : 1f;
        }

        /// <summary>
        /// The lower bound is half the stock draw in whole slider steps. The upper bound is five
        /// times stock in steps, times the plugin scale, scaled by the planet multiplier and capped
        /// at 429496 steps. For example, stock 100,000 at radius 400 gives a floor of 10 steps and
        /// a raw maximum of 100 steps, which scales to 200. The result is clamped to between 50,000
        /// and 1,000,000. The integer divisions truncate before the float multiply.
        /// </summary>
        internal static long ClampChargePower(long absolute, long stock, PlanetData planet,
                                              float logisticsScale = 1f)
        {
            if (!ClampsChargePower(planet)) return absolute;
            var vanilla = stock / 2L / SliderStep;
            var limit = (long)ScaleSliderMax(stock * 5L / SliderStep * logisticsScale, planet, vanilla) * SliderStep;
            return Math.Max(vanilla * SliderStep, Math.Min(absolute, limit));
        }

        // ---- new dispenser stock and charge draw ---------------------------

        private static void Initialize(PlanetTransport __instance, int __result)
        {
            // Runs as a postfix of NewDispenserComponent, where __result is the new dispenser id.
            // It rescales the pooled component's capacity and per-tick charge, plus its power
            // consumer's work draw. It returns early when the multiplier is 1.
            var factory = __instance.factory;
            var planet = factory.planet;
            if (Multiplier(planet) == 1d) return;
            var component = __instance.dispenserPool[__result];
            // The consumer is taken by ref so that the scaled draw is written into the power
            // system's pool and not into a copy.
            ref var consumer = ref factory.powerSystem.consumerPool[component.pcId];
            component.energyMax = Scale(component.energyMax, planet);
            component.energyPerTick = Scale(component.energyPerTick, planet);
            consumer.workEnergyPerTick = Scale(consumer.workEnergyPerTick, planet);
        }

        // ---- hand-placed defaults and visible tip slider -------------------

        // Hand-placed dispensers scale their default charge power by planet radius / 200.
        private static long ScaleHandPower(long stock, BuildTool_Addon tool)
        {
            // The parameter order matches the IL stack: the injected ldarg.0 pushes the tool on
            // top of the stock value that was already loaded.
            return Scale(stock, tool.factory.planet);
        }

        /// <summary>
        /// Finds the single load of PrefabDesc.workEnergyPerTick, which must be followed by conv.i4
        /// and stelem.i4. It inserts ldarg.0 and a call to ScaleHandPower between the load and the
        /// conversion, so the scaled long is what gets narrowed to int and stored in the parameter
        /// array.
        /// </summary>
        private static IEnumerable<CodeInstruction> HandDefaults(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            var workPower = DeclaredField(typeof(PrefabDesc), "workEnergyPerTick");
            var index = UniqueIndex(code, i => i.LoadsField(workPower), __originalMethod);
            if (index + 2 >= code.Count || code[index + 1].opcode != OpCodes.Conv_I4 ||
                code[index + 2].opcode != OpCodes.Stelem_I4)
                throw Missing(__originalMethod);
            code.InsertRange(index + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), Call("ScaleHandPower") });
            return code;
        }

        /// <summary>
        /// Rounds half to even after applying the planet multiplier, then caps the result at 429496
        /// and floors it at minimum. A NaN product also gives minimum. For example, 100 at radius
        /// 300 gives 150.
        /// </summary>
        internal static float ScaleSliderMax(float currentMax, PlanetData planet, float minimum = 0f)
        {
            var scaled = Math.Round(currentMax * Multiplier(planet), MidpointRounding.ToEven);
            return double.IsNaN(scaled)
                ? minimum : (float)Math.Max(minimum, Math.Min(429496d, scaled));
        }

        private static void BeginWindowSlider(UIDispenserWindow __instance, out ChargeSliderState __state)
        {
            BeginChargeSlider(__instance.active, __instance.dispenserId, __instance.factory,
                __instance.transport, __instance.factory?.powerSystem,
                __instance.maxChargePowerSlider, out __state);
        }

        /// <summary>
        /// Uses the inspector's own power system and falls back to the factory's. It adds the
        /// logistics plugin scale only when a slider was actually captured.
        /// </summary>
        private static void BeginInspectorSlider(UIControlPanelDispenserInspector __instance,
                                                  out ChargeSliderState __state)
        {
            BeginChargeSlider(__instance.active, __instance.dispenserId, __instance.factory,
                __instance.transport, __instance.powerSystem ?? __instance.factory?.powerSystem,
                __instance.maxChargePowerSlider, out __state);
            // Include the LogisticsBotsTweaks charge scale when that plugin is loaded.
            if (__state.Slider != null) __state.AdditionalChargeScale = ActiveLogisticsChargeScale();
        }

        /// <summary>
        /// Every id is checked against its pool before indexing. The uint casts also reject
        /// negative ids. If any check fails, state stays default and the slider keeps its
        /// listeners. The charge is read here, before the stock method runs, so the finalizer can
        /// restore the real value later.
        /// </summary>
        internal static void BeginChargeSlider(bool active, int dispenserId, PlanetFactory factory,
                                               PlanetTransport transport, PowerSystem powerSystem,
                                               Slider slider, out ChargeSliderState state)
        {
            state = default;
            if (!active || dispenserId == 0 || factory == null || transport?.dispenserPool == null ||
                slider == null || (uint)dispenserId >= (uint)transport.dispenserPool.Length)
                return;
            var dispenser = transport.dispenserPool[dispenserId];
            // A dispenser whose id differs from its slot is treated as stale and skipped. So is
            // one whose entity has no item proto or whose consumer index is out of range.
            if (dispenser == null || dispenser.id != dispenserId ||
                factory.entityPool == null || (uint)dispenser.entityId >= (uint)factory.entityPool.Length ||
                LDB.items?.Select(factory.entityPool[dispenser.entityId].protoId) == null ||
                powerSystem?.consumerPool == null || (uint)dispenser.pcId >= (uint)powerSystem.consumerPool.Length)
                return;
            state = new ChargeSliderState
            {
                Slider = slider, Listeners = slider.onValueChanged, Planet = factory.planet,
                Charge = powerSystem.consumerPool[dispenser.pcId].workEnergyPerTick,
                AdditionalChargeScale = 1f
            };
            // Detach listeners while the stock method updates the slider; the finalizer restores them.
            slider.onValueChanged = new Slider.SliderEvent();
        }

        /// <summary>
        /// Runs whether or not the stock method threw. Returning the exception unchanged lets it
        /// propagate, and only a clean run rescales the slider.
        /// </summary>
        private static Exception EndChargeSlider(ChargeSliderState __state, Exception __exception)
        {
            FinishChargeSlider(__state, __exception == null);
            return __exception;
        }

        /// <summary>
        /// For example, a maxValue of 100 with scale 1 at radius 500 becomes 250, and a saved
        /// charge of 600,000 shows as 120. The value uses integer division, so it is truncated. The
        /// finally block reattaches the listeners even if the rescaling throws.
        /// </summary>
        internal static void FinishChargeSlider(ChargeSliderState state, bool succeeded)
        {
            if (state.Slider == null) return;
            try
            {
                if (succeeded)
                {
                    var scaled = ScaleSliderMax(state.Slider.maxValue * state.AdditionalChargeScale, state.Planet,
                        state.Slider.minValue);
                    // Assigns maxValue only when it changes, so an unchanged slider is not touched
                    // again.
                    if (state.Slider.maxValue != scaled) state.Slider.maxValue = scaled;
                    state.Slider.SetValueWithoutNotify(state.Charge / SliderStep);
                }
            }
            finally { state.Slider.onValueChanged = state.Listeners; }
        }

        /// <summary>
        /// PasteToFactoryObject is an instance method, so the factory is argument 2 and the entity
        /// id is argument 1.
        /// </summary>
        private static IEnumerable<CodeInstruction> PastePower(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return ClampPowerStore(instructions, __originalMethod, OpCodes.Ldarg_2, OpCodes.Ldarg_1);
        }

        private static IEnumerable<CodeInstruction> PrebuildPower(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // ApplyPrebuildParametersToEntity is static. ClampPowerStore turns this Ldarg_S into
            // argument 5, the factory, and argument 0 is the entity id.
            return ClampPowerStore(instructions, __originalMethod, OpCodes.Ldarg_S, OpCodes.Ldarg_0);
        }

        /// <summary>
        /// Anchors on the single load of DispenserComponent.pcId, which must be followed by ldelema
        /// PowerConsumerComponent. The store into workEnergyPerTick is six instructions later for a
        /// static method and seven for an instance method. It must be preceded by ldc.i4.2,
        /// ldelem.i4 and conv.i8, which read element 2 of an int array as a long. The factory, the
        /// entity id and a call to ClampToTarget are inserted before the store, so the clamped
        /// value is the one stored.
        /// </summary>
        private static IEnumerable<CodeInstruction> ClampPowerStore(
            IEnumerable<CodeInstruction> instructions, MethodBase original,
            OpCode factoryLoad, OpCode entityLoad)
        {
            var code = new List<CodeInstruction>(instructions);
            var consumerId = DeclaredField(typeof(DispenserComponent), "pcId");
            var power = DeclaredField(typeof(PowerConsumerComponent), "workEnergyPerTick");
            var lookup = UniqueIndex(code, i => i.LoadsField(consumerId), original);
            var store = lookup + (original.IsStatic ? 6 : 7);
            // The store must carry no labels or exception blocks. Otherwise a jump to it would
            // skip the inserted call and reach the store with a different stack.
            if (store >= code.Count || code[lookup + 1].opcode != OpCodes.Ldelema ||
                !Equals(code[lookup + 1].operand, typeof(PowerConsumerComponent)) ||
                code[store - 3].opcode != OpCodes.Ldc_I4_2 ||
                code[store - 2].opcode != OpCodes.Ldelem_I4 ||
                code[store - 1].opcode != OpCodes.Conv_I8 ||
                !code[store].StoresField(power) || HasEntry(code[store]))
                throw Missing(original);
            code.InsertRange(store, new[]
            {
                original.IsStatic ? new CodeInstruction(factoryLoad, (byte)5)
                                  : new CodeInstruction(factoryLoad),
                new CodeInstruction(entityLoad), Call("ClampToTarget")
            });
            return code;
        }

        /// <summary>
        /// The stack supplies the value, the factory and the entity id in that order. The stock
        /// draw comes from the entity's item prefab. Planets that are not clamped, and entities
        /// without a prefab, keep the pasted value.
        /// </summary>
        private static long ClampToTarget(long absolute, PlanetFactory factory, int entityId)
        {
            var planet = factory.planet;
            if (!ClampsChargePower(planet)) return absolute;
            var prefab = LDB.items.Select(factory.entityPool[entityId].protoId)?.prefabDesc;
            return prefab == null ? absolute
                : ClampChargePower(absolute, prefab.workEnergyPerTick, planet, ActiveLogisticsChargeScale());
        }

        /// <summary>
        /// Resolves the helper by its name on this class, so renaming ClampToTarget or
        /// ScaleHandPower breaks patching.
        /// </summary>
        private static CodeInstruction Call(string helper)
        {
            return new CodeInstruction(OpCodes.Call, DeclaredMethod(typeof(DispenserPowerPatches), helper));
        }
        private static bool HasEntry(CodeInstruction instruction)
        {
            return ((System.Collections.IList)BranchLabels.GetValue(instruction)).Count != 0 ||
                instruction.blocks.Count != 0;
        }

        /// <summary>
        /// Throws when the predicate matches zero instructions or more than one, so an ambiguous
        /// site is never patched.
        /// </summary>
        private static int UniqueIndex(List<CodeInstruction> code,
            Predicate<CodeInstruction> predicate, MethodBase original)
        {
            var first = code.FindIndex(predicate);
            if (first < 0 || code.FindIndex(first + 1, predicate) >= 0) throw Missing(original);
            return first;
        }

        private static InvalidOperationException Missing(MethodBase original)
        {
            return new InvalidOperationException("Missing unique dispenser power site in " +
                original.DeclaringType.Name + "." + original.Name);
        }
    }
}

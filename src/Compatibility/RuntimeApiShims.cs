/*
 * The game's runtime (Unity 2022's Mono class library) has double.IsFinite, float.IsFinite and the
 * BitConverter single/int bit conversions; the net472 reference assemblies this plug-in builds
 * against lack them. These static extensions give the same calls the same results; they sit in
 * the global namespace so every file sees them as it would see the runtime's own members.
 */
using System;

internal static class RuntimeApiShims
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(BitConverter)
    {
        public static float Int32BitsToSingle(int value) => BitConverter.ToSingle(BitConverter.GetBytes(value), 0);
        public static int SingleToInt32Bits(float value) => BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
    }
}

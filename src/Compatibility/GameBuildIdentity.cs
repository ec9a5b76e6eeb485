/*
 * Decides in two stages whether the running game may keep the mod active. CheckStatic reads the
 * Unity version, the game assembly's MVID and the SHA-256 of its file on disk. A Unity major other
 * than 2022 stops it with a Reason; any other mismatch only adds to CompatibilityWarning and still
 * sets StaticVerified. TryReadRuntimeVersion must run afterwards, once the game reports its
 * version, and returns false for any identity that has not passed the static stage. Both stages
 * write into the same BuildIdentity, so their warnings build up in one "; "-separated string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using TitanWorlds.Diagnostics;
using UnityEngine;

namespace TitanWorlds.Compatibility
{
    /// <summary>
    /// Compares the running game against the DSP build Titan Worlds was verified on. A different
    /// Unity major version or game major series is rejected. A build in the same series whose
    /// assembly hash, MVID, Unity revision or game revision differs is accepted with a
    /// compatibility warning.
    /// </summary>
    public static class GameBuildIdentity
    {
        /// <summary>
        /// The three strings decide the exact-assembly match in the static stage. The hash and MVID
        /// are compared ignoring case, and the Unity string is compared exactly.
        /// </summary>
        public const string ExpectedAssemblySha256 = "ef314425dade51f529f184f07be136cd3c2660a6a81515603c7226fbe7ab1d8c";
        public const string ExpectedAssemblyMvid = "4da04a9a-1afb-4478-934f-c1a2256c5347";
        public const string ExpectedUnityVersion = "2022.3.62f3c1";
        public const string ExpectedGameVersion    = "0.10.35.29151";
        public const int    ExpectedGameBuild      = 29151;
        /// <summary>
        /// Only these three numbers can stop the mod: the Unity major in the static stage, and the
        /// game major and minor at runtime. Every other expected value only decides whether a
        /// warning is added.
        /// </summary>
        public const int    ExpectedUnityMajor     = 2022;
        public const int    ExpectedGameMajor      = 0;
        public const int    ExpectedGameMinor      = 10;

        /// <summary>
        /// Static identity: the game assembly's MVID and SHA-256 and the Unity runtime version.
        /// The runtime game version is checked later by <see cref="TryReadRuntimeVersion"/>.
        /// </summary>
        public static BuildIdentity CheckStatic()
        {
            // Any failure here returns an identity with StaticVerified false and only a Reason, so
            // the runtime stage will refuse it.
            string unity;
            try
            {
                unity = Application.unityVersion ?? "";
            }
            catch (Exception ex)
            {
                return new BuildIdentity
                {
                    Reason = "could not read the Unity version: " + ex.GetType().Name,
                };
            }

            // Starts as empty strings so the catch below can still report anything read before the
            // failure, such as an MVID read before Location threw.
            string mvid = "";
            string location = "";
            string managedFallback = "";
            try
            {
                // The assembly that defines GameData is the one whose identity is checked.
                Assembly gameAssembly = typeof(GameData).Assembly;
                mvid = gameAssembly.ManifestModule.ModuleVersionId.ToString();
                location = gameAssembly.Location ?? "";
                if (string.IsNullOrEmpty(location))
                {
                    // An assembly loaded from memory reports an empty location; fall back to the
                    // managed directory.
                    managedFallback = TryGetManagedPath();
                }
            }
            catch (Exception ex)
            {
                return new BuildIdentity
                {
                    UnityVersion = unity,
                    AssemblyMvid = mvid,
                    Reason = "could not read the original assembly identity: " + ex.GetType().Name,
                };
            }

            // The parameterised overload does the rest, so the decision logic can also be called
            // with plain values and no Unity or loader lookups.
            return CheckStatic(unity, mvid, location, managedFallback, TryGetBepInExVersion());
        }

        /// <summary>
        /// Core of <see cref="CheckStatic()"/> with its inputs as parameters: resolves and hashes
        /// the assembly file, applies the Unity major gate and records mismatches against the
        /// tested build.
        /// </summary>
        internal static BuildIdentity CheckStatic(
            string unityVersion, string assemblyMvid,
            string loadedLocation, string managedPath, string bepInExVersion)
        {
            // Null inputs become empty strings, so later comparisons never see null; an empty
            // Unity version then fails TryParseUnityMajor.
            var id = new BuildIdentity
            {
                UnityVersion = unityVersion ?? "",
                AssemblyMvid = assemblyMvid ?? "",
            };

            // On failure TryResolveAssemblyPath always reports inMemory as false, so a failed
            // lookup is never recorded as a memory load.
            if (!TryResolveAssemblyPath(loadedLocation, managedPath, out string path, out bool inMemory))
            {
                id.AssemblyLoadedFromMemory = inMemory;
                id.Reason = "the loaded Assembly-CSharp.dll path is not readable.";
                return id;
            }
            id.AssemblyLoadedFromMemory = inMemory;

            try
            {
                // The hash is taken from the resolved file on disk; for an in-memory load that is
                // the managed-directory copy.
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                    id.AssemblySha256 = Hex(sha.ComputeHash(fs));
            }
            catch (Exception ex)
            {
                // A read error stops before the Unity gate and leaves StaticVerified false.
                id.Reason = "could not read the original assembly identity: " + ex.GetType().Name;
                return id;
            }

            // Unity is the renderer + coordinate system + Vector math foundation the whole
            // mod rests on; a different Unity major version is a harder stop than a
            // different DSP build, which could plausibly carry the same Unity runtime.
            if (!TryParseUnityMajor(id.UnityVersion, out int unityMajor)
                || unityMajor != ExpectedUnityMajor)
            {
                // This hard stop happens before the hash, MVID and Unity-string comparisons, so no
                // warning is recorded alongside this Reason.
                id.Reason = "unsupported major Unity runtime version " + id.UnityVersion
                    + " (expected Unity " + ExpectedUnityMajor + ".x).";
                return id;
            }

            bool hashMatches = string.Equals(id.AssemblySha256, ExpectedAssemblySha256,
                StringComparison.OrdinalIgnoreCase);
            bool mvidMatches = string.Equals(id.AssemblyMvid, ExpectedAssemblyMvid,
                StringComparison.OrdinalIgnoreCase);
            bool unityMatches = string.Equals(id.UnityVersion, ExpectedUnityVersion,
                StringComparison.Ordinal);

            // An exact match needs all three to agree. For example, the same hash and MVID under
            // Unity 2022.3.10f1 pass the major gate but give the warning "Unity runtime
            // (2022.3.10f1) differs from tested build". If both hash and MVID differ, it reads
            // "Assembly-CSharp.dll SHA-256; Assembly-CSharp.dll MVID differs from tested build".
            id.ExactAssemblyMatched = hashMatches && mvidMatches && unityMatches;
            if (!id.ExactAssemblyMatched)
            {
                var mismatches = "";
                if (!hashMatches) mismatches = AppendWarningPart(mismatches, "Assembly-CSharp.dll SHA-256");
                if (!mvidMatches) mismatches = AppendWarningPart(mismatches, "Assembly-CSharp.dll MVID");
                if (!unityMatches) mismatches = AppendWarningPart(mismatches, "Unity runtime (" + id.UnityVersion + ")");
                id.CompatibilityWarning = AppendWarningPart(id.CompatibilityWarning,
                    mismatches + " differs from tested build");
            }

            // Only reached when no hard stop occurred, so identities from the early returns leave
            // BepInExVersion unset.
            id.BepInExVersion = string.IsNullOrEmpty(bepInExVersion) ? "unknown" : bepInExVersion;
            // True even with warnings; it means only that no hard stop was hit.
            id.StaticVerified = true;
            return id;
        }

        /// <summary>
        /// Takes the digits before the first dot, so "2022.3.62f3c1" gives 2022. NumberStyles.None
        /// rejects signs and whitespace, so "-1" or " 2022" fail, and the major &gt; 0 test refuses
        /// 0.
        /// </summary>
        internal static bool TryParseUnityMajor(string unityVersion, out int major)
        {
            major = 0;
            if (string.IsNullOrEmpty(unityVersion)) return false;
            int dot = unityVersion.IndexOf('.');
            string head = dot >= 0 ? unityVersion.Substring(0, dot) : unityVersion;
            return int.TryParse(head, NumberStyles.None, CultureInfo.InvariantCulture, out major)
                   && major > 0;
        }

        /// Parses the first two fields of a game version string; the later fields may change
        /// without affecting the result.
        internal static bool TryParseGameMajorMinor(string gameVersion, out int major, out int minor)
        {
            // For example, "0.10.35.29151" gives major 0 and minor 10, and "0.10" alone is enough,
            // but "0" fails. If the minor field does not parse, major may already hold its parsed
            // value while the method returns false.
            major = 0;
            minor = 0;
            if (string.IsNullOrEmpty(gameVersion)) return false;
            string[] parts = gameVersion.Split('.');
            if (parts.Length < 2) return false;
            return int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out major)
                   && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor);
        }

        /// <summary>
        /// Gates use this to decide "same DSP major series": version (0, 10).
        /// </summary>
        public static bool IsSupportedMajorGameVersion(int major, int minor)
        {
            return major == ExpectedGameMajor && minor == ExpectedGameMinor;
        }

        /// <summary>
        /// Two full version strings represent the same major release when their first two fields
        /// agree, regardless of revision, patch or build.
        /// </summary>
        public static bool IsSameMajorGameVersion(string versionA, string versionB)
        {
            // Returns false if either string fails to parse, so two unparseable strings are never
            // treated as the same series.
            return TryParseGameMajorMinor(versionA, out int majorA, out int minorA)
                   && TryParseGameMajorMinor(versionB, out int majorB, out int minorB)
                   && majorA == majorB && minorA == minorB;
        }

        /// <summary>
        /// Non-blocking build notice for a supported major series whose exact build differs from
        /// the tested release. The plugin continues to run; the notice recommends a backup and
        /// states that reported behaviour on unverified builds is the player's responsibility.
        /// </summary>
        internal static string BuildUnverifiedBuildNotice(BuildIdentity identity, bool zh)
        {
            // A null identity or an empty field prints "unknown" instead of throwing.
            var observed = string.IsNullOrEmpty(identity?.GameVersion) ? "unknown" : identity.GameVersion;
            var unity = string.IsNullOrEmpty(identity?.UnityVersion) ? "unknown" : identity.UnityVersion;
            // The tested version and Unity text in both languages are literals, not built from the
            // constants above, so changing the constants does not update this notice.
            return zh
                ? "Titan Worlds 已在 DSP 0.10.35.29151（Unity 2022.3.62f3c1）完成完整验证。"
                  + "当前检测到 DSP " + observed + "（Unity " + unity + "），属于同一大版本系列，"
                  + "插件将继续运行而不设门禁。请备份存档；在未验证版本上遇到的任何错误或异常需由玩家自行承担。"
                : "Titan Worlds was fully verified on DSP 0.10.35.29151 (Unity 2022.3.62f3c1)."
                  + " Detected DSP " + observed + " (Unity " + unity + ") in the same major series;"
                  + " continuing without a version gate. Please back up your saves."
                  + " Any errors encountered on unverified builds are at your own risk.";
        }

        /// <summary>
        /// Joins with "; ", and an empty or null existing value returns part alone. For example,
        /// "A" plus "B" gives "A; B".
        /// </summary>
        private static string AppendWarningPart(string existing, string part)
        {
            if (!string.IsNullOrEmpty(existing)) return existing + "; " + part;
            return part;
        }

        /// <summary>
        /// Where the game code actually lives: the loaded assembly's recorded path when it names
        /// an existing file, otherwise Assembly-CSharp.dll in the managed directory.
        ///
        /// Returns false rather than guessing when nothing resolves.
        /// </summary>
        internal static bool TryResolveAssemblyPath(
            string loadedLocation, string managedPath,
            out string resolvedPath, out bool loadedFromMemory)
        {
            // A non-empty recorded location is final: if that file is missing, the method fails
            // without trying the managed directory.
            if (!string.IsNullOrEmpty(loadedLocation))
            {
                loadedFromMemory = false;
                if (!File.Exists(loadedLocation))
                {
                    resolvedPath = null;
                    return false;
                }
                resolvedPath = loadedLocation;
                return true;
            }

            // The fallback is used only for an empty location, and loadedFromMemory = true marks
            // that the hash will come from this file.
            if (!string.IsNullOrEmpty(managedPath))
            {
                string candidate = Path.Combine(managedPath, "Assembly-CSharp.dll");
                if (File.Exists(candidate))
                {
                    resolvedPath = candidate;
                    loadedFromMemory = true;
                    return true;
                }
            }

            resolvedPath = null;
            loadedFromMemory = false;
            return false;
        }

        /// <summary>
        /// NoInlining keeps the BepInEx type references out of the caller's compiled body, so they
        /// are resolved only when this method itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string TryGetManagedPath()
        {
            // Reached only when the game assembly reports no Location (loaded from memory).
            try { return BepInEx.Paths.ManagedPath ?? ""; }
            catch { return ""; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string TryGetBepInExVersion()
        {
            // Version of the BepInEx loader running this plugin.
            try { return typeof(BepInEx.BaseUnityPlugin).Assembly.GetName().Version.ToString(); }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Finishes verification once the runtime game version is readable.
        ///
        /// Returns true when the version belongs to the supported major series. Returns false
        /// while the version is not yet readable (build 0) or when it is from another series.
        /// </summary>
        public static bool TryReadRuntimeVersion(BuildIdentity identity)
        {
            // Returns false for identities that failed or skipped CheckStatic.
            if (identity == null || !identity.StaticVerified) return false;

            int major, minor, release, build;
            string full;
            try
            {
                // Reading the game version can throw. Reason is then set, but StaticVerified stays
                // true.
                Version v = GameConfig.gameVersion;
                major = v.Major;
                minor = v.Minor;
                release = v.Release;
                build = v.Build;
                full = v.ToFullString();
            }
            catch (Exception ex)
            {
                identity.Reason = "could not read the runtime game version: " + ex.GetType().Name;
                return false;
            }

            return EvaluateRuntimeVersion(identity, major, minor, release, build, full);
        }

        /// <summary>
        /// Decision core of <see cref="TryReadRuntimeVersion"/> with the runtime version exposed as
        /// values. An unsupported major release is a hard stop; an unverified revision/patch build
        /// is accepted with a compatibility warning.
        /// </summary>
        internal static bool EvaluateRuntimeVersion(
            BuildIdentity identity, int major, int minor, int release, int build, string fullString)
        {
            // The same guard is repeated because this core can be called directly.
            if (identity == null || !identity.StaticVerified) return false;

            // The version and build are stored before the build check, so even a read that is not
            // ready yet leaves them on the identity.
            identity.GameVersion = fullString;
            identity.GameBuild = build;

            // A build of 0 or below means the version is not readable yet. The method returns
            // false without setting Reason or the verified flags, so a later call can still
            // succeed.
            if (build <= 0) return false;

            // For example, 0.11.x gives major 0 and minor 11, and 1.0.x gives major 1; both end
            // here with a Reason and both flags cleared.
            if (!IsSupportedMajorGameVersion(major, minor))
            {
                identity.GameVersionVerified = false;
                identity.ExactGameVersionMatched = false;
                identity.Reason = "unsupported major game version " + fullString
                    + " (supported series: " + ExpectedGameMajor + "." + ExpectedGameMinor + ".*"
                    + ", tested: 0.10.35.29151).";
                return false;
            }

            identity.GameVersionVerified = true;
            // An exact match needs both the full string and the build to agree. For example,
            // "0.10.35.29152" with build 29152 is verified but not exact, and appends "game
            // version 0.10.35.29152 differs from tested 0.10.35.29151" after any static warning.
            identity.ExactGameVersionMatched = string.Equals(fullString, ExpectedGameVersion, StringComparison.Ordinal)
                                                   && build == ExpectedGameBuild;
            if (!identity.ExactGameVersionMatched)
                identity.CompatibilityWarning = AppendWarningPart(identity.CompatibilityWarning,
                    "game version " + fullString + " differs from tested " + ExpectedGameVersion);
            return true;
        }

        /// <summary>
        /// The digest comparison ignores case, so only the hex digits of this result matter for the
        /// match.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            return SnapshotJson.ToHex(bytes);
        }
    }
}

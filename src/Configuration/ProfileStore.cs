/*
 * Reads which user generation profile is selected and loads it, and writes profile and selection
 * files without leaving a half-written target. The selection comes from a single --tw-profile=
 * command-line switch, or failing that from selected-profile.txt, and the name maps to
 * profiles/<name>.json, which must declare the same name. Every write goes through WriteAtomic:
 * ProfileFileWrite.WithTemporary stages the bytes in a uniquely named file beside the target, then
 * the commit step, under a process-wide lock, either moves it into place or swaps it in with
 * File.Replace while keeping a backup until the swap succeeds.
 */
using System;
using System.IO;
using System.Text;
using TitanWorlds.Diagnostics;
using TitanWorlds.Models;

namespace TitanWorlds.Configuration
{
    internal static class ProfileFileWrite
    {
        /// <summary>
        /// commit receives the staged file's path after it has been flushed and closed; the staged
        /// file is deleted afterwards whether commit returned or threw, which does nothing once
        /// commit has moved it away.
        /// </summary>
        internal static void WithTemporary(string path, byte[] bytes, Action<string> commit)
        {
            // A timestamp-only name is not sufficient: concurrent writers can create the
            // same name in the same frame/second and then delete each other's staged file.
            string directory = Path.GetDirectoryName(path);
            // Staging in the target's own directory keeps the file on the same volume, which
            // File.Replace requires.
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            // CreateNew makes a name collision fail instead of overwriting a file that already
            // exists.
            FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            try
            {
                using (stream)
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) also flushes the operating-system buffers to disk before the
                    // file is committed.
                    stream.Flush(true);
                }
                commit(temporary);
            }
            finally { DeleteTemporary(temporary); }
        }

        /// <summary>
        /// On success the old content sits briefly at a unique .bak name and is then deleted. On
        /// IOException or UnauthorizedAccessException the backup is restored if possible and the
        /// original error rethrown, unless RecoverBackup throws its own error first.
        /// </summary>
        internal static void ReplaceWithBackup(string temporary, string path)
        {
            string backup = path + "." + Guid.NewGuid().ToString("N") + ".bak";
            try { File.Replace(temporary, path, backup); }
            catch (IOException error) { RecoverBackup(path, backup, error); throw; }
            catch (UnauthorizedAccessException error) { RecoverBackup(path, backup, error); throw; }
            DeleteTemporary(backup);
        }

        private static void RecoverBackup(string path, string backup, Exception replaceError)
        {
            // Restores the backup only when the target is missing, so an existing target is never
            // overwritten here; move errors are swallowed and handled by the check below.
            if (File.Exists(backup) && !File.Exists(path))
            {
                try { File.Move(backup, path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Any backup still present, whether the move failed or was not tried, is reported by
            // its path with the replace error as the inner exception, rather than being deleted.
            if (File.Exists(backup))
                throw new IOException("Profile replacement failed. The previous file is retained at " + backup
                    + ".", replaceError);
        }

        /// <summary>
        /// Best effort: IO and access errors are ignored so cleanup never replaces the outcome of
        /// the write; it is also used for backups.
        /// </summary>
        private static void DeleteTemporary(string path)
        {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public static class ProfileStore
    {
        public const string CommandLinePrefix = "--tw-profile=";
        public const string SelectedFileName = "selected-profile.txt";
        public const string ProfileExtension = ".json";
        /// <summary>
        /// Emits no byte order mark, so written files hold only the content's own bytes.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        /// <summary>
        /// Serialises only the commit step among writers in this process; staging runs outside the
        /// lock, each writer into its own unique file.
        /// </summary>
        private static readonly object WriteLock = new object();

        public static string ConfigDirectory
        { get { return Path.Combine(BepInEx.Paths.ConfigPath, "TitanWorlds"); } }
        public static string ProfilesDirectory
        { get { return Path.Combine(ConfigDirectory, "profiles"); } }
        public static string SelectedFile
        { get { return Path.Combine(ConfigDirectory, SelectedFileName); } }

        /// <summary>
        /// false with a null error means no profile is selected; false with an error means a
        /// selection exists but could not be read or loaded.
        /// </summary>
        public static bool TryGetSelected(out P2Profile profile, out string error)
        {
            return TryGetSelected(ConfigDirectory, Environment.GetCommandLineArgs(), out profile, out error);
        }

        internal static bool TryGetSelected(string configDirectory, string[] arguments,
            out P2Profile profile, out string error)
        {
            profile = null;
            error = null;
            string name = SelectedName(Path.Combine(configDirectory, SelectedFileName), arguments, out error);
            if (error != null) return false;
            if (string.IsNullOrEmpty(name)) return false;
            // The selected name is used as given to build profiles/<name>.json under the config
            // directory.
            string path = Path.Combine(configDirectory, "profiles", name + ProfileExtension);
            if (!File.Exists(path))
            {
                error = "the selected Titan Worlds profile '" + name + "' is missing (" + path + ").";
                return false;
            }
            try
            {
                JsonValue value = JsonValue.Parse(File.ReadAllText(path, Encoding.UTF8));
                profile = P2Profile.FromJson(value);
                // Compared with ordinal string equality: a profile selected as "Big" whose file
                // declares "big" is rejected.
                if (profile.Name != name)
                {
                    error = "profile file '" + name + "' declares a different name '" + profile.Name + "'.";
                    profile = null;
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                // Any failure while parsing or building the profile is returned as an error
                // message instead of propagating.
                error = "the selected Titan Worlds profile '" + name + "' is invalid: " + exception.Message;
                profile = null;
                return false;
            }
        }

        private static string SelectedName(string selectedFile, string[] arguments, out string error)
        {
            error = null;
            string fromArgument = null;
            // A repeated switch is an error even when both values are the same.
            foreach (string argument in arguments)
            {
                if (argument == null || !argument.StartsWith(CommandLinePrefix, StringComparison.Ordinal)) continue;
                if (fromArgument != null)
                {
                    error = "the Titan Worlds profile switch was passed more than once.";
                    return null;
                }
                // Text after the prefix is trimmed: "--tw-profile= Big " selects "Big".
                fromArgument = argument.Substring(CommandLinePrefix.Length).Trim();
            }
            // Any switch overrides the file, including an empty or "none" value, which turns
            // selection off without reading the file.
            if (fromArgument != null)
            {
                if (fromArgument.Length == 0 || fromArgument == "none") return null;
                return fromArgument;
            }
            if (!File.Exists(selectedFile)) return null;
            try
            {
                string content = File.ReadAllText(selectedFile, Encoding.UTF8).Trim();
                if (content.Length == 0 || content == "none") return null;
                return content;
            }
            catch (Exception exception)
            {
                error = "the selected-profile file could not be read: " + exception.Message;
                return null;
            }
        }

        /// <summary>
        /// Validation runs before any directory or file is touched. The file name comes from
        /// profile.Name, the same name TryGetSelected later requires inside the file.
        /// </summary>
        public static void WriteProfileFile(P2Profile profile)
        {
            P2Profile.Validate(profile);
            Directory.CreateDirectory(ProfilesDirectory);
            string path = Path.Combine(ProfilesDirectory, profile.Name + ProfileExtension);
            WriteAtomic(path, profile.ToJson().ToJson(true));
        }

        public static void SelectProfile(string name)
        {
            Directory.CreateDirectory(ConfigDirectory);
            // A null name writes an empty file, which SelectedName reads as no selection.
            WriteAtomic(SelectedFile, name == null ? "" : name);
        }

        public static void WriteAtomic(string path, string content)
        {
            // Resolving the full path first makes the staged file land in the target's own
            // directory even when a relative path is given.
            path = Path.GetFullPath(path);
            ProfileFileWrite.WithTemporary(path, Utf8.GetBytes(content ?? ""), temporary =>
            {
                lock (WriteLock)
                {
                    // File.Replace needs an existing target, so a first write uses Move, which
                    // fails if the target has appeared in the meantime.
                    if (File.Exists(path)) ProfileFileWrite.ReplaceWithBackup(temporary, path);
                    else File.Move(temporary, path);
                }
            });
        }
    }
}

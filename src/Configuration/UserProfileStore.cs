/*
 * Keeps each profile as name.json in one folder and guards changes with revisions. Names pass
 * Windows-style reserved-name and character rules before any path is built. A revision records the
 * full path, UTC creation and write times, and a SHA-256 hash of the bytes. Save, when given a
 * revision, and Delete compare the stored revision with a fresh one under a process-wide lock
 * before touching the file. Load reads at most one character past the size limit and hands the
 * text to UserProfileJson.Parse.
 */
using TitanWorlds.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TitanWorlds.Configuration
{
    /// <summary>Captured bytes identity for an exclusive profile mutation.</summary>
    public sealed class UserProfileRevision
    {
        internal UserProfileRevision(string path, DateTime created, DateTime modified, string hash)
        { Path = path; Created = created; Modified = modified; Hash = hash; }
        internal string Path { get; }
        internal DateTime Created { get; }
        internal DateTime Modified { get; }
        internal string Hash { get; }
        /// <summary>
        /// All four parts must agree, so rewriting identical bytes still counts as a change if the
        /// write time moved.
        /// </summary>
        internal bool Matches(UserProfileRevision revision) => Path == revision.Path
            && Created == revision.Created && Modified == revision.Modified && Hash == revision.Hash;
    }
    public sealed class UserProfileChangedException : IOException
    { internal UserProfileChangedException() : base("The profile changed or was removed. Open the profile list and confirm the operation again.") { } }

    /// <summary>Managed-code-only filesystem adapter for a caller-selected user-profile folder.</summary>
    public sealed class UserProfileStore
    {
        const string Extension = ".json";
        readonly string _directory;
        public UserProfileStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Profile directory is required.", "directory");
            // The full path makes the ordinal path comparison in RequireRevision compare absolute
            // paths.
            _directory = Path.GetFullPath(directory);
        }
        public IReadOnlyList<string> List()
        {
            var names = new List<string>();
            try
            {
                foreach (string path in Directory.EnumerateFiles(_directory, "*.json"))
                    if (string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase))
                    {
                        // Files whose names the store could never address are left out of the
                        // list.
                        string name = Path.GetFileNameWithoutExtension(path); if (IsValidName(name)) names.Add(name);
                    }
            }
            catch (DirectoryNotFoundException) { /* First use has no profiles. */ }
            names.Sort(StringComparer.OrdinalIgnoreCase); return names;
        }
        public NewGameSettings Load(string name)
        {
            string path = ProfilePath(name); RequireRegularFile(path);
            // One extra slot lets an over-long file produce MaximumLength plus one characters, so
            // Parse reports TooLarge instead of reading cut-off JSON.
            char[] buffer = new char[UserProfileJson.MaximumLength + 1];
            // The strict encoding throws on invalid UTF-8, and encoding detection is off.
            using (var stream = new StreamReader(path, Utf8, false))
            {
                int count = stream.ReadBlock(buffer, 0, buffer.Length);
                return UserProfileJson.Parse(new string(buffer, 0, count));
            }
        }
        public UserProfileRevision GetRevision(string name)
        {
            try { return ReadRevision(ProfilePath(name)); }
            catch (FileNotFoundException) { throw new UserProfileChangedException(); }
            catch (DirectoryNotFoundException) { throw new UserProfileChangedException(); }
        }
        public void Save(string name, NewGameSettings settings, UserProfileRevision expectedRevision = null)
        {
            // Serializing first means invalid settings fail before the folder or a temporary file
            // is created.
            string finalPath = ProfilePath(name), json = UserProfileJson.Serialize(settings);
            Directory.CreateDirectory(_directory);
            ProfileFileWrite.WithTemporary(finalPath, Utf8.GetBytes(json), temporary =>
            { lock (MutationLock) { if (expectedRevision == null) File.Move(temporary, finalPath);
                    else { RequireRevision(finalPath, expectedRevision); ProfileFileWrite.ReplaceWithBackup(temporary, finalPath); } } });
        }
        public void Rename(string name, string newName)
        {
            string oldPath = ProfilePath(name), newPath = ProfilePath(newName);
            // File.Move throws if a profile with the new name already exists.
            lock (MutationLock) { RequireRegularFile(oldPath); if (oldPath != newPath) File.Move(oldPath, newPath); }
        }
        public void Delete(string name, UserProfileRevision expectedRevision)
        {
            if (expectedRevision == null) throw new ArgumentNullException("expectedRevision");
            string path = ProfilePath(name);
            lock (MutationLock) { RequireRevision(path, expectedRevision); File.Delete(path); }
        }
        string ProfilePath(string name)
        {
            if (!IsValidName(name)) throw new ArgumentException("Use 1–64 characters for the profile name. Avoid reserved names, file path characters, and leading or trailing spaces or dots.", "name");
            return Path.Combine(_directory, name + Extension);
        }
        static bool IsValidName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 64 || name != name.Trim() || name[0] == '.' || name[name.Length - 1] == '.' || name.IndexOfAny(InvalidNameCharacters) >= 0) return false;
            foreach (char character in name) if (char.IsControl(character)) return false;
            // Reserved device names count even with an extension. Example: "Com1 .x" splits to
            // "Com1 ", trims and uppercases to "COM1", and is rejected.
            string reservedBase = name.Split('.')[0].TrimEnd().ToUpperInvariant();
            if (reservedBase == "CON" || reservedBase == "PRN" || reservedBase == "AUX" || reservedBase == "NUL" || reservedBase == "CONIN$" || reservedBase == "CONOUT$") return false;
            // COM and LPT followed by a digit 1 to 9 or a superscript 1 to 3 are reserved, so
            // "COM0" stays allowed.
            if (reservedBase.Length == 4 && (reservedBase.StartsWith("COM", StringComparison.Ordinal) || reservedBase.StartsWith("LPT", StringComparison.Ordinal)) && "123456789¹²³".IndexOf(reservedBase[3]) >= 0) return false;
            return true;
        }
        static void RequireRegularFile(string path)
        {
            // Directories and reparse points such as symbolic links are refused.
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("The profile must be a regular file.");
        }
        static UserProfileRevision ReadRevision(string path)
        {
            RequireRegularFile(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var algorithm = SHA256.Create())
            {
                // The byte limit is the largest UTF-8 size MaximumLength characters can take;
                // RequireRevision treats an oversized file as changed.
                if (stream.Length > Utf8.GetMaxByteCount(UserProfileJson.MaximumLength))
                    throw new UserProfileFormatException(UserProfileFormatError.TooLarge, "The profile file is too large. Remove it from the user-profiles folder or replace it with a valid export.", null);
                return new UserProfileRevision(path, File.GetCreationTimeUtc(path),
                    File.GetLastWriteTimeUtc(path), Convert.ToBase64String(algorithm.ComputeHash(stream)));
            }
        }
        static void RequireRevision(string path, UserProfileRevision expectedRevision)
        {
            // A revision taken for another name never matches.
            if (path != expectedRevision.Path) throw new UserProfileChangedException();
            try { if (!expectedRevision.Matches(ReadRevision(path))) throw new UserProfileChangedException(); }
            catch (FileNotFoundException) { throw new UserProfileChangedException(); }
            catch (DirectoryNotFoundException) { throw new UserProfileChangedException(); }
            catch (UserProfileFormatException) { throw new UserProfileChangedException(); }
        }
        static readonly char[] InvalidNameCharacters = "<>:\"/\\|?*".ToCharArray();
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Static, so it serializes mutations across all store instances in this process only.
        /// </summary>
        static readonly object MutationLock = new object();
    }
}

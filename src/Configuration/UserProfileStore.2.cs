/*
 * Keeps named user profiles as .json files in one folder and guards every change against edits
 * made by other code in the meantime. A name becomes a path only after strict validation, and
 * reads refuse directories, reparse points and oversize files. A revision records a file's path,
 * UTC creation and write times and SHA-256 hash. Callers obtain one with GetRevision and pass it
 * back to Save or Delete, which re-read the file under a process-wide lock and refuse the change
 * with UserProfileChangedException when any part differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TitanWorlds.Models;

namespace TitanWorlds.Configuration
{
    public sealed class UserProfileRevision
    {
        internal UserProfileRevision(string path, DateTime created, DateTime modified, string hash)
        {
            Path = path;
            Created = created;
            Modified = modified;
            Hash = hash;
        }

        internal string Path { get; }
        internal DateTime Created { get; }
        internal DateTime Modified { get; }
        internal string Hash { get; }

        /// <summary>
        /// All four parts must be equal, so rewriting a file with identical bytes still fails the
        /// match once its write time has changed.
        /// </summary>
        internal bool Matches(UserProfileRevision revision) =>
            Path == revision.Path && Created == revision.Created &&
            Modified == revision.Modified && Hash == revision.Hash;
    }

    /// <summary>
    /// Deriving from IOException lets callers that already handle file errors catch a stale
    /// revision the same way.
    /// </summary>
    public sealed class UserProfileChangedException : IOException
    {
        internal UserProfileChangedException()
            : base("The profile changed or was removed. Open the profile list and confirm the operation again.") { }
    }

    /// <summary>
    /// Owns one UserProfiles folder. Mutations are serialized within a process while every
    /// save/delete independently revalidates its target file revision.
    /// </summary>
    public sealed class UserProfileStore
    {
        private const string Extension = ".json";
        private static readonly char[] InvalidNameCharacters = "<>:\"/\\|?*".ToCharArray();
        /// <summary>
        /// No BOM is emitted when saving, and throwOnInvalid makes malformed UTF-8 fail while
        /// loading instead of being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Static, so the lock is shared by every store in the process, even stores that point at
        /// different folders.
        /// </summary>
        private static readonly object MutationLock = new object();
        private readonly string _directory;

        public UserProfileStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Profile directory is required.", "directory");
            _directory = Path.GetFullPath(directory);
        }

        /// <summary>
        /// A missing folder yields an empty list. Names that IsValidName rejects are skipped, so
        /// every listed name can be passed back to Load, Save, Rename or Delete.
        /// </summary>
        public IReadOnlyList<string> List()
        {
            var names = new List<string>();
            try
            {
                foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
                {
                    // The extension is compared again exactly, ignoring case, so only files whose
                    // extension is .json are listed.
                    if (!string.Equals(Path.GetExtension(file), Extension, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var name = Path.GetFileNameWithoutExtension(file);
                    if (IsValidName(name)) names.Add(name);
                }
            }
            catch (DirectoryNotFoundException) { }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        public NewGameSettings Load(string name)
        {
            var path = ProfilePath(name);
            RequireRegularFile(path);
            // Reading one character past the limit makes an oversize file fail in Parse as
            // TooLarge without reading the rest. For example, a 20000-character file yields 16385
            // characters.
            var buffer = new char[UserProfileJson.MaximumLength + 1];
            using (var reader = new StreamReader(path, Utf8, false))
            {
                var count = reader.ReadBlock(buffer, 0, buffer.Length);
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
            var path = ProfilePath(name);
            // Serializing first means invalid settings throw before the folder or any file is
            // touched.
            var json = UserProfileJson.Serialize(settings);
            Directory.CreateDirectory(_directory);
            ProfileFileWrite.WithTemporary(path, Utf8.GetBytes(json), temporary =>
            {
                lock (MutationLock)
                {
                    // With no revision, File.Move throws when the destination exists, so a null
                    // revision can only create a new profile; overwriting needs a revision of the
                    // current file.
                    if (expectedRevision == null)
                    {
                        File.Move(temporary, path);
                    }
                    else
                    {
                        RequireRevision(path, expectedRevision);
                        ProfileFileWrite.ReplaceWithBackup(temporary, path);
                    }
                }
            });
        }

        /// <summary>
        /// Rename takes no revision and is not checked for concurrent edits. File.Move throws if
        /// another profile already has the new name, and renaming a profile to its own name does
        /// nothing once the source is confirmed to be a regular file.
        /// </summary>
        public void Rename(string name, string newName)
        {
            var source = ProfilePath(name);
            var destination = ProfilePath(newName);
            lock (MutationLock)
            {
                RequireRegularFile(source);
                if (source != destination) File.Move(source, destination);
            }
        }

        public void Delete(string name, UserProfileRevision expectedRevision)
        {
            if (expectedRevision == null) throw new ArgumentNullException("expectedRevision");
            var path = ProfilePath(name);
            lock (MutationLock)
            {
                RequireRevision(path, expectedRevision);
                File.Delete(path);
            }
        }

        private string ProfilePath(string name)
        {
            if (!IsValidName(name))
                throw new ArgumentException("Use 1–64 characters for the profile name. Avoid reserved names, file path characters, and leading or trailing spaces or dots.", "name");
            return Path.Combine(_directory, name + Extension);
        }

        /// <summary>
        /// For example, "Aux.backup" is rejected because its stem is AUX, "LPT¹" is rejected, but
        /// "COM0" is allowed because 0 is not in the digit list.
        /// </summary>
        private static bool IsValidName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 64 || name != name.Trim() ||
                name[0] == '.' || name[name.Length - 1] == '.' || name.IndexOfAny(InvalidNameCharacters) >= 0)
                return false;
            foreach (var character in name)
                if (char.IsControl(character)) return false;

            // Windows reserves these device stems in every directory, including with extensions and
            // superscript digit variants. CONIN$ and CONOUT$ are case-insensitive console aliases.
            var stem = name.Split('.')[0].TrimEnd().ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" ||
                stem == "CONIN$" || stem == "CONOUT$") return false;
            if (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)))
                return "123456789¹²³".IndexOf(stem[3]) < 0;
            return true;
        }

        private static void RequireRegularFile(string path)
        {
            // Directories and reparse points such as symbolic links are refused, so profile reads
            // and hashes stay inside ordinary files.
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("The profile must be a regular file.");
        }

        private static UserProfileRevision ReadRevision(string path)
        {
            RequireRegularFile(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                // Check only after a handle is established so the length cannot be replaced between
                // pathname enumeration and reading. Derive the refusal's UTF-8 byte size from the
                // fixed maximum so there is one authority for the bound.
                if (stream.Length > Utf8.GetMaxByteCount(UserProfileJson.MaximumLength))
                    throw new UserProfileFormatException(UserProfileFormatError.TooLarge,
                        "The profile file is too large. Remove it from the user-profiles folder or replace it with a valid export.");
                // The hash covers the whole stream, while the two timestamps are read by path
                // rather than through the open handle.
                return new UserProfileRevision(path, File.GetCreationTimeUtc(path), File.GetLastWriteTimeUtc(path),
                    Convert.ToBase64String(sha.ComputeHash(stream)));
            }
        }

        /// <summary>
        /// A missing, oversize or differently located file is reported as a changed profile, so
        /// callers deal with a single outcome for any stale revision.
        /// </summary>
        private static void RequireRevision(string path, UserProfileRevision expectedRevision)
        {
            if (path != expectedRevision.Path) throw new UserProfileChangedException();
            try
            {
                if (!expectedRevision.Matches(ReadRevision(path))) throw new UserProfileChangedException();
            }
            catch (FileNotFoundException) { throw new UserProfileChangedException(); }
            catch (DirectoryNotFoundException) { throw new UserProfileChangedException(); }
            catch (UserProfileFormatException) { throw new UserProfileChangedException(); }
        }
    }
}

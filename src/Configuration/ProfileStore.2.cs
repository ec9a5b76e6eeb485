/*
 * Stores named generation profiles as JSON files under the BepInEx config folder and chooses which
 * one is active. The active name comes from a --tw-profile= switch if one is given, otherwise from
 * a one-line selection file. TryGetSelected then loads the matching profile file and checks it.
 * All writes go through WriteAtomic, which writes a temporary file beside the target and then
 * moves it into place or swaps it in with File.Replace.
 */
using BepInEx;
using System;
using System.IO;
using System.Text;
using TitanWorlds.Diagnostics;
using TitanWorlds.Models;

namespace TitanWorlds.Configuration;

internal static class ProfileFileWrite
{
    internal static void WithTemporary(string path, byte[] bytes, Action<string> commit)
    {
        // The temporary file sits in the target's directory, so the later move or replace stays
        // within one directory. CreateNew refuses to overwrite an existing file.
        var temporary = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
        var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            using (stream)
            {
                // Disposal finishes the file descriptor before the replacement observes the temporary file.
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes through to disk, not just to the operating system
                // buffer, before commit runs.
                stream.Flush(true);
            }

            commit(temporary);
        }
        finally
        {
            // Also runs after a successful commit, when the file has already been moved and the
            // delete has nothing to remove. Delete failures are swallowed.
            DeleteTemporary(temporary);
        }
    }

    internal static void ReplaceWithBackup(string temporary, string path)
    {
        string backup = path + "." + Guid.NewGuid().ToString("N") + ".bak";
        try
        {
            File.Replace(temporary, path, backup);
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            // If the replace failed after moving the old file aside, this tries to put it back; a
            // failed restore is ignored here and reported just below.
            if (File.Exists(backup) && !File.Exists(path))
            {
                try { File.Move(backup, path); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            // While a backup still exists, the caller gets an IOException naming its path so the
            // old content can be found. Otherwise the original exception is rethrown.
            if (File.Exists(backup))
                throw new IOException("Profile replacement failed. The previous file is retained at " + backup + ".", exception);
            throw;
        }

        DeleteTemporary(backup);
    }

    private static void DeleteTemporary(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

public static class ProfileStore
{
    public const string CommandLinePrefix = "--tw-profile=";
    public const string SelectedFileName = "selected-profile.txt";
    public const string ProfileExtension = ".json";
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    private static readonly object WriteLock = new object();

    public static string ConfigDirectory => Path.Combine(Paths.ConfigPath, "TitanWorlds");
    public static string ProfilesDirectory => Path.Combine(ConfigDirectory, "profiles");
    public static string SelectedFile => Path.Combine(ConfigDirectory, SelectedFileName);

    public static bool TryGetSelected(out P2Profile profile, out string error)
    {
        return TryGetSelected(ConfigDirectory, Environment.GetCommandLineArgs(), out profile, out error);
    }

    /// <summary>
    /// Returns false with error null when no profile is selected, and false with error set on any
    /// failure, so callers must check error to tell the two apart. The file's declared name must
    /// match the selected name exactly, case included.
    /// </summary>
    internal static bool TryGetSelected(string configDirectory, string[] arguments, out P2Profile profile, out string error)
    {
        profile = null;
        error = null;
        string name = SelectedName(Path.Combine(configDirectory, SelectedFileName), arguments, out error);
        if (error != null)
            return false;
        if (string.IsNullOrEmpty(name))
            return false;

        string path = Path.Combine(configDirectory, "profiles", name + ProfileExtension);
        if (!File.Exists(path))
        {
            error = "the selected Titan Worlds profile '" + name + "' is missing (" + path + ").";
            return false;
        }

        try
        {
            var json = JsonValue.Parse(File.ReadAllText(path, Encoding.UTF8));
            profile = P2Profile.FromJson(json);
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
            error = "the selected Titan Worlds profile '" + name + "' is invalid: " + exception.Message;
            profile = null;
            return false;
        }
    }

    /// <summary>
    /// A switch given once decides the selection alone, even when it selects none. For example,
    /// --tw-profile= Big yields Big, while --tw-profile= or --tw-profile=none yields null and the
    /// file is never read. A repeated switch is an error. The none check is case-sensitive.
    /// </summary>
    private static string SelectedName(string selectedFile, string[] arguments, out string error)
    {
        error = null;
        string fromCommand = null;
        foreach (var argument in arguments)
        {
            if (argument != null && argument.StartsWith(CommandLinePrefix, StringComparison.Ordinal))
            {
                if (fromCommand != null)
                {
                    error = "the Titan Worlds profile switch was passed more than once.";
                    return null;
                }
                fromCommand = argument.Substring(CommandLinePrefix.Length).Trim();
            }
        }

        if (fromCommand != null)
            return fromCommand.Length == 0 || fromCommand == "none" ? null : fromCommand;
        if (!File.Exists(selectedFile))
            return null;

        try
        {
            string name = File.ReadAllText(selectedFile, Encoding.UTF8).Trim();
            return name.Length == 0 || name == "none" ? null : name;
        }
        catch (Exception exception)
        {
            error = "the selected-profile file could not be read: " + exception.Message;
            return null;
        }
    }

    public static void WriteProfileFile(P2Profile profile)
    {
        P2Profile.Validate(profile);
        Directory.CreateDirectory(ProfilesDirectory);
        WriteAtomic(Path.Combine(ProfilesDirectory, profile.Name + ProfileExtension), profile.ToJson().ToJson(true));
    }

    /// <summary>
    /// A null name writes an empty file, which SelectedName reads back as no selection.
    /// </summary>
    public static void SelectProfile(string name)
    {
        Directory.CreateDirectory(ConfigDirectory);
        WriteAtomic(SelectedFile, name == null ? "" : name);
    }

    /// <summary>
    /// The lock serializes only the final replace or move among callers in this process. Null
    /// content is written as an empty file.
    /// </summary>
    public static void WriteAtomic(string path, string content)
    {
        path = Path.GetFullPath(path);
        ProfileFileWrite.WithTemporary(path, Utf8.GetBytes(content ?? ""), temporary =>
        {
            lock (WriteLock)
            {
                if (File.Exists(path))
                    ProfileFileWrite.ReplaceWithBackup(temporary, path);
                else
                    File.Move(temporary, path);
            }
        });
    }
}

/*
 * Keeps one world's roster as a JSON main file plus a ".bak" backup in a given directory, and runs
 * every public operation under a single lock. Load tries the main file first and then the backup.
 * If both files are absent it starts an empty roster. It sets IsHealthy, and Commit refuses to
 * write while that flag is false. Commit runs the caller's update on a clone and validates the
 * result. It then writes the roster to a uniquely named temporary file and publishes it with
 * File.Replace, or with File.Move when no main file exists yet. Read upgrades older schema
 * versions in memory before validating.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TrollCompanion.Core;

public sealed class RosterStore
{
    private readonly string _directory;
    private readonly long _worldId;
    private readonly string _mainPath;
    private readonly string _backupPath;
    /// <summary>
    /// The in-memory roster; it is replaced only by a successful Load or a published Commit.
    /// </summary>
    private RosterData _data;
    /// <summary>
    /// True only after the main file was read or written by this store; Commit then lets
    /// File.Replace rotate the old main into the backup, so a main file that failed to load never
    /// overwrites a good backup.
    /// </summary>
    private bool _trustedMain;
    private readonly object _gate = new();

    /// <summary>
    /// Empty after a clean load or a published commit; otherwise explains a backup recovery, a
    /// failed load or an unpublished commit.
    /// </summary>
    public string Error { get; private set; } = string.Empty;

    public RosterStore(string directory, long worldId)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("A mod data directory is required.", nameof(directory));
        }

        // Resolved once here, so later changes to the process working directory do not move the
        // files.
        _directory = Path.GetFullPath(directory);
        _worldId = worldId;
        // For worldId 42 this gives "world-42.json", and the backup becomes "world-42.json.bak";
        // invariant culture keeps digits and the minus sign independent of locale.
        _mainPath = Path.Combine(_directory, "world-" + worldId.ToString(CultureInfo.InvariantCulture) + ".json");
        _backupPath = _mainPath + ".bak";
        // IsHealthy stays false until Load succeeds, so a Commit before Load returns false.
        _data = new RosterData { WorldId = worldId };
    }

    public RosterData Data
    {
        get
        {
            lock (this._gate)
            {
                return this._data.Clone();
            }
        }
    }

    public bool IsHealthy { get; private set; }
    public bool RecoveredFromBackup { get; private set; }
    public string MainPath => this._mainPath;
    public string BackupPath => this._backupPath;

    /// <summary>
    /// Flags are reset first, so any failure path leaves the store unhealthy and blocks Commit.
    /// </summary>
    public bool Load()
    {
        lock (this._gate)
        {
            this.IsHealthy = false;
            this.Error = string.Empty;
            this.RecoveredFromBackup = false;
            this._trustedMain = false;
            try
            {
                Exception? mainError = null;
                var mainMissing = false;
                try
                {
                    this._data = Read(this._mainPath);
                    this._trustedMain = true;
                    this.IsHealthy = true;
                    return true;
                }
                catch (FileNotFoundException)
                {
                    mainMissing = true;
                }
                catch (DirectoryNotFoundException)
                {
                    mainMissing = true;
                }
                catch (Exception ex) when (IsRecoverable(ex))
                {
                    mainError = ex;
                }

                Exception? backupError = null;
                var backupMissing = false;
                try
                {
                    this._data = Read(this._backupPath);
                    this.RecoveredFromBackup = true;
                    this.IsHealthy = true;
                    this.Error = "Recovered from backup; primary file was " + (mainError == null ? "missing." : "invalid: " + mainError.Message);
                    return true;
                }
                catch (FileNotFoundException)
                {
                    backupMissing = true;
                }
                catch (DirectoryNotFoundException)
                {
                    backupMissing = true;
                }
                catch (Exception ex) when (IsRecoverable(ex))
                {
                    backupError = ex;
                }

                // Only when both files are absent is the roster treated as new; if either exists
                // but is unreadable, the IOException below leaves IsHealthy false, so no commit
                // can overwrite data that might still be repaired.
                if (mainMissing && backupMissing)
                {
                    // A file at the directory path makes both reads fail with "not found"; this
                    // check reports it instead of silently starting an empty roster.
                    if (File.Exists(this._directory))
                    {
                        throw new IOException("Roster directory is a file.");
                    }
                    this._data = new RosterData { WorldId = this._worldId };
                    this.IsHealthy = true;
                    return true;
                }
                // Reports both failures; a null error means that file was missing, for example
                // "Primary: missing; backup: <parse error>".
                throw new IOException("Neither primary roster nor backup could be loaded. Primary: " + (mainError?.Message ?? "missing") + "; backup: " + (backupError?.Message ?? "missing"));
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                this.Error = ex.Message;
                return false;
            }
        }
    }

    public bool Commit(Action<RosterData> update)
    {
        if (update == null)
        {
            throw new ArgumentNullException(nameof(update));
        }
        lock (this._gate)
        {
            // Refuses to write until a Load has succeeded, and again after any failed commit.
            if (!this.IsHealthy)
            {
                return false;
            }
            string? temporary = null;
            try
            {
                // The update runs on a clone, so an exception from the callback or from Validate
                // leaves _data at the last published state.
                var updated = this._data.Clone();
                update(updated);
                updated.Validate(this._worldId);
                // _data is later set to this further Clone rather than to the object the callback
                // received.
                var stored = updated.Clone();
                Directory.CreateDirectory(this._directory);
                temporary = this.WriteTemporary(stored);

                if (File.Exists(this._mainPath))
                {
                    // If _trustedMain is false, for example after recovering from the backup,
                    // passing null keeps the existing backup and discards the unreadable main
                    // file.
                    File.Replace(temporary, this._mainPath, this._trustedMain ? this._backupPath : null);
                }
                else
                {
                    // This is the first write for the world: the pre-update roster becomes the
                    // initial backup, so both files exist after the first commit.
                    if (!File.Exists(this._backupPath))
                    {
                        var initialBackup = this.WriteTemporary(this._data);
                        try
                        {
                            File.Move(initialBackup, this._backupPath);
                        }
                        finally
                        {
                            // After a successful Move the temporary path no longer exists and
                            // nothing is deleted; after a failed Move the orphan file is removed.
                            TryDelete(initialBackup);
                        }
                    }
                    File.Move(temporary, this._mainPath);
                }
                // Marks the temporary as consumed, so the finally block does not try to delete it.
                temporary = null;
                this._data = stored;
                this._trustedMain = true;
                this.RecoveredFromBackup = false;
                this.Error = string.Empty;
                return true;
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                // The store becomes unhealthy and later commits return false until Load runs
                // again.
                this.Error = "Roster transaction was not published: " + ex.Message;
                this.IsHealthy = false;
                return false;
            }
            finally
            {
                if (temporary != null)
                {
                    TryDelete(temporary);
                }
            }
        }
    }

    private RosterData Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var serializer = new DataContractJsonSerializer(typeof(RosterData));
        var data = serializer.ReadObject(stream) as RosterData;
        if (data == null)
        {
            throw new SerializationException("Roster has no data.");
        }
        // The migrations chain: a version 1 file fills null names, becomes 2, then has its
        // applied-stat fields reset and becomes 3; the upgrade exists only in memory until the
        // next Commit writes it.
        if (data.SchemaVersion == 1)
        {
            if (data.Companions != null)
            {
                foreach (var companion in data.Companions)
                {
                    if (companion != null)
                    {
                        companion.CustomName = companion.CustomName ?? string.Empty;
                        companion.CustomNameAuthor = companion.CustomNameAuthor ?? string.Empty;
                    }
                }
            }
            data.SchemaVersion = 2;
        }
        if (data.SchemaVersion == 2)
        {
            if (data.Companions != null)
            {
                foreach (var companion in data.Companions)
                {
                    if (companion == null)
                    {
                        continue;
                    }
                    companion.StoredMaxHealth = 0f;
                    companion.AppliedStars = -1;
                    companion.AppliedBaseHealth = 0f;
                    companion.AppliedHealthPerStar = 0f;
                    companion.AppliedStateRevision = 0L;
                    companion.AppliedHealthSequence = 0L;
                }
            }
            data.SchemaVersion = 3;
        }
        // Validation runs on every read, so a file that fails it counts as invalid and Load falls
        // back to the backup.
        data.Validate(this._worldId);
        return data;
    }

    /// <summary>
    /// A GUID name with FileMode.CreateNew never reuses an existing file; WriteThrough and
    /// Flush(true) push the bytes to disk before the caller renames the file.
    /// </summary>
    private string WriteTemporary(RosterData data)
    {
        var temporary = Path.Combine(this._directory, ".roster-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                var serializer = new DataContractJsonSerializer(typeof(RosterData));
                serializer.WriteObject(stream, data);
                stream.Flush(true);
            }
            return temporary;
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }
    }


    /// <summary>
    /// Every exception except these three counts as recoverable and is caught by the callers'
    /// filters.
    /// </summary>
    private static bool IsRecoverable(Exception error)
    {
        return error is not OutOfMemoryException and not StackOverflowException and not AccessViolationException;
    }

    /// <summary>
    /// Ignores IO and access errors, so a failed cleanup never replaces the outcome of the load or
    /// commit.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

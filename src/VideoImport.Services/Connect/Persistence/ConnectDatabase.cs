/*
 * Stores connect import sessions and their per-file transfer and import state in a local SQLite
 * database. Every public method opens its own short-lived connection from the connection string
 * built once in the constructor. All writes queue on one semaphore, while reads skip it and rely
 * on WAL mode to read alongside a writer. InitializeAsync has to run before anything else, because
 * it creates the two tables and adds any later columns to older databases. Enums are stored by
 * name and DateTimes as round-trip "O" text, and both are parsed back into records when read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using VideoImport.Services.Connect.Models;

namespace VideoImport.Services.Connect.Persistence;

/// <summary>
/// Session rows hold running file and byte totals, and SessionFiles rows hold each file's progress,
/// hashes, import outcome and destination. Rows are keyed by SessionId and by (SessionId, FileId).
/// </summary>
public sealed class ConnectDatabase : IConnectDatabase
{
    /// <summary>
    /// Built once and never changed. Each call creates a new SqliteConnection from it and does not
    /// share or keep an open connection.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Single-slot gate taken by every writing method and released in a finally block, so at most
    /// one write from this instance runs at a time. Read methods never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// With no path given, the database goes under the user's local application data folder in a
    /// VideoImport subfolder.
    /// </summary>
    public ConnectDatabase(string? dbPath = null)
    {
        var path = dbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VideoImport", "connect.db");

        // GetDirectoryName returns null or empty for a bare file name or a root path. In that case
        // nothing is created and the file opens relative to the current directory.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // ReadWriteCreate makes SQLite create the file on first open, so only the folder has to
        // exist beforehand. Shared cache lets connections in this process share one page cache.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        _connectionString = builder.ToString();
    }

    /// <summary>
    /// Idempotent schema setup that can run on every start. IF NOT EXISTS skips tables and indexes
    /// that already exist, and the column checks below add only what an older file lacks. It holds
    /// the write lock so no other write can run against a half-built schema.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken);

            await using var cmd = conn.CreateCommand();
            // WAL journaling is a property of the database file and persists, which lets the
            // unlocked readers run while a writer commits. synchronous NORMAL reduces fsync calls
            // under WAL. A new database gets FinalDestinationPath and PlannedDestinationFolder
            // straight from this CREATE, so the ALTERs below are skipped for it.
            cmd.CommandText = @"
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;

                CREATE TABLE IF NOT EXISTS SchemaInfo (
                    Version INTEGER PRIMARY KEY
                );

                CREATE TABLE IF NOT EXISTS Sessions (
                    SessionId TEXT PRIMARY KEY,
                    DeviceId TEXT NOT NULL,
                    ProfileId TEXT NOT NULL,
                    State TEXT NOT NULL,
                    CreatedAtUtc TEXT NOT NULL,
                    UpdatedAtUtc TEXT NOT NULL,
                    TotalFiles INTEGER NOT NULL,
                    TotalBytes INTEGER NOT NULL
                );

                CREATE INDEX IF NOT EXISTS IX_Sessions_DeviceId ON Sessions(DeviceId);

                CREATE TABLE IF NOT EXISTS SessionFiles (
                    SessionId TEXT NOT NULL,
                    FileId TEXT NOT NULL,
                    Name TEXT NOT NULL,
                    SizeBytes INTEGER NOT NULL,
                    Mime TEXT NOT NULL,
                    CaptureDateUtc TEXT NOT NULL,
                    DateSource TEXT NOT NULL,
                    Orientation INTEGER NOT NULL,
                    SourceRelativePath TEXT NOT NULL,
                    ProfileId TEXT NOT NULL,
                    ExpectedSha256 TEXT NOT NULL,
                    VerifiedSha256 TEXT,
                    ConfirmedOffset INTEGER NOT NULL,
                    TransferState TEXT NOT NULL,
                    ImportState TEXT,
                    FailureReason TEXT,
                    DestinationRef TEXT,
                    DeletionEligible INTEGER NOT NULL DEFAULT 0,
                    UpdatedAtUtc TEXT NOT NULL,
                    FinalDestinationPath TEXT,
                    PlannedDestinationFolder TEXT,
                    PRIMARY KEY (SessionId, FileId),
                    FOREIGN KEY (SessionId) REFERENCES Sessions(SessionId) ON DELETE CASCADE
                );

                CREATE INDEX IF NOT EXISTS IX_SessionFiles_SessionId ON SessionFiles(SessionId);
            ";
            await cmd.ExecuteNonQueryAsync(cancellationToken);

            // Add new columns if they don't exist (migration for existing DBs)
            var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var pragmaCmd = conn.CreateCommand())
            {
                pragmaCmd.CommandText = "PRAGMA table_info(SessionFiles);";
                await using var reader = await pragmaCmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    existingColumns.Add(reader.GetString(1));
                }
            }
            // SQLite has no ADD COLUMN IF NOT EXISTS, so each column is added only when the set
            // shows it is missing. Running ADD COLUMN twice would throw a duplicate-column error.
            // The added columns are nullable with no default, so existing rows read back as null.
            if (!existingColumns.Contains("FinalDestinationPath"))
            {
                await using var alterCmd = conn.CreateCommand();
                alterCmd.CommandText = "ALTER TABLE SessionFiles ADD COLUMN FinalDestinationPath TEXT;";
                await alterCmd.ExecuteNonQueryAsync(cancellationToken);
            }
            if (!existingColumns.Contains("PlannedDestinationFolder"))
            {
                await using var alterCmd = conn.CreateCommand();
                alterCmd.CommandText = "ALTER TABLE SessionFiles ADD COLUMN PlannedDestinationFolder TEXT;";
                await alterCmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Inserts one session row with the caller's timestamps and totals as given. A SessionId that
    /// already exists breaks the primary key and the insert throws; the finally still releases the
    /// lock.
    /// </summary>
    public async Task CreateSessionAsync(ConnectSessionRecord session, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                INSERT INTO Sessions (SessionId, DeviceId, ProfileId, State, CreatedAtUtc, UpdatedAtUtc, TotalFiles, TotalBytes)
                VALUES ($sessionId, $deviceId, $profileId, $state, $createdAtUtc, $updatedAtUtc, $totalFiles, $totalBytes)
            ";
            cmd.Parameters.AddWithValue("$sessionId", session.SessionId);
            cmd.Parameters.AddWithValue("$deviceId", session.DeviceId);
            cmd.Parameters.AddWithValue("$profileId", session.ProfileId);
            // Stored as the enum name, which the read methods feed back into Enum.Parse. Renaming
            // an enum member would make older rows fail to parse.
            cmd.Parameters.AddWithValue("$state", session.State.ToString());
            // The "O" format writes ISO 8601 text with seven fractional digits and the Kind
            // marker. For UTC values the strings have a fixed width, so text ordering on this
            // column matches time ordering.
            cmd.Parameters.AddWithValue("$createdAtUtc", session.CreatedAtUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$updatedAtUtc", session.UpdatedAtUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$totalFiles", session.TotalFiles);
            cmd.Parameters.AddWithValue("$totalBytes", session.TotalBytes);

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Unlocked read, at most one row because SessionId is the primary key. Returns null when no
    /// row matches.
    /// </summary>
    public async Task<ConnectSessionRecord?> GetSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT SessionId, DeviceId, ProfileId, State, CreatedAtUtc, UpdatedAtUtc, TotalFiles, TotalBytes
            FROM Sessions WHERE SessionId = $sessionId
        ";
        cmd.Parameters.AddWithValue("$sessionId", sessionId);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (await reader.ReadAsync(cancellationToken))
        {
            // Columns are read by position and must follow the SELECT list order. Enum.Parse
            // throws on a stored name that is not a ConnectSessionState member. RoundtripKind
            // restores the DateTime Kind from the trailing Z or offset.
            return new ConnectSessionRecord(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                Enum.Parse<ConnectSessionState>(reader.GetString(3)),
                DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind),
                DateTime.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
                reader.GetInt32(6),
                reader.GetInt64(7)
            );
        }
        return null;
    }

    /// <summary>
    /// Uses IX_Sessions_DeviceId and returns newest first by sorting the CreatedAtUtc text. An
    /// unknown device gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<ConnectSessionRecord>> GetSessionsForDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        var list = new List<ConnectSessionRecord>();
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT SessionId, DeviceId, ProfileId, State, CreatedAtUtc, UpdatedAtUtc, TotalFiles, TotalBytes
            FROM Sessions WHERE DeviceId = $deviceId ORDER BY CreatedAtUtc DESC
        ";
        cmd.Parameters.AddWithValue("$deviceId", deviceId);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(new ConnectSessionRecord(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                Enum.Parse<ConnectSessionState>(reader.GetString(3)),
                DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind),
                DateTime.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
                reader.GetInt32(6),
                reader.GetInt64(7)
            ));
        }
        return list;
    }

    /// <summary>
    /// Returns every session, newest first, with no filter or paging. On an empty table the list is
    /// empty.
    /// </summary>
    public async Task<IReadOnlyList<ConnectSessionRecord>> GetAllSessionsAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<ConnectSessionRecord>();
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT SessionId, DeviceId, ProfileId, State, CreatedAtUtc, UpdatedAtUtc, TotalFiles, TotalBytes
            FROM Sessions ORDER BY CreatedAtUtc DESC
        ";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(new ConnectSessionRecord(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                Enum.Parse<ConnectSessionState>(reader.GetString(3)),
                DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind),
                DateTime.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
                reader.GetInt32(6),
                reader.GetInt64(7)
            ));
        }
        return list;
    }

    /// <summary>
    /// Sets only State and always stamps UpdatedAtUtc with the current UTC time. An unknown
    /// sessionId matches no rows and the call returns without error.
    /// </summary>
    public async Task UpdateSessionStateAsync(string sessionId, ConnectSessionState state, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                UPDATE Sessions
                SET State = $state, UpdatedAtUtc = $updatedAtUtc
                WHERE SessionId = $sessionId
            ";
            cmd.Parameters.AddWithValue("$state", state.ToString());
            cmd.Parameters.AddWithValue("$updatedAtUtc", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$sessionId", sessionId);

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Inserts each file and then raises the session's totals by the count and byte sum inside one
    /// transaction. For example, if TotalFiles is 3 and TotalBytes is 1000, adding files of 200 and
    /// 300 bytes gives 5 and 1500. If any insert fails, such as a repeated FileId within the
    /// session, nothing is committed and the totals stay as they were.
    /// </summary>
    public async Task AddFilesToSessionAsync(string sessionId, IEnumerable<ConnectFileRecord> files, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken);

            // The transaction is disposed in the finally block. Disposing it without a commit
            // rolls back every insert and the totals update together.
            var tx = conn.BeginTransaction();
            try
            {
                // Counted from rows actually inserted, not taken from the caller. An empty
                // sequence adds 0 and 0, but UpdatedAtUtc is still stamped.
                int addedCount = 0;
                long addedBytes = 0;

                // The files sequence is enumerated once, here, inside the transaction and under
                // the lock.
                foreach (var f in files)
                {
                    // A fresh command per file, each bound to the open transaction. Commands on a
                    // connection with a pending transaction must carry it.
                    await using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
                        INSERT INTO SessionFiles (
                            SessionId, FileId, Name, SizeBytes, Mime, CaptureDateUtc, DateSource,
                            Orientation, SourceRelativePath, ProfileId, ExpectedSha256, ConfirmedOffset,
                            TransferState, DeletionEligible, UpdatedAtUtc, FinalDestinationPath, PlannedDestinationFolder, DestinationRef
                        ) VALUES (
                            $sessionId, $fileId, $name, $sizeBytes, $mime, $captureDateUtc, $dateSource,
                            $orientation, $sourceRelativePath, $profileId, $expectedSha256, $confirmedOffset,
                            $transferState, $deletionEligible, $updatedAtUtc, $finalDestinationPath, $plannedDestinationFolder, $destinationRef
                        )
                    ";
                    // The row's SessionId always comes from the method argument. Any SessionId on
                    // the record is ignored, so every file lands in the target session.
                    cmd.Parameters.AddWithValue("$sessionId", sessionId);
                    cmd.Parameters.AddWithValue("$fileId", f.FileId);
                    cmd.Parameters.AddWithValue("$name", f.Name);
                    cmd.Parameters.AddWithValue("$sizeBytes", f.SizeBytes);
                    cmd.Parameters.AddWithValue("$mime", f.Mime);
                    cmd.Parameters.AddWithValue("$captureDateUtc", f.CaptureDateUtc.ToString("O"));
                    cmd.Parameters.AddWithValue("$dateSource", f.DateSource);
                    cmd.Parameters.AddWithValue("$orientation", f.Orientation);
                    cmd.Parameters.AddWithValue("$sourceRelativePath", f.SourceRelativePath);
                    cmd.Parameters.AddWithValue("$profileId", f.ProfileId);
                    cmd.Parameters.AddWithValue("$expectedSha256", f.ExpectedSha256);
                    cmd.Parameters.AddWithValue("$confirmedOffset", f.ConfirmedOffset);
                    cmd.Parameters.AddWithValue("$transferState", f.TransferState.ToString());
                    // Booleans are stored as 1 or 0. MapFileRecord reads the value back as true
                    // only when it equals 1.
                    cmd.Parameters.AddWithValue("$deletionEligible", f.DeletionEligible ? 1 : 0);
                    cmd.Parameters.AddWithValue("$updatedAtUtc", f.UpdatedAtUtc.ToString("O"));
                    // Null C# strings must be passed as DBNull to bind SQL NULL. VerifiedSha256,
                    // ImportState and FailureReason are not listed in the insert, so they start as
                    // NULL.
                    cmd.Parameters.AddWithValue("$finalDestinationPath", f.FinalDestinationPath ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("$plannedDestinationFolder", f.PlannedDestinationFolder ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("$destinationRef", f.DestinationRef ?? (object)DBNull.Value);

                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                    addedCount++;
                    addedBytes += f.SizeBytes;
                }

                // Increments the stored totals instead of overwriting them, so totals set at
                // session creation and earlier batches are kept.
                await using var updateCmd = conn.CreateCommand();
                updateCmd.Transaction = tx;
                updateCmd.CommandText = @"
                UPDATE Sessions
                SET TotalFiles = TotalFiles + $count,
                    TotalBytes = TotalBytes + $bytes,
                    UpdatedAtUtc = $updatedAtUtc
                WHERE SessionId = $sessionId
            ";
                updateCmd.Parameters.AddWithValue("$count", addedCount);
                updateCmd.Parameters.AddWithValue("$bytes", addedBytes);
                updateCmd.Parameters.AddWithValue("$updatedAtUtc", DateTime.UtcNow.ToString("O"));
                updateCmd.Parameters.AddWithValue("$sessionId", sessionId);

                await updateCmd.ExecuteNonQueryAsync(cancellationToken);

                await tx.CommitAsync(cancellationToken);
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Looks up one file by its composite key (SessionId, FileId). Returns null when either part
    /// does not match.
    /// </summary>
    public async Task<ConnectFileRecord?> GetFileAsync(string sessionId, string fileId, CancellationToken cancellationToken = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT SessionId, FileId, Name, SizeBytes, Mime, CaptureDateUtc, DateSource,
                   Orientation, SourceRelativePath, ProfileId, ExpectedSha256, VerifiedSha256,
                   ConfirmedOffset, TransferState, ImportState, FailureReason, DestinationRef,
                   DeletionEligible, UpdatedAtUtc, FinalDestinationPath, PlannedDestinationFolder
            FROM SessionFiles
            WHERE SessionId = $sessionId AND FileId = $fileId
        ";
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        cmd.Parameters.AddWithValue("$fileId", fileId);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (await reader.ReadAsync(cancellationToken))
        {
            // Uses the shared mapper, whose column positions must match this SELECT list exactly.
            return MapFileRecord(reader);
        }
        return null;
    }

    /// <summary>
    /// Returns all files of one session. There is no ORDER BY, so the order of rows is not
    /// guaranteed.
    /// </summary>
    public async Task<IReadOnlyList<ConnectFileRecord>> GetFilesForSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        var list = new List<ConnectFileRecord>();
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT SessionId, FileId, Name, SizeBytes, Mime, CaptureDateUtc, DateSource,
                   Orientation, SourceRelativePath, ProfileId, ExpectedSha256, VerifiedSha256,
                   ConfirmedOffset, TransferState, ImportState, FailureReason, DestinationRef,
                   DeletionEligible, UpdatedAtUtc, FinalDestinationPath, PlannedDestinationFolder
            FROM SessionFiles
            WHERE SessionId = $sessionId
        ";
        cmd.Parameters.AddWithValue("$sessionId", sessionId);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(MapFileRecord(reader));
        }
        return list;
    }

    /// <summary>
    /// Writes newConfirmedOffset as given, with no adding and no check that it only grows. It also
    /// sets TransferState to Receiving whatever the file's earlier state was. No matching row means
    /// nothing changes.
    /// </summary>
    public async Task UpdateChunkProgressAsync(string sessionId, string fileId, long newConfirmedOffset, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                UPDATE SessionFiles
                SET ConfirmedOffset = $newOffset,
                    TransferState = $state,
                    UpdatedAtUtc = $updatedAtUtc
                WHERE SessionId = $sessionId AND FileId = $fileId
            ";
            cmd.Parameters.AddWithValue("$newOffset", newConfirmedOffset);
            cmd.Parameters.AddWithValue("$state", ConnectFileTransferState.Receiving.ToString());
            cmd.Parameters.AddWithValue("$updatedAtUtc", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$sessionId", sessionId);
            cmd.Parameters.AddWithValue("$fileId", fileId);

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Partial update of one file row. TransferState and UpdatedAtUtc are always written. Every
    /// other column keeps its stored value when its argument is null, because of COALESCE, so a
    /// null argument can never clear a column. The only exceptions are FailureReason and
    /// ImportState, which have explicit clear flags.
    /// </summary>
    public async Task UpdateFileStateAsync(
        string sessionId,
        string fileId,
        ConnectFileTransferState state,
        string? verifiedSha256 = null,
        string? failureReason = null,
        string? importState = null,
        string? destinationRef = null,
        bool? deletionEligible = null,
        bool clearFailureReason = false,
        bool clearImportState = false,
        string? finalDestinationPath = null,
        string? plannedDestinationFolder = null,
        CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken);

            await using var cmd = conn.CreateCommand();
            // A clear flag wins over a supplied value. With clearFailureReason true and
            // failureReason "x", FailureReason becomes NULL. DeletionEligible uses an explicit
            // value when one is given, falls to 0 when the new state is not ImportedVerified, and
            // otherwise keeps its stored value.
            cmd.CommandText = @"
                UPDATE SessionFiles
                SET TransferState = $state,
                    VerifiedSha256 = COALESCE($verifiedSha256, VerifiedSha256),
                    FailureReason = CASE WHEN $clearFailureReason = 1 THEN NULL ELSE COALESCE($failureReason, FailureReason) END,
                    ImportState = CASE WHEN $clearImportState = 1 THEN NULL ELSE COALESCE($importState, ImportState) END,
                    DestinationRef = COALESCE($destinationRef, DestinationRef),
                    FinalDestinationPath = COALESCE($finalDestinationPath, FinalDestinationPath),
                    PlannedDestinationFolder = COALESCE($plannedDestinationFolder, PlannedDestinationFolder),
                    DeletionEligible = CASE 
                        WHEN $hasDelEligible = 1 THEN $delEligible 
                        WHEN $state != 'ImportedVerified' THEN 0 
                        ELSE DeletionEligible 
                    END,
                    UpdatedAtUtc = $updatedAtUtc
                WHERE SessionId = $sessionId AND FileId = $fileId
            ";
            // The CASE compares this enum name against the literal 'ImportedVerified', so that
            // literal must match the enum member name exactly.
            cmd.Parameters.AddWithValue("$state", state.ToString());
            cmd.Parameters.AddWithValue("$verifiedSha256", verifiedSha256 ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$failureReason", failureReason ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$importState", importState ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$destinationRef", destinationRef ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$finalDestinationPath", finalDestinationPath ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$plannedDestinationFolder", plannedDestinationFolder ?? (object)DBNull.Value);
            // A nullable bool needs two parameters: one saying whether a value was passed, and one
            // for the value. For example, null with state Failed gives 0, null with
            // ImportedVerified keeps the old value, and true with Failed gives 1.
            cmd.Parameters.AddWithValue("$hasDelEligible", deletionEligible.HasValue ? 1 : 0);
            cmd.Parameters.AddWithValue("$delEligible", deletionEligible == true ? 1 : 0);
            cmd.Parameters.AddWithValue("$clearFailureReason", clearFailureReason ? 1 : 0);
            cmd.Parameters.AddWithValue("$clearImportState", clearImportState ? 1 : 0);
            cmd.Parameters.AddWithValue("$updatedAtUtc", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$sessionId", sessionId);
            cmd.Parameters.AddWithValue("$fileId", fileId);

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Moves every session and file still in Pending or Receiving to Interrupted, and leaves rows
    /// in any other state alone. Both updates share one transaction, so either both tables change
    /// or neither does.
    /// </summary>
    public async Task MarkOpenSessionsAsInterruptedAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken);

            var tx = conn.BeginTransaction();
            try
            {
                await using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The state literals are written as text here rather than taken from enum
                    // values. They must equal the member names for later Enum.Parse calls to
                    // succeed.
                    cmd.CommandText = @"
                    UPDATE Sessions
                    SET State = 'Interrupted', UpdatedAtUtc = $updatedAtUtc
                    WHERE State IN ('Pending', 'Receiving')
                ";
                    cmd.Parameters.AddWithValue("$updatedAtUtc", DateTime.UtcNow.ToString("O"));
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                await using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
                    UPDATE SessionFiles
                    SET TransferState = 'Interrupted', UpdatedAtUtc = $updatedAtUtc
                    WHERE TransferState IN ('Pending', 'Receiving')
                ";
                    // UtcNow is read again for this statement, so file timestamps can be slightly
                    // later than the session timestamps from the first update.
                    cmd.Parameters.AddWithValue("$updatedAtUtc", DateTime.UtcNow.ToString("O"));
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
                await tx.CommitAsync(cancellationToken);
            }
            finally
            {
                // Disposing without a commit, for example after cancellation between the two
                // updates, rolls back the first update too.
                await tx.DisposeAsync();
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Maps one SessionFiles row by ordinal, following the 21-column SELECT lists in GetFile and
    /// GetFilesForSession. Nullable text columns are checked with IsDBNull and come back as null.
    /// Timestamps are parsed with RoundtripKind to keep their Kind.
    /// </summary>
    private static ConnectFileRecord MapFileRecord(SqliteDataReader reader)
    {
        return new ConnectFileRecord(
                SessionId: reader.GetString(0),
                FileId: reader.GetString(1),
                Name: reader.GetString(2),
                SizeBytes: reader.GetInt64(3),
                Mime: reader.GetString(4),
                CaptureDateUtc: DateTime.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
                DateSource: reader.GetString(6),
                Orientation: reader.GetInt32(7),
                SourceRelativePath: reader.GetString(8),
                ProfileId: reader.GetString(9),
                ExpectedSha256: reader.GetString(10),
                VerifiedSha256: reader.IsDBNull(11) ? null : reader.GetString(11),
                ConfirmedOffset: reader.GetInt64(12),
                TransferState: Enum.Parse<ConnectFileTransferState>(reader.GetString(13)),
                ImportState: reader.IsDBNull(14) ? null : reader.GetString(14),
                FailureReason: reader.IsDBNull(15) ? null : reader.GetString(15),
                DestinationRef: reader.IsDBNull(16) ? null : reader.GetString(16),
                DeletionEligible: reader.GetInt32(17) == 1,
                UpdatedAtUtc: DateTime.Parse(reader.GetString(18), null, System.Globalization.DateTimeStyles.RoundtripKind),
                FinalDestinationPath: reader.FieldCount <= 19 || reader.IsDBNull(19) ? null : reader.GetString(19),
                PlannedDestinationFolder: reader.FieldCount <= 20 || reader.IsDBNull(20) ? null : reader.GetString(20)
        );
    }
}

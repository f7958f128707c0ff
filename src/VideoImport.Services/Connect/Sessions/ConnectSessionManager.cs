/*
 * Runs upload sessions in which a device sends video files to this desktop. A session is created,
 * given a manifest of files, fed sequential chunks for each file, and then each file is completed
 * with a SHA-256 check. The database holds all session and file state. The only in-memory state is
 * the idempotency cache used when creating sessions. Every operation except creation first calls
 * GetSessionAsync, which rejects sessions that belong to another device. When an event hub is
 * supplied, changes are reported to it after they are persisted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoImport.Services.Connect.Events;
using VideoImport.Services.Connect.Models;
using VideoImport.Services.Connect.Persistence;
using VideoImport.Services.Connect.Storage;
using VideoImport.Services.Discovery;

namespace VideoImport.Services.Connect.Sessions;

/// <summary>
/// Orquestra sessões de transferência de vídeos provenientes do aplicativo Android,
/// gerenciando estados, validando offsets sequenciais e configurando destinos organizados.
/// </summary>
public sealed class ConnectSessionManager : IConnectSessionManager
{
    private readonly IConnectDatabase _database;
    private readonly IConnectStorageManager _storage;
    private readonly IConnectTransferEvents? _eventHub;
    /// <summary>
    /// Called again on every manifest registration. When it is null, no profile is found and no
    /// destination folder is planned for the files.
    /// </summary>
    private readonly Func<IReadOnlyList<VideoImport.Models.DeviceProfile>>? _profilesProvider;
    private readonly Func<IReadOnlyList<VideoImport.Models.Category>>? _categoriesProvider;
    /// <summary>
    /// Used only to preview each file's destination folder while a manifest is registered.
    /// </summary>
    private readonly DestinationResolver _destinationResolver;

    // Cache de idempotência para prevenir criação dupla de sessões em caso de reenvios ou recuperações de rede
    private readonly ConcurrentDictionary<string, (ConnectSessionRecord Session, DateTimeOffset ExpiresAt)> _idempotentSessions = new();
    /// <summary>
    /// Expiry is checked only when a key is looked up. An expired entry is ignored, and the next
    /// creation with the same key replaces it.
    /// </summary>
    private static readonly TimeSpan IdempotencyTtl = TimeSpan.FromHours(1);
    /// <summary>
    /// Manifests with more items than this are rejected before any item is validated.
    /// </summary>
    private const int MaxManifestFiles = 5000;

    /// <summary>
    /// Only the destination resolver gets a default instance. The other optional dependencies stay
    /// null, and the features that use them are skipped.
    /// </summary>
    public ConnectSessionManager(
        IConnectDatabase database,
        IConnectStorageManager storage,
        IConnectTransferEvents? eventHub = null,
        Func<IReadOnlyList<VideoImport.Models.DeviceProfile>>? profilesProvider = null,
        Func<IReadOnlyList<VideoImport.Models.Category>>? categoriesProvider = null,
        DestinationResolver? destinationResolver = null)
    {
        _database = database;
        _storage = storage;
        _eventHub = eventHub;
        _profilesProvider = profilesProvider;
        _categoriesProvider = categoriesProvider;
        _destinationResolver = destinationResolver ?? new DestinationResolver();
    }

    /// <summary>
    /// Returns the earlier session when the key is cached, has not expired, belongs to the same
    /// device, and the session still exists in the database. In every other case a new session is
    /// created. For example, the same key sent by a different device yields a fresh session, and
    /// that session replaces the cache entry.
    /// </summary>
    public async Task<ConnectSessionRecord> CreateSessionAsync(string deviceId, string profileId, string? idempotencyKey, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(idempotencyKey) && _idempotentSessions.TryGetValue(idempotencyKey, out var cached))
        {
            if (cached.ExpiresAt > DateTimeOffset.UtcNow && cached.Session.DeviceId == deviceId)
            {
                // Retorna a sessão original caso ela ainda exista no recovery store / memória
                var existing = await _database.GetSessionAsync(cached.Session.SessionId, cancellationToken);
                if (existing is not null)
                {
                    return existing;
                }
            }
        }

        // The "N" format gives 32 hex digits with no hyphens.
        string sessionId = Guid.NewGuid().ToString("N");
        var session = new ConnectSessionRecord(
            sessionId,
            deviceId,
            profileId,
            ConnectSessionState.Pending,
            DateTime.UtcNow,
            DateTime.UtcNow,
            0,
            0);

        // The session is persisted before it is cached, so a failed insert leaves the cache
        // unchanged.
        await _database.CreateSessionAsync(session, cancellationToken);

        if (!string.IsNullOrWhiteSpace(idempotencyKey))
        {
            // The indexer overwrites any earlier entry for this key and restarts its one-hour
            // lifetime.
            _idempotentSessions[idempotencyKey] = (session, DateTimeOffset.UtcNow.Add(IdempotencyTtl));
        }

        _eventHub?.NotifySessionCreated(session);
        return session;
    }

    /// <summary>
    /// Every item is validated and the disk check runs before anything is written. One bad item
    /// therefore rejects the whole manifest and persists nothing. Both Pending and Receiving
    /// sessions are accepted, so a Receiving session can take another manifest.
    /// </summary>
    public async Task RegisterManifestAsync(string sessionId, string deviceId, IReadOnlyList<ManifestFileItem> items, CancellationToken cancellationToken = default)
    {
        var session = await GetSessionAsync(sessionId, deviceId, cancellationToken);
        if (session.State == ConnectSessionState.Cancelled)
        {
            throw new SessionCancelledException($"A sessão '{sessionId}' foi cancelada.");
        }

        if (session.State != ConnectSessionState.Pending && session.State != ConnectSessionState.Receiving)
        {
            throw new InvalidOperationException($"Não é possível registrar manifesto em sessão com estado '{session.State}'.");
        }

        if (items.Count == 0)
        {
            throw new ArgumentException("Manifesto vazio.", nameof(items));
        }

        if (items.Count > MaxManifestFiles)
        {
            throw new ArgumentException($"Manifesto excede o limite máximo de {MaxManifestFiles} arquivos.", nameof(items));
        }

        // Resolve perfil operacional
        var profile = _profilesProvider?.Invoke()?.FirstOrDefault(p => p.Id == session.ProfileId);
        // With no provider, an empty category list is passed to the resolver.
        var categories = _categoriesProvider?.Invoke() ?? Array.Empty<VideoImport.Models.Category>();

        // The sum of all declared sizes, used later for the disk-space pre-check.
        long totalBytesExpected = 0;
        var rawRecords = new List<ConnectFileRecord>(items.Count);

        foreach (var item in items)
        {
            // Validação de ID seguro para evitar Path Traversal
            ConnectStorageManager.ValidateSafeIdentifier(item.FileId, "FileId");

            // A size of zero is allowed. Only negative sizes are rejected.
            if (item.SizeBytes < 0)
            {
                throw new ArgumentException($"Tamanho de arquivo negativo para o item '{item.FileId}'.");
            }

            // Only the length is checked here. The hex content is not validated, and the value is
            // lowercased further down.
            if (string.IsNullOrWhiteSpace(item.Sha256) || item.Sha256.Length != 64)
            {
                throw new ArgumentException($"SHA-256 inválido para o item '{item.FileId}'. Deve conter 64 caracteres hexadecimais.");
            }

            totalBytesExpected += item.SizeBytes;

            // GetFileName removes any directory part, so "videos/clip.mp4" becomes "clip.mp4". A
            // name that ends in a separator becomes empty and gets the file_{FileId} fallback
            // instead.
            string safeFileName = Path.GetFileName(item.Name);
            if (string.IsNullOrWhiteSpace(safeFileName))
            {
                safeFileName = $"file_{item.FileId}";
            }

            // A default (unset) capture date is replaced with the current UTC time.
            DateTime captureDate = item.CaptureDateUtc == default ? DateTime.UtcNow : item.CaptureDateUtc;

            // Resolve o destino final com base no perfil associado
            string? resolvedDestinationFolder = null;
            // The destination is previewed only when the session's profile exists and has a
            // destination root. Otherwise the planned folder stays null.
            if (profile is not null && !string.IsNullOrWhiteSpace(profile.DestinationRoot))
            {
                try
                {
                    // Maps the numeric orientation: 1 becomes Landscape, 2 becomes Portrait, and
                    // any other value becomes Unknown.
                    var input = new DestinationResolutionInput
                    {
                        FileName = safeFileName,
                        SourceFolderPath = item.SourceRelativePath ?? string.Empty,
                        FileDate = captureDate,
                        Orientation = item.Orientation switch
                        {
                            1 => global::VideoImport.Models.VideoOrientation.Landscape,
                            2 => global::VideoImport.Models.VideoOrientation.Portrait,
                            _ => global::VideoImport.Models.VideoOrientation.Unknown
                        }
                    };

                    // Only the directory of the resolved final path is kept as the planned folder.
                    // Any exception leaves it null and does not stop the manifest.
                    var resolution = _destinationResolver.Resolve(input, profile, categories, DateTime.UtcNow, null);
                    resolvedDestinationFolder = Path.GetDirectoryName(resolution.FinalPath);
                }
                catch
                {
                    // Ignorar erro de resolução preliminar (será avaliado durante a importação real)
                }
            }

            // Applies defaults: the MIME type falls back to application/octet-stream, DateSource
            // falls back to "Manifest", and ProfileId falls back to the session's profile. Each
            // file starts Pending with a confirmed offset of 0.
            var record = new ConnectFileRecord(
                SessionId: sessionId,
                FileId: item.FileId,
                Name: safeFileName,
                SizeBytes: item.SizeBytes,
                Mime: string.IsNullOrWhiteSpace(item.Mime) ? "application/octet-stream" : item.Mime,
                CaptureDateUtc: captureDate,
                DateSource: item.DateSource ?? "Manifest",
                Orientation: item.Orientation,
                SourceRelativePath: item.SourceRelativePath ?? string.Empty,
                ProfileId: string.IsNullOrWhiteSpace(item.ProfileId) ? session.ProfileId : item.ProfileId,
                ExpectedSha256: item.Sha256.ToLowerInvariant(),
                VerifiedSha256: null,
                ConfirmedOffset: 0,
                TransferState: ConnectFileTransferState.Pending,
                null,
                null,
                null,
                false,
                DateTime.UtcNow,
                null,
                resolvedDestinationFolder
            );

            rawRecords.Add(record);
        }

        // Pré-check de espaço disponível no servidor antes de salvar qualquer metadado
        if (!_storage.CheckDiskSpace(totalBytesExpected))
        {
            // This runs after every item has been validated but before the database is touched, so
            // a lack of space leaves nothing stored.
            throw new InvalidOperationException("Espaço em disco insuficiente no servidor desktop para acomodar os arquivos informados no manifesto.");
        }

        // Files are added before the session moves to Receiving. The events below are raised only
        // after both writes succeed.
        await _database.AddFilesToSessionAsync(sessionId, rawRecords, cancellationToken);
        await _database.UpdateSessionStateAsync(sessionId, ConnectSessionState.Receiving, cancellationToken);

        _eventHub?.NotifyManifestReceived(sessionId, rawRecords);
        _eventHub?.NotifySessionStateChanged(sessionId, ConnectSessionState.Receiving);
    }

    /// <summary>
    /// Serves as the ownership gate for the other methods. A missing session throws
    /// KeyNotFoundException, and a session owned by another device throws
    /// UnauthorizedAccessException.
    /// </summary>
    public async Task<ConnectSessionRecord> GetSessionAsync(string sessionId, string deviceId, CancellationToken cancellationToken = default)
    {
        var session = await _database.GetSessionAsync(sessionId, cancellationToken);
        if (session is null)
        {
            throw new KeyNotFoundException($"Sessão '{sessionId}' não encontrada.");
        }

        if (session.DeviceId != deviceId)
        {
            throw new UnauthorizedAccessException("Acesso negado: a sessão solicitada pertence a outro dispositivo.");
        }

        return session;
    }

    /// <summary>
    /// Checks session ownership first, so a file cannot be read through a session that belongs to
    /// another device.
    /// </summary>
    public async Task<ConnectFileRecord> GetFileAsync(string sessionId, string deviceId, string fileId, CancellationToken cancellationToken = default)
    {
        await GetSessionAsync(sessionId, deviceId, cancellationToken); // enforces scoping

        var file = await _database.GetFileAsync(sessionId, fileId, cancellationToken);
        if (file is null)
        {
            throw new KeyNotFoundException($"Arquivo '{fileId}' não encontrado na sessão '{sessionId}'.");
        }

        return file;
    }

    /// <summary>
    /// Accepts one chunk only at the file's confirmed offset and returns the offset the client
    /// should send next. Example: if 1000 bytes are confirmed, a chunk at offset 500 with length
    /// 500 ends at 1000, so it is treated as a resend, drained, and 1000 is returned. A chunk at
    /// offset 500 with length 600 overlaps new data and throws an offset mismatch.
    /// </summary>
    public async Task<long> ProcessChunkAsync(
        string sessionId,
        string deviceId,
        string fileId,
        long offset,
        Stream chunkStream,
        long chunkLength,
        string? chunkSha256,
        CancellationToken cancellationToken = default)
    {
        // Rejected before any database lookup.
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), "O offset informado não pode ser negativo.");
        }

        var session = await GetSessionAsync(sessionId, deviceId, cancellationToken);
        if (session.State == ConnectSessionState.Cancelled)
        {
            throw new SessionCancelledException($"A sessão '{sessionId}' foi cancelada.");
        }

        var file = await GetFileAsync(sessionId, deviceId, fileId, cancellationToken);
        if (file.TransferState == ConnectFileTransferState.Cancelled)
        {
            throw new FileCancelledException($"O arquivo '{fileId}' foi cancelado.");
        }

        // For files already verified or further along, the stream is not read and the full size is
        // returned as the confirmed length.
        if (file.TransferState == ConnectFileTransferState.Verified || file.TransferState == ConnectFileTransferState.Importing || file.TransferState == ConnectFileTransferState.ImportedVerified)
        {
            // Arquivo já foi confirmado, idempotência de bloco
            return file.SizeBytes;
        }

        // Validação crítica de offset sequencial estrito
        if (offset != file.ConfirmedOffset)
        {
            // Caso receba chunk já processado (duplicidade de rede), descarta dados e confirma o offset real
            if (offset < file.ConfirmedOffset && (offset + chunkLength) <= file.ConfirmedOffset)
            {
                // Descarta bytes no stream
                byte[] discard = new byte[8192];
                // The duplicate chunk's bytes are read and thrown away in blocks of up to 8192.
                // The loop stops early if the stream ends before chunkLength bytes.
                long remaining = chunkLength;
                while (remaining > 0)
                {
                    // The cast to int is within range because the value is at most the buffer
                    // length.
                    int read = await chunkStream.ReadAsync(discard.AsMemory(0, (int)Math.Min(discard.Length, remaining)), cancellationToken);
                    if (read == 0) break;
                    remaining -= read;
                }
                // No storage or database write happens for a duplicate chunk.
                return file.ConfirmedOffset;
            }

            // The exception carries the confirmed offset so the client can resume from it. This
            // covers gaps ahead of the confirmed offset and chunks that straddle it.
            throw new OffsetMismatchException(file.ConfirmedOffset, $"offset_mismatch: offset informado ({offset}) difere do esperado ({file.ConfirmedOffset}).");
        }

        // Example: a file of 2000 bytes with offset 1500 and length 600 reaches 2100 and is
        // rejected before any write.
        if (offset + chunkLength > file.SizeBytes)
        {
            throw new InvalidOperationException($"chunk_overflow: bloco ultrapassa o tamanho total esperado do arquivo ({file.SizeBytes} bytes).");
        }

        // Persiste no storage e atualiza o checkpoint no banco
        long newLength = await _storage.WriteChunkAsync(sessionId, fileId, offset, chunkStream, chunkLength, chunkSha256, cancellationToken);

        // The checkpoint is updated only after the storage write returns. If the write throws, the
        // confirmed offset stays the same and the client can resend at that offset.
        await _database.UpdateChunkProgressAsync(sessionId, fileId, newLength, cancellationToken);

        // Dispara evento de progresso
        _eventHub?.NotifyChunkProgress(sessionId, fileId, newLength, file.SizeBytes);

        // The new length is both the progress reported in the event and the next offset expected
        // from the client.
        return newLength;
    }

    /// <summary>
    /// Repeated calls on a file that is already verified or further along return the stored record
    /// without checking again. Otherwise the file must be fully uploaded, and its hash must match,
    /// before it moves to Verified.
    /// </summary>
    public async Task<ConnectFileRecord> CompleteFileAsync(string sessionId, string deviceId, string fileId, string clientSha256, long sizeBytes, CancellationToken cancellationToken = default)
    {
        var session = await GetSessionAsync(sessionId, deviceId, cancellationToken);
        if (session.State == ConnectSessionState.Cancelled)
        {
            throw new SessionCancelledException($"A sessão '{sessionId}' foi cancelada.");
        }

        var file = await GetFileAsync(sessionId, deviceId, fileId, cancellationToken);
        if (file.TransferState == ConnectFileTransferState.Cancelled)
        {
            throw new FileCancelledException($"O arquivo '{fileId}' foi cancelado.");
        }
        if (file.TransferState == ConnectFileTransferState.Verified || file.TransferState == ConnectFileTransferState.Importing || file.TransferState == ConnectFileTransferState.ImportedVerified)
        {
            return file;
        }

        // Valida se o arquivo foi totalmente transferido
        if (file.ConfirmedOffset != file.SizeBytes || file.SizeBytes != sizeBytes)
        {
            // Fails when not every byte has been confirmed, or when the client's declared size
            // differs from the manifest size. The file is marked Failed with the reason
            // incomplete_upload.
            await _database.UpdateFileStateAsync(sessionId, fileId, ConnectFileTransferState.Failed, null, "incomplete_upload", null, null, false, false, false, null, null, cancellationToken);
            _eventHub?.NotifyFileStateChanged(sessionId, fileId, ConnectFileTransferState.Failed, null, "incomplete_upload", null, file.PlannedDestinationFolder);
            throw new InvalidOperationException($"Tamanho incompleto. Confirmado {file.ConfirmedOffset} de {file.SizeBytes} bytes esperados.");
        }

        // Inicia verificação de 100% integridade do hash SHA256
        await _database.UpdateFileStateAsync(sessionId, fileId, ConnectFileTransferState.Verifying, cancellationToken: cancellationToken);
        // The state becomes Verifying before hashing, so observers can see that the check is under
        // way.
        _eventHub?.NotifyFileStateChanged(sessionId, fileId, ConnectFileTransferState.Verifying, null, null, null, file.PlannedDestinationFolder);

        // A manifest hash that differs from the client's hash fails at once, without reading the
        // stored data. The comparison ignores case. Otherwise storage hashes the uploaded part
        // file against the client's value.
        var (isMatch, failureReason) = !string.IsNullOrEmpty(file.ExpectedSha256) && !string.Equals(file.ExpectedSha256, clientSha256, StringComparison.OrdinalIgnoreCase)
            ? (false, $"difere do hash do manifesto '{file.ExpectedSha256}'")
            : await _storage.VerifyPartFileSha256Async(sessionId, fileId, clientSha256, file.SizeBytes, cancellationToken);

        if (!isMatch)
        {
            // A hash failure marks the file Failed with hash_mismatch, raises an event, and then
            // throws.
            await _database.UpdateFileStateAsync(sessionId, fileId, ConnectFileTransferState.Failed, null, "hash_mismatch", null, null, false, false, false, null, null, cancellationToken);
            _eventHub?.NotifyFileStateChanged(sessionId, fileId, ConnectFileTransferState.Failed, null, "hash_mismatch", null, file.PlannedDestinationFolder);
            throw new InvalidDataException($"hash_mismatch: Hash esperado '{clientSha256}' não confere: {failureReason}");
        }

        // The client's hash is stored as the verified hash.
        await _database.UpdateFileStateAsync(sessionId, fileId, ConnectFileTransferState.Verified, clientSha256, null, null, null, false, true, true, null, null, cancellationToken);
        _eventHub?.NotifyFileStateChanged(sessionId, fileId, ConnectFileTransferState.Verified, null, null, null, file.PlannedDestinationFolder);

        // The file is read again so the caller gets the record exactly as persisted after
        // verification.
        return await _database.GetFileAsync(sessionId, fileId, cancellationToken);
    }

    /// <summary>
    /// The session is marked Cancelled whatever its current state. Then only files still in
    /// progress move to Cancelled. Verified, importing, imported and failed files keep their state.
    /// </summary>
    public async Task CancelSessionAsync(string sessionId, string deviceId, CancellationToken cancellationToken = default)
    {
        await GetSessionAsync(sessionId, deviceId, cancellationToken); // valida posse

        await _database.UpdateSessionStateAsync(sessionId, ConnectSessionState.Cancelled, cancellationToken);
        _eventHub?.NotifySessionStateChanged(sessionId, ConnectSessionState.Cancelled);

        // Marca todos os arquivos não concluídos como cancelados
        var files = await _database.GetFilesForSessionAsync(sessionId, cancellationToken);
        foreach (var f in files)
        {
            // These are the in-progress states that cancellation overrides.
            if (f.TransferState == ConnectFileTransferState.Pending || f.TransferState == ConnectFileTransferState.Receiving || f.TransferState == ConnectFileTransferState.Interrupted || f.TransferState == ConnectFileTransferState.AwaitingVerification || f.TransferState == ConnectFileTransferState.Verifying)
            {
                await _database.UpdateFileStateAsync(sessionId, f.FileId, ConnectFileTransferState.Cancelled, null, null, ConnectImportResult.CANCELLED.ToString(), null, false, false, false, null, null, cancellationToken);
                _eventHub?.NotifyFileStateChanged(sessionId, f.FileId, ConnectFileTransferState.Cancelled, ConnectImportResult.CANCELLED.ToString(), null, null, f.PlannedDestinationFolder);
            }
        }
    }

    /// <summary>
    /// After the ownership check, returns every file of the session in whatever state it is in.
    /// </summary>
    public async Task<IReadOnlyList<ConnectFileRecord>> GetSessionResultsAsync(string sessionId, string deviceId, CancellationToken cancellationToken = default)
    {
        await GetSessionAsync(sessionId, deviceId, cancellationToken); // valida posse

        return await _database.GetFilesForSessionAsync(sessionId, cancellationToken);
    }
}

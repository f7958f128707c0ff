using VideoImport.Services.Connect.Models;

namespace VideoImport.Services.Connect.Events;

/// <summary>
/// Implementação simples de eventos para transferências Connect.
///
/// <para>Funciona como emissor de eventos para notificar componentes sobre mudanças de estado
/// durante recebimento e processamento de sessões.</para>
/// </summary>
public sealed class ConnectTransferEventHub : IConnectTransferEvents
{
    /// <inheritdoc />
    public event Action<ConnectSessionRecord>? SessionCreated;

    /// <inheritdoc />
    public event Action<string, IReadOnlyList<ConnectFileRecord>>? ManifestReceived;

    /// <inheritdoc />
    public event Action<string, string, long, long>? ChunkProgress;

    /// <inheritdoc />
    public event Action<string, string, ConnectFileTransferState, string?, string?, string?, string?>? FileStateChanged;

    /// <inheritdoc />
    public event Action<string, ConnectSessionState>? SessionStateChanged;

    /// <inheritdoc />
    public event Action<string, string, string, string, string>? ConflictDetected;

    /// <summary>Notifica que uma sessão foi criada.</summary>
    public void NotifySessionCreated(ConnectSessionRecord session) => SessionCreated?.Invoke(session);

    /// <summary>Notifica que um manifesto foi recebido com lista de arquivos.</summary>
    public void NotifyManifestReceived(string sessionId, IReadOnlyList<ConnectFileRecord> files) =>
        ManifestReceived?.Invoke(sessionId, files);

    /// <summary>
    /// Notifica progresso de chunks (bytes recebidos) para atualizar barras de progresso na UI.
    /// </summary>
    public void NotifyChunkProgress(string sessionId, string fileId, long confirmedOffset, long totalBytes) =>
        ChunkProgress?.Invoke(sessionId, fileId, confirmedOffset, totalBytes);

    /// <summary>
    /// Notifica mudança de estado de um arquivo.
    /// </summary>
    public void NotifyFileStateChanged(string sessionId, string fileId, ConnectFileTransferState state,
        string? importState = null, string? failureReason = null, string? finalDestinationPath = null,
        string? plannedDestinationFolder = null) =>
        FileStateChanged?.Invoke(sessionId, fileId, state, importState, failureReason, finalDestinationPath,
            plannedDestinationFolder);

    /// <summary>
    /// Notifica mudança de estado da sessão.
    /// </summary>
    public void NotifySessionStateChanged(string sessionId, ConnectSessionState state) =>
        SessionStateChanged?.Invoke(sessionId, state);

    /// <summary>
    /// Notifica que um conflito de nomenclatura foi detectado (arquivo com mesmo nome já existe).
    /// </summary>
    public void NotifyConflictDetected(string sessionId, string fileId, string fileName, string existingPath,
        string proposedPath) =>
        ConflictDetected?.Invoke(sessionId, fileId, fileName, existingPath, proposedPath);
}

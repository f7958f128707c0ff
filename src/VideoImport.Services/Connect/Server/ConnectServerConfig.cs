using System.Net;

namespace VideoImport.Services.Connect.Server;

/// <summary>
/// Configuração do servidor Connect.
/// </summary>
public record ConnectServerConfig(
    string DesktopId,
    string DesktopName,
    int Port,
    IReadOnlyList<IPAddress> ListenAddresses,
    long MaxChunkBytes = 8L * 1024 * 1024,
    int MaxManifestFiles = 5000);

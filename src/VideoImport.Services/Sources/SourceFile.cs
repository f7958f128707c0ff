namespace VideoImport.Services.Sources;

/// <summary>Arquivo enumerado na origem (cartão, dispositivo ou pasta).</summary>
public class SourceFile
{
    public required string Name { get; init; }

    /// <summary>
    /// Identificador único e estável dentro de um mesmo device/origem: caminho completo
    /// para origens em File System, caminho do objeto MTP ou caminho do recurso para Wi-Fi.
    /// </summary>
    public required string SourceIdentifier { get; init; }

    /// <summary>
    /// Size as reported by the origin. TransferService sums it for totals and passes it to
    /// validation as the expected length.
    /// </summary>
    public required long SizeBytes { get; init; }

    /// <summary>
    /// Null when the origin reports no date.
    /// </summary>
    public DateTime? LastWriteTime { get; init; }
}

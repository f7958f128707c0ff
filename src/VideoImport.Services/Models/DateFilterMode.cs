namespace VideoImport.Models;

/// <summary>
/// Unknown is value 0, so an unset orientation reads as Unknown.
/// </summary>
public enum VideoOrientation
{
    Unknown,
    Portrait,
    Landscape
}

public enum SourceType
{
    FileSystem,
    Mtp,
    WifiInbox
}

public enum TransferStatus
{
    Pending,
    Copying,
    Copied,
    Validated,
    Failed,
    Skipped,
    Cancelled
}

public enum DateFilterMode
{
    All,
    Today,
    Yesterday,
    Last7Days,
    Last30Days,
    Custom
}

public enum DateSource
{
    /// <summary>LastWriteTime do arquivo na origem (data em que o vídeo foi feito).</summary>
    FileDate,
    /// <summary>Data em que o arquivo foi importado pela última vez.</summary>
    ImportDate
}

/// <summary>
/// Combine is value 0, so it is the default mode.
/// </summary>
public enum OrientationRuleMode
{
    /// <summary>Sensor decide; a regra (opcional) só desempata quando o sensor lê Desconhecida.</summary>
    Combine,
    /// <summary>A regra, quando definida, prevalece sobre o sensor.</summary>
    Override
}

public enum DuplicatePolicy { Skip, Rename, Ask }

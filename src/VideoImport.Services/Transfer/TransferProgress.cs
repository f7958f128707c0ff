namespace VideoImport.Services.Transfer;

/// <summary>
/// Progresso da transferência de uma sessão: arquivo atual e seus bytes, contagem de arquivos
/// concluídos e totais de bytes copiados e a copiar. Camada de dados apenas.
/// </summary>
public record TransferProgress(
    string CurrentFileName,
    long CurrentFileBytesCopied,
    long CurrentFileTotalBytes,
    int FilesCompleted,
    int FilesTotal,
    long TotalBytesCopied,
    long TotalBytesToCopy);

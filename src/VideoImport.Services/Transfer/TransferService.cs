/*
 * Copies a batch of transfer items from the provider that matches the device profile into their
 * destination folders. For each item it resolves duplicates, streams the source into a sibling
 * '.partial' file, validates that file against the expected size, and only then renames it to the
 * final name. Cancellation or a device/COM failure stops the loop. Any other per-item failure is
 * logged and the next item proceeds. Item statuses are changed in place, and this code never calls
 * the provider's delete.
 */
using VideoImport.Models;
using VideoImport.Services.Sources;
using VideoImport.Services.Validation;

namespace VideoImport.Services.Transfer;

/// <summary>
/// Orquestrador da cópia para o destino: resolve duplicidade, cria pastas,
/// copia com progresso e EXIGE validação antes de considerar sucesso.
/// Nunca apaga a origem.
/// </summary>
public class TransferService
{
    /// <summary>
    /// Appended to the final path, so 'clip.mp4' is written as 'clip.mp4.partial' until validation
    /// passes. The same suffix drives the stale-file cleanup pattern.
    /// </summary>
    public const string PartialSuffix = ".partial";

    private readonly SourceProviderFactory _providerFactory;
    private readonly IFileValidator _validator;
    private readonly DuplicatePolicyResolver _duplicateResolver;

    public TransferService(
        SourceProviderFactory providerFactory,
        IFileValidator validator,
        DuplicatePolicyResolver duplicateResolver)
    {
        _providerFactory = providerFactory;
        _validator = validator;
        _duplicateResolver = duplicateResolver;
    }

    public async Task<TransferRunResult> TransferAsync(
        DeviceProfile profile,
        IReadOnlyList<TransferItem> items,
        IProgress<TransferProgress> progress,
        Action<string> log,
        Func<string, DuplicateUserChoice> askUserForDuplicate,
        CancellationToken cancellationToken)
    {
        // The provider is created first, so an MTP profile whose device is absent throws here
        // before any cleanup or copying starts.
        ISourceProvider provider = _providerFactory.Create(profile);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Modelo de arquivo final + .partial ao lado, removendo temporários
        // de execuções anteriores no mesmo destino.
        CleanupStalePartials(items, log);

        // The overall total comes from the sizes recorded on the items, while bytesDone counts the
        // bytes actually read.
        long totalBytes = items.Sum(i => i.SizeBytes);
        long bytesDone = 0;
        int filesDone = 0;
        bool wasCancelled = false;
        bool deviceDisconnected = false;

        foreach (TransferItem item in items)
        {
            // Cancellation is checked before each item. Items never reached stay Pending and are
            // marked Cancelled after the loop.
            if (cancellationToken.IsCancellationRequested)
            {
                wasCancelled = true;
                break;
            }

            DuplicateResolution resolution = _duplicateResolver.Resolve(
                item.DestinationPath,
                profile.DuplicatePolicy,
                askUserForDuplicate);

            if (resolution.Action == DuplicateAction.Skip)
            {
                item.Status = TransferStatus.Skipped;
                log($"Ignorado (já existe no destino): {item.Name}");
                // Skipped items count toward filesDone, so the file counter still reaches
                // items.Count.
                filesDone++;
                progress.Report(new TransferProgress(null, 0, 0, filesDone, items.Count, bytesDone, totalBytes));
                continue;
            }

            string finalDestination = resolution.DestinationPath;
            // Built from the resolution's path rather than from item.DestinationPath.
            string partialPath = finalDestination + PartialSuffix;
            item.FinalDestinationPath = finalDestination;

            item.Status = TransferStatus.Copying;
            log($"Copiando {item.Name}...");
            progress.Report(new TransferProgress(item.Name, 0, item.SizeBytes, filesDone, items.Count, bytesDone, totalBytes));

            try
            {
                // The folder is created inside the try, so a failure there is recorded against
                // this item only.
                Directory.CreateDirectory(Path.GetDirectoryName(finalDestination)!);

                // FileMode.Create truncates any leftover partial with the same name. Both streams
                // are disposed before validation and the rename run.
                await using (Stream sourceStream = await provider.OpenReadAsync(item.SourceIdentifier, cancellationToken))
                await using (var destStream = new FileStream(
                    partialPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 1024 * 1024, useAsync: true))
                {
                    byte[] buffer = new byte[1024 * 1024];
                    long copiedThisFile = 0;
                    int read;
                    // Progress is reported after every read of up to 1 MiB; a 3.5 MiB file, for
                    // example, gives at least four reports.
                    while ((read = await sourceStream.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await destStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        copiedThisFile += read;
                        bytesDone += read;
                        progress.Report(new TransferProgress(
                            item.Name, copiedThisFile, item.SizeBytes,
                            filesDone, items.Count, bytesDone, totalBytes));
                    }
                }

                item.Status = TransferStatus.Copied;
                log($"{item.Name} copiado com sucesso.");

                // Validação de cada arquivo obrigatória antes de finalizar o nome.
                log("Validando arquivo...");
                // Validation checks the partial file against the size recorded on the item, not
                // against the count of bytes copied.
                ValidationResult validation = await _validator.ValidateAsync(
                    partialPath, item.SizeBytes, cancellationToken);

                if (!validation.Success)
                {
                    // Raising an IOException sends the failure to the generic handler, which
                    // deletes the partial and moves on to the next item.
                    throw new IOException(validation.FailureReason ?? "Falha na validação.");
                }

                // Sobrescreve arquivo existente somente quando a resolução de
                // duplicidade permitir.
                File.Move(partialPath, finalDestination, resolution.AllowOverwrite);

                item.Status = TransferStatus.Validated;
                log("Arquivo validado.");
            }
            catch (OperationCanceledException)
            {
                DeletePartialSafely(partialPath);
                item.Status = TransferStatus.Cancelled;
                log($"Transferência cancelada durante {item.Name}.");
                wasCancelled = true;
                // Incremented here because break skips the shared increment at the end of the loop
                // body.
                filesDone++;
                break;
            }
            catch (Exception ex) when (ex is MediaDevices.MediaDeviceException
                                        || ex is MediaDevices.NotConnectedException
                                        || ex is System.Runtime.InteropServices.COMException)
            {
                // Dispositivo desconectado ou inacessível durante a cópia:
                // no MTP as falhas podem surgir como COMException, não apenas
                // NotConnectedException. Encerra a transferência SEM apagar a origem.
                DeletePartialSafely(partialPath);
                item.Status = TransferStatus.Failed;
                item.ErrorMessage = "Dispositivo desconectado ou inacessível durante a cópia.";
                log($"Dispositivo desconectado ou inacessível ao copiar {item.Name}: {ex.Message}");
                // Unlike a generic failure, this flag ends the run, and the items still Pending
                // are marked Failed after the loop.
                deviceDisconnected = true;
                filesDone++;
                break;
            }
            catch (Exception ex)
            {
                // Falha de um item não inviabiliza o lote: registramos e seguimos
                // para o próximo.
                DeletePartialSafely(partialPath);
                // There is no break here, so execution falls through to the shared increment and
                // progress report.
                item.Status = TransferStatus.Failed;
                item.ErrorMessage = ex.Message;
                log($"Falha ao copiar {item.Name}: {ex.Message}");
            }

            filesDone++;
            progress.Report(new TransferProgress(null, 0, 0, filesDone, items.Count, bytesDone, totalBytes));
        }

        if (deviceDisconnected)
        {
            // Only Pending items change; the item that hit the error already has its own status.
            foreach (TransferItem pending in items.Where(i => i.Status == TransferStatus.Pending))
            {
                pending.Status = TransferStatus.Failed;
                pending.ErrorMessage = "Não processado: dispositivo foi desconectado durante a transferência.";
            }
            log("Transferência interrompida: dispositivo desconectado. Nenhum arquivo da origem foi excluído.");
        }

        if (wasCancelled)
        {
            foreach (TransferItem pending in items.Where(i => i.Status == TransferStatus.Pending))
            {
                pending.Status = TransferStatus.Cancelled;
            }

            log("Transferência cancelada pelo usuário. Nenhum arquivo da origem foi excluído.");
        }

        stopwatch.Stop();
        // A device disconnection is not part of the result. Callers see it only through item
        // statuses and the log.
        return new TransferRunResult(wasCancelled, stopwatch.Elapsed);
    }

    private static void CleanupStalePartials(IReadOnlyList<TransferItem> items, Action<string> log)
    {
        // Collects each distinct parent folder of the planned destinations and drops items that
        // have no parent folder.
        IEnumerable<string> directories = items
            .Select(i => Path.GetDirectoryName(i.DestinationPath))
            .Where(d => !string.IsNullOrEmpty(d))
            .Distinct()!;

        foreach (string directory in directories.ToList())
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }

            // Only the folder itself is searched, not its subfolders.
            foreach (string partial in Directory.EnumerateFiles(directory, $"*{PartialSuffix}", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(partial);
                    log($"Arquivo temporário abandonado removido: {Path.GetFileName(partial)}");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Parcial em uso por outro processo ou sem permissão: mantém e segue.
                }
            }
        }
    }

    private static void DeletePartialSafely(string partialPath)
    {
        // Only IOException is swallowed, so the error or cancellation that led here still decides
        // the item's status.
        try
        {
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
        catch (IOException)
        {
            // Melhor esforço: o parcial remanescente não afeta a origem.
        }
    }
}

/*
 * Builds the list of files to import for one profile. DiscoverAsync resolves the date filter once,
 * against a single importTime, gets a source provider from the factory and indexes the
 * destination. It then walks each enabled source folder: a file whose extension and date pass
 * becomes a TransferItem, is flagged when the index already holds a copy, is optionally given
 * orientation and place by ReadMetadataAsync, and receives its destination from
 * DestinationResolver. A source folder that is missing becomes a warning instead of an error.
 * Counts of fallback dates and clamped paths become summary warnings at the end.
 */
using VideoImport.Models;
using VideoImport.Services.Geo;
using VideoImport.Services.Media;
using VideoImport.Services.Sources;

namespace VideoImport.Services.Discovery;

/// <summary>
/// "Procurar arquivos": lista as pastas de origem ativas do perfil, guarda os arquivos das extensões
/// e do período escolhidos, marca os que já estão no destino, lê orientação e local quando o perfil
/// precisa deles e calcula o destino de cada um com uma única hora de importação.
/// </summary>
public class FileDiscoveryService
{
    private readonly SourceProviderFactory _providerFactory;
    /// <summary>
    /// One resolver per service instance, reused for every file of every run.
    /// </summary>
    private readonly DestinationResolver _resolver = new();

    public FileDiscoveryService(SourceProviderFactory providerFactory)
    {
        _providerFactory = providerFactory;
    }

    public async Task<DiscoveryResult> DiscoverAsync(DeviceProfile profile, IReadOnlyList<Category> categories,
        DateFilterSettings dateFilter, CancellationToken cancellationToken = default)
    {
        // Captured once, so the date range and every destination in this run use the same clock
        // time, even when the listing takes minutes.
        var importTime = DateTime.Now;
        if (!DateFilterResolver.TryResolve(dateFilter, importTime, out var range, out var dateError))
            throw new ArgumentException(dateError);

        // MtpDeviceNotFoundException e NotSupportedException sobem: a tela trata as duas.
        var provider = _providerFactory.Create(profile);
        // Built once per run, before any listing. Each item's ExistingAtPath is looked up in this
        // index by name and size.
        var index = DestinationIndex.Build(profile.DestinationRoot);
        // One resolver per run, shared by all files that need a location.
        var locationResolver = new LocationResolver(NominatimGeocoder.Shared);
        var items = new List<TransferItem>();
        var warnings = new List<string>();
        // Counts only folders that were listed; a missing folder is skipped before the increment.
        var foldersSearched = 0;
        int fallbackDates = 0, clampedPaths = 0;

        foreach (var folder in profile.SourceFolders.Where(f => f.Enabled))
        {
            IReadOnlyList<SourceFile> files;
            try
            {
                // Only DirectoryNotFoundException is turned into a warning; any other exception
                // from the listing ends the whole run.
                files = await provider.ListFilesAsync(folder.Path, cancellationToken);
            }
            catch (DirectoryNotFoundException)
            {
                warnings.Add($"Pasta de origem não encontrada: {folder.Path}");
                continue;
            }

            foldersSearched++;
            foreach (var file in files)
            {
                // Cancellation is checked per file, not while a folder is being listed.
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsAllowed(profile, file.Name) || !DateFilterResolver.Matches(range, file.LastWriteTime))
                    continue;

                var item = new TransferItem
                {
                    Name = file.Name,
                    SourceIdentifier = file.SourceIdentifier,
                    SourceDisplay = folder.Path,
                    SizeBytes = file.SizeBytes,
                    FileDate = file.LastWriteTime,
                    ExistingAtPath = index.FindExisting(file.Name, file.SizeBytes),
                    SourceFolderPath = ParentOf(file.SourceIdentifier),
                };

                // Metadata is read before resolving because the resolver input is built from the
                // item, which may by then carry an orientation and a place.
                await ReadMetadataAsync(item, profile, provider, locationResolver, cancellationToken);

                var resolution = _resolver.Resolve(DestinationResolutionInput.From(item), profile, categories, importTime);
                item.DestinationPath = resolution.FinalPath;
                item.CategoryDisplay = resolution.CategoryDisplay;
                if (resolution.UsedFallbackDate) fallbackDates++;
                if (resolution.PathWasClamped) clampedPaths++;

                items.Add(item);
            }
        }

        if (fallbackDates > 0)
            warnings.Add($"{fallbackDates} arquivo(s) sem data na origem: a pasta usou a data da importação.");
        if (clampedPaths > 0)
            warnings.Add($"{clampedPaths} arquivo(s) com caminho fora da pasta de destino: gravados na raiz do destino.");

        return new DiscoveryResult(items, warnings, foldersSearched, range, importTime);
    }

    /// <summary>
    /// An empty extension list allows every file. GetExtension keeps the dot and the comparison
    /// ignores case, so ".MP4" matches ".mp4"; a file with no extension yields "".
    /// </summary>
    private static bool IsAllowed(DeviceProfile profile, string fileName) =>
        profile.AllowedExtensions.Count == 0
        || profile.AllowedExtensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);

    /// <summary>Pasta do arquivo na origem; no MTP o identificador é um caminho com <c>\</c>.</summary>
    private static string ParentOf(string sourceIdentifier)
    {
        // "DCIM\Camera\a.mp4" gives "DCIM\Camera". A separator at index 0, as in "\a.mp4", or no
        // separator at all gives "".
        var cut = sourceIdentifier.LastIndexOfAny(['\\', '/']);
        return cut > 0 ? sourceIdentifier[..cut] : "";
    }

    /// <summary>Orientação e local numa única leitura, só quando o perfil precisa deles (o mesmo teste de "Ler novamente").</summary>
    private static async Task ReadMetadataAsync(TransferItem item, DeviceProfile profile, ISourceProvider provider,
        LocationResolver locationResolver, CancellationToken cancellationToken)
    {
        // Each flag needs both the profile asking for it and a file name that the matching reader
        // supports; when neither is set, the source is never opened.
        var wantOrientation = profile.NeedsOrientation && VideoOrientationDetector.IsSupported(item.Name);
        var wantLocation = profile.NeedsLocation && LocationReader.IsSupported(item.Name);
        if (!wantOrientation && !wantLocation)
            return;

        MediaProbeResult probe;
        // The stream is closed before the location lookup, so the source file is not held open
        // during geocoding.
        await using (var stream = await provider.OpenReadAsync(item.SourceIdentifier, cancellationToken))
            probe = await MediaMetadataProbe.ProbeAsync(stream, item.Name, wantOrientation, wantLocation, cancellationToken);

        if (wantOrientation)
        {
            item.Orientation = probe.Orientation;
            // Pending only when the probe could not tell the orientation.
            item.OrientationPending = probe.Orientation == VideoOrientation.Unknown;
        }

        if (wantLocation)
        {
            var location = await locationResolver.ResolveAsync(probe, cancellationToken);
            item.Place = location.Place;
            item.LocationPending = location.IsPending;
        }
    }
}

using System.IO;
using System.Net.Http;
using System.Text.Json;
using VideoImport.Models;
using VideoImport.Services.Media;

namespace VideoImport.Services.Geo;

/// <summary>
/// Reverse geocoding through the public OpenStreetMap Nominatim service, with an on-disk cache.
/// </summary>
/// <remarks>
/// <para>Nominatim rate limits anonymous clients to one request per second and requires an
/// identifying User-Agent, so every request goes through a single gate that also enforces a
/// spacing interval between requests. Results — including "no place for these coordinates" —
/// are cached on disk under <see cref="GeoCoordinate.CacheKey"/>, so a second run over the same
/// card resolves from cache without touching the network.</para>
/// <para>After several consecutive failures, online lookups pause for a couple of minutes (a
/// disconnected laptop should not wait out a timeout per file). Failures are never cached on
/// disk, because connectivity is transient and a later run may well succeed.</para>
/// <para>Implements <see cref="IDisposable"/> because it owns an <see cref="HttpClient"/>; the
/// shared instance lives for the whole process and is intentionally never disposed.</para>
/// </remarks>
public sealed class NominatimGeocoder : IReverseGeocoder, IDisposable
{
    /// <summary>
    /// The shared instance for the app. Backed by a <see cref="Lazy{T}"/> so the cache file
    /// and HTTP client are not created until the instance is first used.
    /// </summary>
    public static NominatimGeocoder Shared => SharedInstance.Value;
    private static readonly JsonSerializerOptions CacheJson = new() { WriteIndented = true };

    /// <summary>
    /// Lazy defaults to thread-safe creation, so concurrent first uses share one instance and one
    /// cache load.
    /// </summary>
    private static readonly Lazy<NominatimGeocoder> SharedInstance = new(() => new NominatimGeocoder(cacheFilePath: DefaultCacheFilePath));
    private const string Endpoint = "https://nominatim.openstreetmap.org/reverse";
    private const int MaxConsecutiveFailures = 3;

    private readonly HttpClient _http;
    private readonly string? _cacheFilePath;
    private readonly TimeSpan _minInterval;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _cacheLock = new();
    private readonly Dictionary<string, PlaceInfo> _cache = new(StringComparer.Ordinal);
    private DateTime _lastRequestUtc = DateTime.MinValue;
    private int _consecutiveFailures;
    private DateTime _blockedUntilUtc = DateTime.MinValue;

    /// <param name="handler">
    /// Message handler for the HTTP client; <c>null</c> uses the default one.
    /// </param>
    /// <param name="cacheFilePath">On-disk cache location; <c>null</c> keeps results in memory
    /// only. The parent directory is created on first write.</param>
    /// <param name="minInterval">
    /// Minimum spacing between network requests. Nominatim's usage policy allows one request
    /// per second, so the 1.1 s default stays polite.
    /// </param>
    public NominatimGeocoder(HttpMessageHandler? handler = null, string? cacheFilePath = null, TimeSpan? minInterval = null)
    {
        // A supplied handler is not disposed with the client, so the caller keeps ownership of it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = TimeSpan.FromSeconds(10);

        // Nominatim rejects requests with a missing or generic library User-Agent (HTTP 403).
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("VideoImport/1.0 (desktop media importer)");

        _cacheFilePath = cacheFilePath;
        _minInterval = minInterval ?? TimeSpan.FromMilliseconds(1100);
        LoadCache();
    }

    /// <summary>
    /// Number of HTTP requests actually sent to Nominatim over the lifetime of this instance.
    /// Cached and circuit-broken lookups don't count.
    /// </summary>
    public int NetworkRequestCount { get; private set; }

    /// <summary>
    /// The application's cache file location:
    /// <c>%APPDATA%\VideoImport\geocache.json</c>.
    /// </summary>
    /// <remarks>
    /// Single source of truth for that path — <see cref="Shared"/> uses it.
    /// </remarks>
    public static string DefaultCacheFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideoImport", "geocache.json");

    /// <inheritdoc />
    public async Task<GeocodeResult> LookupAsync(GeoCoordinate coordinate, CancellationToken cancellationToken)
    {
        // The cache is checked before the gate, so cached coordinates never wait behind a network
        // call or the spacing delay.
        string key = coordinate.CacheKey;
        if (TryGetCached(key, out PlaceInfo? cachedPlace))
        {
            return ToResult(cachedPlace!);
        }

        // During a pause, uncached lookups return Unavailable at once instead of queuing on the
        // gate.
        if (DateTime.UtcNow < _blockedUntilUtc)
        {
            return new GeocodeResult(GeocodeStatus.Unavailable, Message: "consulta online pausada após falhas recentes");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Another task may have resolved the same key while this one waited on the gate.
            if (TryGetCached(key, out cachedPlace))
            {
                return ToResult(cachedPlace!);
            }

            // The pause may have started while this task was waiting on the gate.
            if (DateTime.UtcNow < _blockedUntilUtc)
            {
                return new GeocodeResult(GeocodeStatus.Unavailable, Message: "consulta online pausada após falhas recentes");
            }

            // Spacing is measured from the start of the last send. For example, with the last send
            // at 12:00:00.000 and 1.1 s spacing, a request at 12:00:00.400 waits 700 ms. The
            // initial MinValue lets the first request go at once.
            TimeSpan wait = _lastRequestUtc + _minInterval - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                // Cancellation here propagates to the caller, and the finally block still releases
                // the gate.
                await Task.Delay(wait, cancellationToken);
            }

            return await SendAsync(coordinate, key, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<GeocodeResult> SendAsync(GeoCoordinate coordinate, string key, CancellationToken cancellationToken)
    {
        string url = $"{Endpoint}?lat={coordinate.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                     $"&lon={coordinate.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                     "&format=jsonv2&zoom=14&addressdetails=1";
        try
        {
            // These are set before sending, so failed and timed-out requests also count toward
            // spacing and NetworkRequestCount.
            _lastRequestUtc = DateTime.UtcNow;
            NetworkRequestCount++;
            using HttpResponseMessage response = await _http.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return RegisterFailure($"Nominatim respondeu HTTP {(int)response.StatusCode}");
            }

            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            PlaceInfo place = ParsePlace(body);
            // Any parsed response, including an empty place, resets the failure streak.
            _consecutiveFailures = 0;
            Cache(key, place); // "No place here" is a real answer and worth keeping.
            return ToResult(place);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // Cancellation is the caller's decision, never a geocoding failure.
        }
        catch (HttpRequestException ex)
        {
            return RegisterFailure(ex.Message);
        }
        catch (JsonException)
        {
            return RegisterFailure("Nominatim respondeu sem JSON válido");
        }
        catch (TaskCanceledException)
        {
            // Since the caller's token is not cancelled, this is the client's 10-second timeout
            // and counts as a failure.
            return RegisterFailure("consulta online expirou");
        }
    }

    private GeocodeResult RegisterFailure(string message)
    {
        // The third consecutive failure pauses lookups for 2 minutes. The counter resets only on
        // success, so after the pause a single further failure pauses again.
        if (++_consecutiveFailures >= MaxConsecutiveFailures)
        {
            // Stop hammering an unreachable host for a couple of minutes.
            _blockedUntilUtc = DateTime.UtcNow.AddMinutes(2);
        }

        // Failures are returned without being cached, so the same coordinate is retried on a later
        // call.
        return new GeocodeResult(GeocodeStatus.Unavailable, Message: message);
    }

    private static GeocodeResult ToResult(PlaceInfo place)
    {
        return !place.IsEmpty
            ? new GeocodeResult(GeocodeStatus.Found, place)
            : new GeocodeResult(GeocodeStatus.NoPlace);
    }

    /// <summary>
    /// Extracts a place from a Nominatim <c>/reverse</c> response body.
    /// </summary>
    internal static PlaceInfo ParsePlace(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        // Nominatim answers 200 with {"error":"Unable to geocode"} for coordinates over
        // unmapped ground (oceans, deserts) rather than with an HTTP error.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("address", out JsonElement address)
            || address.ValueKind != JsonValueKind.Object)
        {
            return PlaceInfo.None;
        }

        // Settlement first, then broader fallbacks for rural or unbuilt-up points.
        string city = FirstNonEmpty(address, "city", "town", "village", "municipality",
            "hamlet", "suburb", "city_district", "county") ?? "";
        string province = Field(address, "state");

        // Brazil: Nominatim's `state` is the full name, so derive the two-letter ISO UF.
        string uf = "";
        string isoState = Field(address, "ISO3166-2-lvl4"); // e.g. "BR-RJ"
        // The part after the first dash is kept only if it is 2 or 3 letters. An absent field has
        // no dash, so uf stays empty.
        int dash = isoState.IndexOf('-');
        if (dash >= 0)
        {
            string code = isoState[(dash + 1)..];
            if (code.Length is >= 2 and <= 3 && code.All(char.IsLetter))
            {
                uf = code.ToUpperInvariant();
            }
        }
        // For example, "br" becomes "BR". The value is empty when the field is absent.
        string country = Field(address, "country_code").ToUpperInvariant();

        return new PlaceInfo(city, province, uf, country);
    }

    private static string? FirstNonEmpty(JsonElement element, params string[] names)
    {
        foreach (string name in names)
        {
            string value = Field(element, name);
            if (value.Length > 0)
            {
                return value;
            }
        }

        return null;
    }

    private static string Field(JsonElement element, string name)
    {
        // Non-string values read as empty, and strings are trimmed, so whitespace-only fields are
        // skipped by FirstNonEmpty.
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim()
            : "";
    }

    private bool TryGetCached(string key, out PlaceInfo? place)
    {
        lock (_cacheLock)
        {
            return _cache.TryGetValue(key, out place);
        }
    }

    private void Cache(string key, PlaceInfo place)
    {
        // The whole file is rewritten under the lock for each new entry, so writes never
        // interleave with each other or with cache reads.
        lock (_cacheLock)
        {
            _cache[key] = place;
            SaveCache();
        }
    }

    private void LoadCache()
    {
        if (_cacheFilePath is null || !File.Exists(_cacheFilePath))
        {
            return;
        }

        try
        {
            // Stored entries are merged into the in-memory map. A file whose top-level value is
            // JSON null loads nothing.
            Dictionary<string, PlaceInfo>? stored = JsonSerializer.Deserialize<Dictionary<string, PlaceInfo>>(File.ReadAllText(_cacheFilePath), CacheJson);
            if (stored is null)
            {
                return;
            }

            foreach ((string key, PlaceInfo place) in stored)
            {
                _cache[key] = place;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A corrupt or unreadable cache merely costs a few re-lookups.
        }
    }

    /// <summary>
    /// Rewrites the cache file from the in-memory map.
    /// The write goes through a temp file and a move, and a failure to write is ignored, because
    /// losing the disk cache must never fail an import.
    /// </summary>
    private void SaveCache()
    {
        if (_cacheFilePath is null)
        {
            return;
        }

        try
        {
            string? directory = Path.GetDirectoryName(_cacheFilePath);
            Directory.CreateDirectory(directory!);
            // An interrupted write leaves only the .tmp file behind, never a half-written cache
            // for the next load.
            string temp = _cacheFilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_cache, CacheJson));
            File.Move(temp, _cacheFilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Releases the underlying <see cref="HttpClient"/> and synchronization primitives.
    /// The shared instance is process-lifetime and is deliberately never disposed.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _gate.Dispose();
    }
}

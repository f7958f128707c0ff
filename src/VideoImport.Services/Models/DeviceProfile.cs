/*
 * Holds one import profile's settings: the source device and folders, the date filter, the
 * destination layout, the category rules, orientation and location handling, and finishing
 * options. Properties marked JsonIgnore are not serialized; they are recomputed on each read from
 * the stored settings to decide whether orientation or location data must be gathered. Clone
 * builds an independent copy: lists are rebuilt, and folders, the date filter and rules are copied
 * through their own Clone methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace VideoImport.Models;

public class DeviceProfile
{
    /// <summary>
    /// Defaults to a new GUID in "N" format (32 hex digits, no hyphens); Clone keeps the same Id,
    /// so a clone still refers to the same profile.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    // ---------- Origem do arquivo ----------

    public SourceType SourceType { get; set; }

    /// <summary>Número de série do device MTP/iOS escolhido.</summary>
    public string? MtpDeviceSerialNumber { get; set; }

    /// <summary>Nome de exibição do device configurado.</summary>
    public string? MtpDeviceFriendlyName { get; set; }

    // ---------- Origem (tela 1) ----------

    public List<SourceFolder> SourceFolders { get; set; } = new();

    public DateFilterSettings DateFilter { get; set; } = new();

    // ---------- Destino (tela 2) ----------

    public string DestinationRoot { get; set; } = "";

    public List<string> AllowedExtensions { get; set; } = new();

    public string DestinationStructure { get; set; } = "{Categoria}";

    public string DateFormat { get; set; } = "yyyy-MM-dd";

    // ---------- Categorias (tela 3) ----------

    public DateSource DateSource { get; set; }

    public List<DestinationRule> DestinationRules { get; set; } = new();

    public string? DefaultCategoryId { get; set; }

    public bool SeparateByOrientation { get; set; }

    public string PortraitSubfolder { get; set; } = "Retrato";

    public string LandscapeSubfolder { get; set; } = "Paisagem";

    public OrientationRuleMode OrientationRuleMode { get; set; }

    public bool TagFileNameWithOrientation { get; set; }

    public string PortraitFileNameTag { get; set; } = "_retrato";

    public string LandscapeFileNameTag { get; set; } = "_paisagem";

    /// <summary>
    /// Unknown is never handled; with separation or file-name tagging on, every known orientation
    /// is; otherwise only orientations whose display text matches the Value of an enabled
    /// orientation rule, ignoring case, so a single such rule makes one orientation true and the
    /// other false.
    /// </summary>
    public bool HandlesOrientation(VideoOrientation orientation)
    {
        if (orientation == VideoOrientation.Unknown)
        {
            return false;
        }

        if (SeparateByOrientation || TagFileNameWithOrientation)
        {
            return true;
        }

        var display = VideoOrientationText.ToDisplay(orientation);
        return DestinationRules.Any(r =>
            r.Enabled &&
            r.Field == RuleField.Orientation &&
            string.Equals(r.Value, display, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unlike HandlesOrientation, any enabled orientation rule counts here whatever its Value, so
    /// this can be true while HandlesOrientation is false for a given orientation.
    /// </summary>
    [JsonIgnore]
    public bool NeedsOrientation =>
        SeparateByOrientation ||
        TagFileNameWithOrientation ||
        DestinationRules.Any(r => r.Enabled && r.Field == RuleField.Orientation);

    public bool OnlineLocationLookup { get; set; }

    /// <summary>
    /// Case-insensitive substring search of DestinationStructure for any LocationTokens entry; a
    /// null structure is treated as empty and yields false.
    /// </summary>
    [JsonIgnore]
    public bool UsesLocationTokens =>
        LocationTokens.Any(t => (DestinationStructure ?? "").Contains(t, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Disabled rules are ignored, and only these three rule fields count.
    /// </summary>
    [JsonIgnore]
    // Regras de Local: Cidade/UF/País.
    public bool UsesLocationRules =>
        DestinationRules.Any(r => r.Enabled &&
            r.Field is RuleField.Location or RuleField.City or RuleField.State);

    /// <summary>
    /// Always false while OnlineLocationLookup is off, even when the structure is
    /// "{Categoria}/{Cidade}" or a location rule is enabled.
    /// </summary>
    [JsonIgnore]
    public bool NeedsLocation => OnlineLocationLookup && (UsesLocationTokens || UsesLocationRules);

    public string UnknownLocationText { get; set; } = "";

    /// <summary>
    /// The only tokens UsesLocationTokens looks for; any other location token in the structure is
    /// not detected.
    /// </summary>
    private static readonly string[] LocationTokens = { "{Local}", "{Cidade}", "{Estado}" };

    // ---------- Finalização (tela 4) ----------

    public DuplicatePolicy DuplicatePolicy { get; set; } = DuplicatePolicy.Rename;

    public bool DeleteAfterTransfer { get; set; }

    public bool OpenDestinationWhenDone { get; set; }

    /// <summary>
    /// Strings and values are assigned directly, while every list is new, so adding to or removing
    /// from the clone's lists leaves the original untouched.
    /// </summary>
    public DeviceProfile Clone() => new()
    {
        Id = Id,
        Name = Name,
        SourceType = SourceType,
        MtpDeviceSerialNumber = MtpDeviceSerialNumber,
        MtpDeviceFriendlyName = MtpDeviceFriendlyName,
        SourceFolders = SourceFolders.Select(f => f.Clone()).ToList(),
        DateFilter = DateFilter.Clone(),
        DestinationRoot = DestinationRoot,
        AllowedExtensions = new List<string>(AllowedExtensions),
        DestinationStructure = DestinationStructure,
        DateFormat = DateFormat,
        DateSource = DateSource,
        DestinationRules = DestinationRules.Select(r => r.Clone()).ToList(),
        DefaultCategoryId = DefaultCategoryId,
        SeparateByOrientation = SeparateByOrientation,
        PortraitSubfolder = PortraitSubfolder,
        LandscapeSubfolder = LandscapeSubfolder,
        OrientationRuleMode = OrientationRuleMode,
        TagFileNameWithOrientation = TagFileNameWithOrientation,
        PortraitFileNameTag = PortraitFileNameTag,
        LandscapeFileNameTag = LandscapeFileNameTag,
        OnlineLocationLookup = OnlineLocationLookup,
        UnknownLocationText = UnknownLocationText,
        DuplicatePolicy = DuplicatePolicy,
        DeleteAfterTransfer = DeleteAfterTransfer,
        OpenDestinationWhenDone = OpenDestinationWhenDone
    };
}

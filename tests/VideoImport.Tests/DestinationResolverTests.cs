/*
 * Checks how DestinationResolver builds a destination path from one shared profile: the
 * "{Data}\\{Categoria}" structure with a yyyy-MM date, the first matching rule or the default
 * category, and an orientation subfolder. Each test resolves one input against a temporary root
 * and compares the whole path, so a change to token order, folder names or fallback rules shows up
 * here.
 */
using VideoImport.Models;
using VideoImport.Services.Discovery;

namespace VideoImport.Tests;

public class DestinationResolverTests
{
    /// <summary>
    /// Static, so the same category objects, and the Ids that the profile's rule and default point
    /// to, are used in every test.
    /// </summary>
    private static readonly Category YouTube = new() { Name = "YouTube", Subfolder = "YouTube" };
    private static readonly Category Camera = new() { Name = "Camera", Subfolder = "Camera" };
    private static readonly Category Shorts = new() { Name = "Shorts", Subfolder = "Shorts" };
    private static readonly Category[] Categories = [YouTube, Camera, Shorts];

    /// <summary>
    /// The single rule sends names starting with "VID" to YouTube, and anything else falls back to
    /// Camera.
    /// </summary>
    private static DeviceProfile Profile(string root) => new()
    {
        DestinationRoot = root,
        DestinationStructure = "{Data}\\{Categoria}",
        DateFormat = "yyyy-MM",
        DefaultCategoryId = Camera.Id,
        SeparateByOrientation = true,
        DestinationRules =
        {
            new DestinationRule { Field = RuleField.FileName, Operator = RuleOperator.StartsWith, Value = "VID", CategoryId = YouTube.Id },
        },
    };

    private static DestinationResolutionInput Input(string name, DateTime? date, VideoOrientation orientation = VideoOrientation.Unknown) =>
        new() { FileName = name, SourceFolderPath = "DCIM", FileDate = date, Orientation = orientation };

    [Fact]
    public void Date_and_category_tokens_a_rule_and_the_orientation_subfolder_make_the_path()
    {
        using var temp = new TempFolder();
        var result = new DestinationResolver().Resolve(
            Input("VID_001.mp4", new DateTime(2026, 3, 14), VideoOrientation.Portrait), Profile(temp.Path), Categories, DateTime.Now);

        // The date 2026-03-14 formatted as yyyy-MM gives 2026-03, the VID rule picks YouTube, and
        // Portrait adds the Retrato folder after the category.
        Assert.Equal(Path.Combine(temp.Path, "2026-03", "YouTube", "Retrato", "VID_001.mp4"), result.FinalPath);
        Assert.Equal("YouTube (regra: Nome do arquivo começa com \"VID\")", result.CategoryDisplay);
        Assert.False(result.UsedFallbackDate);
    }

    [Fact]
    public void Without_a_rule_or_file_date_the_default_category_and_import_date_are_used()
    {
        using var temp = new TempFolder();
        var result = new DestinationResolver().Resolve(
            Input("IMG_001.jpg", null), Profile(temp.Path), Categories, new DateTime(2025, 12, 1));

        // With no file date, the import date 2025-12-01 gives 2025-12, and Unknown orientation
        // adds no orientation folder.
        Assert.Equal(Path.Combine(temp.Path, "2025-12", "Camera", "IMG_001.jpg"), result.FinalPath);
        Assert.Equal("Camera (categoria padrão)", result.CategoryDisplay);
        Assert.True(result.UsedFallbackDate);
    }

    [Fact]
    public void When_rules_clash_the_orientation_rule_wins_and_override_drops_the_orientation_subfolder()
    {
        using var temp = new TempFolder();
        var profile = Profile(temp.Path);
        // Both the VID rule and this orientation rule match VID_002. The assertion shows the
        // orientation rule winning, and Override leaving out the Retrato folder even though
        // SeparateByOrientation is on.
        profile.OrientationRuleMode = OrientationRuleMode.Override;
        profile.DestinationRules.Add(new DestinationRule
        {
            Field = RuleField.Orientation, Operator = RuleOperator.Equals, Value = "Retrato", CategoryId = Shorts.Id,
        });

        var result = new DestinationResolver().Resolve(
            Input("VID_002.mp4", new DateTime(2026, 3, 14), VideoOrientation.Portrait), profile, Categories, DateTime.Now);

        Assert.Equal(Path.Combine(temp.Path, "2026-03", "Shorts", "VID_002.mp4"), result.FinalPath);
    }
}

/*
 * Checks that ConfigService writes settings and reads them back intact, and that an unreadable
 * config file is set aside as a backup while the defaults load instead. Each test works in its own
 * TempFolder.
 */
using VideoImport.Models;
using VideoImport.Services.Config;

namespace VideoImport.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void Settings_saved_are_loaded_back()
    {
        using var temp = new TempFolder();
        var service = new ConfigService(temp["config.json"]);
        var config = AppConfig.CreateDefault();
        config.Profiles.Add(new DeviceProfile { Name = "Celular", DestinationRoot = temp["Videos"], DuplicatePolicy = DuplicatePolicy.Ask });
        config.WifiDefaultProfileId = config.Profiles[0].Id;
        config.ConnectLastPort = 50201;

        service.Save(config);
        var loaded = service.Load();

        Assert.Equal("Celular", Assert.Single(loaded.Profiles).Name);
        Assert.Equal(DuplicatePolicy.Ask, loaded.Profiles[0].DuplicatePolicy);
        Assert.Equal(config.Profiles[0].Id, loaded.WifiDefaultProfileId);
        Assert.Equal(50201, loaded.ConnectLastPort);
        // The three categories are the defaults that the corrupt-file test below lists by name, so
        // they survive the round trip alongside the added profile.
        Assert.Equal(3, loaded.Categories.Count);
    }

    [Fact]
    public void Corrupt_config_is_kept_aside_and_defaults_load()
    {
        using var temp = new TempFolder();
        var path = temp.Write("config.json", "{ \"profiles\": [ broken");

        var loaded = new ConfigService(path).Load();

        Assert.Empty(loaded.Profiles);
        Assert.Equal(["YouTube", "Instagram", "Camera"], loaded.Categories.Select(c => c.Name));
        // Exactly one backup matching config.json.corrupt-*.bak must exist, and it holds the
        // broken text unchanged, so nothing of the user's file is lost.
        var backup = Assert.Single(Directory.GetFiles(temp.Path, "config.json.corrupt-*.bak"));
        Assert.Equal("{ \"profiles\": [ broken", File.ReadAllText(backup));
    }
}

using System.IO;
using System.Text.Json;

namespace VideoImport.Services.Config;

using VideoImport.Models;

public class ConfigService
{
    public string ConfigFilePath { get; }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public ConfigService()
        : this(DefaultPath())
    {
    }

    public ConfigService(string configFilePath)
    {
        ConfigFilePath = configFilePath;
    }

    /// <summary>
    /// A missing file gives defaults without writing anything. Unreadable or invalid JSON is backed
    /// up first, and then defaults are used. A file that holds only the JSON literal null also
    /// yields defaults.
    /// </summary>
    public AppConfig Load()
    {
        if (!File.Exists(ConfigFilePath))
        {
            return AppConfig.CreateDefault();
        }

        try
        {
            var json = File.ReadAllText(ConfigFilePath);
            return JsonSerializer.Deserialize<AppConfig>(json, JsonOptions) ?? AppConfig.CreateDefault();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            BackupCorruptFile();
            return AppConfig.CreateDefault();
        }
    }

    public void Save(AppConfig config)
    {
        // GetDirectoryName is null only for a root path. The default path always has a folder
        // part.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);

        var tempPath = ConfigFilePath + ".tmp";
        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(tempPath, json);
        // Substitui após escrita completa; assim um erro no meio da gravação não corrompe o arquivo atual.
        File.Move(tempPath, ConfigFilePath, overwrite: true);
    }

    // Copia o JSON inválido para outro arquivo antes de que o Save futuro sobrescreva tudo.
    private void BackupCorruptFile()
    {
        try
        {
            // The name is stamped to the second, so a second backup within the same second makes
            // Copy throw IOException, which is caught below.
            var backupPath = ConfigFilePath + $".corrupt-{DateTime.Now:yyyyMMdd-HHmmss}.bak";
            File.Copy(ConfigFilePath, backupPath, overwrite: false);
        }
        catch (IOException)
        {
            // Se nem o backup funcionar, apenas segue com os defaults — não há nada mais a fazer.
        }
    }

    private static string DefaultPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "VideoImport", "config.json");
    }
}

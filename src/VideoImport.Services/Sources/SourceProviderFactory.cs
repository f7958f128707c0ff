using VideoImport.Models;
using VideoImport.Services.Sources.Mtp;
using VideoImport.Services.Sources.Wifi;

namespace VideoImport.Services.Sources;

/// <summary>
/// Fábrica de provedores de dados (Data Sources). Resolve dinamicamente a origem física
/// correta com base no perfil de dispositivo selecionado pelo usuário.
/// </summary>
public class SourceProviderFactory
{
    private readonly string _wifiIncomingBaseDir;

    /// <summary>
    /// Inicializa a fábrica definindo o diretório base autorizado para origens Wi-Fi recebidas.
    /// </summary>
    public SourceProviderFactory(string? wifiIncomingBaseDir = null)
    {
        // The default is LocalApplicationData\VideoImport\Incoming. It becomes the only root under
        // which the Wi-Fi provider reads or deletes.
        _wifiIncomingBaseDir = wifiIncomingBaseDir ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VideoImport", "Incoming");
    }

    /// <summary>
    /// Cria a instância do provedor de dados correta de acordo com o tipo de origem configurado no perfil.
    /// </summary>
    public virtual ISourceProvider Create(DeviceProfile profile)
    {
        // For MTP the device is resolved here, so a missing device throws
        // MtpDeviceNotFoundException before any transfer work starts.
        return profile.SourceType switch
        {
            SourceType.FileSystem => new FileSystemSourceProvider(),
            SourceType.Mtp => new MtpSourceProvider(MtpDeviceResolver.ResolveOrThrow(profile)),
            SourceType.WifiInbox => new WifiInboxSourceProvider(_wifiIncomingBaseDir, null),
            _ => throw new NotSupportedException($"Tipo de origem não suportado: {profile.SourceType}")
        };
    }
}

using System;
using System.Collections.Generic;

namespace VideoImport.Models;

/// <summary>
/// Saved as camelCase JSON. Keys missing from an older file keep these initializer values, so new
/// properties need sensible defaults here.
/// </summary>
public class AppConfig
{
    public int Version { get; set; } = 1;

    public List<Category> Categories { get; set; } = new();

    public List<DeviceProfile> Profiles { get; set; } = new();

    public string? LastUsedProfileId { get; set; }

    /// <summary>Perfis (IDs) com o recebimento Wi-Fi ligado.</summary>
    public List<string> WifiExposedProfileIds { get; set; } = new();
    public bool WifiAutoOpenReceiving { get; set; } = true;
    public string? WifiDefaultProfileId { get; set; }

    // ---------- Conexão ----------

    /// <summary>IP local escolhido para anúncio/atalhos do receptor (null = automático).</summary>
    public string? ConnectLastInterfaceId { get; set; }

    /// <summary>Ao fechar a window: true = ir para a bandeja; false = encerrar o app.</summary>
    public bool? ConnectCloseToTray { get; set; }

    /// <summary>Subir o receptor automaticamente ao abrir o app.</summary>
    public bool? ConnectAutoStartReceiver { get; set; }

    public int? ConnectLastPort { get; set; }

    /// <summary>Registrar o desktop para iniciar com o Windows na bandeja.</summary>
    public bool ConnectStartWithWindows { get; set; }

    /// <summary>
    /// The seed categories apply only to a fresh config. A loaded file with an empty categories
    /// list stays empty.
    /// </summary>
    public static AppConfig CreateDefault() => new()
    {
        Categories =
        {
            new Category { Name = "YouTube", Subfolder = "YouTube" },
            new Category { Name = "Instagram", Subfolder = "Instagram" },
            new Category { Name = "Camera", Subfolder = "Camera" }
        }
    };
}

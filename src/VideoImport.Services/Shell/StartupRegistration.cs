namespace VideoImport.Services.Shell;

/// <summary>
/// Inicialização com o Windows por usuário, consultando o SO em vez de
/// guardar estado em settings. EXCEÇÃO justificada: acesso ao registro do SO —
/// sem interface.
/// </summary>
public sealed class StartupRegistration
{
    public const string ValueName = "VideoImport";

    /// <summary>Argumento que faz a instância abrir minimizada para a bandeja.</summary>
    public const string TrayArgument = "--tray";

    private readonly IRunKeyStore _store;
    private readonly string _executablePath;

    public StartupRegistration(IRunKeyStore store, string executablePath)
    {
        _store = store;
        _executablePath = executablePath;
    }

    /// <summary>Fonte única do comando registrado: caminho citado + <see cref="TrayArgument"/>.</summary>
    public string ExpectedCommand => $"\"{_executablePath}\" {TrayArgument}";

    /// <summary>
    /// Any non-empty value counts as enabled, even one whose command differs from ExpectedCommand.
    /// </summary>
    public bool IsEnabled => !string.IsNullOrEmpty(_store.GetValue(ValueName));

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            // Example: the path C:\App\VideoImport.exe is stored as "C:\App\VideoImport.exe"
            // --tray. The quotes keep a path with spaces as one argument.
            _store.SetValue(ValueName, ExpectedCommand);
        }
        else
        {
            _store.DeleteValue(ValueName);
        }
    }
}

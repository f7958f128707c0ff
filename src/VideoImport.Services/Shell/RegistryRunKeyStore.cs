/*
 * Reads, writes and removes named string values under the current user's Windows Run key. Each
 * call opens its own key handle and disposes it before returning.
 */
using Microsoft.Win32;

namespace VideoImport.Services.Shell;

/// <summary>Run key do usuário (HKCU) — inicialização por usuário, sem privilégio.</summary>
public sealed class RegistryRunKeyStore : IRunKeyStore
{
    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string? GetValue(string name)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Returns null when the key or the value is absent, or when the value is not a string.
        return key?.GetValue(name) as string;
    }

    public void SetValue(string name, string value)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)!;
        key.SetValue(name, value, RegistryValueKind.String);
    }

    public void DeleteValue(string name)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // An absent key or an absent value is ignored, so deleting the same name twice does
        // nothing.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}

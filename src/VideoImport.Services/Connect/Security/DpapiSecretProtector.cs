using System.Security.Cryptography;
using System.Text;

namespace VideoImport.Services.Connect.Security;

/// <summary>
/// Proteção padrão dos segredos do Connect: DPAPI do Windows no escopo do usuário atual.
/// As formas em texto são Base64 dos bytes protegidos. Só funciona no Windows.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    public byte[] Protect(byte[] userData) =>
        ProtectedData.Protect(userData, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] encryptedData) =>
        ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);

    public string ProtectString(string plainText) =>
        Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(plainText)));

    public string UnprotectString(string encryptedBase64) =>
        Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(encryptedBase64)));
}

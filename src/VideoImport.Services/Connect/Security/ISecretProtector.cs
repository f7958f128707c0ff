/*
 * Encrypts and decrypts secrets, either as raw bytes or as Base64 text.
 */
namespace VideoImport.Services.Connect.Security;

public interface ISecretProtector
{
    byte[] Protect(byte[] userData);
    byte[] Unprotect(byte[] encryptedData);

    string ProtectString(string plainText);
    string UnprotectString(string encryptedBase64);
}

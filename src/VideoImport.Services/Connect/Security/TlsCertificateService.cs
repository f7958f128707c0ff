using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VideoImport.Services.Connect.Security;

/// <summary>
/// Identidade TLS do receptor: o certificado que o Kestrel serve e o hash SHA-256 da
/// SubjectPublicKeyInfo, que o celular fixa (pin) no pareamento.
/// </summary>
public sealed record ServerTlsIdentity(
    X509Certificate2 Certificate,
    string SpkiSha256Hex,
    string SpkiSha256Base64,
    string ReadableFingerprint);

/// <summary>
/// Cria uma única vez o certificado ECDSA P-256 do receptor e o reutiliza em todo início, porque os
/// celulares pareados fixam a chave pública. Fica na pasta do Connect, ao lado de paired_devices.dpapi,
/// protegido pelo mesmo <see cref="ISecretProtector"/>.
/// </summary>
public class TlsCertificateService
{
    private readonly string _filePath;
    private readonly ISecretProtector _protector;
    private readonly object _lock = new();

    public TlsCertificateService(string? storageDir = null, ISecretProtector? protector = null)
    {
        var dir = storageDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VideoImport", "Connect");
        _filePath = Path.Combine(dir, "server_certificate.dpapi");
        _protector = protector ?? new DpapiSecretProtector();
    }

    public ServerTlsIdentity GetOrCreateServerCertificate()
    {
        lock (_lock)
        {
            var certificate = Load() ?? CreateAndPersist();
            var spkiHash = SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo());
            return new ServerTlsIdentity(
                certificate,
                Convert.ToHexString(spkiHash).ToLowerInvariant(),
                Convert.ToBase64String(spkiHash),
                string.Join(":", spkiHash.Select(b => b.ToString("X2"))));
        }
    }

    private X509Certificate2? Load()
    {
        if (!File.Exists(_filePath)) return null;
        try
        {
            var pfx = _protector.Unprotect(File.ReadAllBytes(_filePath));
            var certificate = X509CertificateLoader.LoadPkcs12(pfx, null);
            return certificate.HasPrivateKey && certificate.GetECDsaPublicKey() is not null ? certificate : null;
        }
        catch (CryptographicException)
        {
            // Arquivo ilegível (outro usuário, corrompido): um novo certificado exige parear de novo.
            return null;
        }
    }

    private X509Certificate2 CreateAndPersist()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=VideoImport Connect", key, HashAlgorithmName.SHA256);
        var now = DateTimeOffset.UtcNow;
        using var created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(20));
        var pfx = created.Export(X509ContentType.Pkcs12);

        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var tempPath = _filePath + ".tmp";
        File.WriteAllBytes(tempPath, _protector.Protect(pfx));
        File.Move(tempPath, _filePath, overwrite: true);

        // Recarregado do PFX: no Windows o SslStream não aceita a chave efêmera de CreateSelfSigned.
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace VideoImport.Services.Validation;

/// <summary>
/// Validação de arquivo copiado feita ponta a ponta: tamanho + existência e, <b>quando existe
/// hash registrado para o item</b>, SHA-256 do arquivo no destino comparado com o hash calculado na
/// cópia (a origem MTP <b>nunca</b> é reaberta pra isso — sem segunda passagem na origem).
///
/// <para><b>State-aware:</b> recebe o hash <b>esperado</b> do item por
/// <paramref name="expectedHashLookup"/> (resolvido pelo chamador a partir
/// <c>TransferItem.CopyChecksum</c>). Sem hash esperado (origem sem bytes de leitura — MTP —
/// ou item parcial cuja cópia falhou antes de gravar o CopyChecksum): fica no comportamento de
/// tamanho+existência. <b>Na dúvida, não invalida</b> — validar por tamanho é melhor que falhar por
/// dúvida. Divergência de hash marca <c>Success=false</c> com FailureReason preenchido (o
/// orquestrador decide renomear/ignorar, como em divergência de tamanho).</para>
/// </summary>
public class Sha256FileValidator : IFileValidator
{
    /// <summary>
    /// A null lookup means every item is validated by size and existence only.
    /// </summary>
    private readonly Func<string, string?>? _expectedHashLookup;

    /// <param name="expectedHashLookup">Resolve, pelo destino do item, o SHA-256 esperado
    /// (lower-case) do item da sessão — tipicamente a partir de <c>TransferItem.CopyChecksum</c>.
    /// <c>null</c> ou lookup devolvendo <c>null</c> = sem hash registrado (origem MTP): só
    /// tamanho+existência.</param>
    public Sha256FileValidator(Func<string, string?>? expectedHashLookup = null)
    {
        _expectedHashLookup = expectedHashLookup;
    }

    public async Task<ValidationResult> ValidateAsync(
        string destinationPath,
        long expectedSizeBytes,
        CancellationToken cancellationToken)
    {
        // The cheap existence and size checks run first; the file is hashed only when both pass.
        if (!File.Exists(destinationPath))
        {
            return new ValidationResult(false, "Arquivo de destino não encontrado após a cópia.");
        }

        var info = new FileInfo(destinationPath);
        if (info.Length != expectedSizeBytes)
        {
            return new ValidationResult(
                false,
                $"Tamanho divergente (esperado {expectedSizeBytes} bytes, obtido {info.Length} bytes).");
        }

        // Item sem hash registrado (origem MTP, ou item parcial cuja cópia falhou antes de gravar o
        // CopyChecksum): a validação para na camada tamanho+existência. Na dúvida, não
        // invalida — validar por tamanho é melhor que falhar por dúvida.
        var expectedHash = _expectedHashLookup?.Invoke(destinationPath);
        // An empty string is treated like null: there is no hash to compare, so the size match
        // alone passes.
        if (string.IsNullOrEmpty(expectedHash))
        {
            return new ValidationResult(true, null);
        }
        // FileShare.Read lets other readers open the file during hashing. The 128 KB buffer and
        // async reads suit large video files.
        await using var stream = new FileStream(
            destinationPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            useAsync: true);
        using var sha256 = SHA256.Create();
        // Cancellation throws out of the method instead of returning a failed result.
        var hash = await sha256.ComputeHashAsync(stream, cancellationToken);
        // Convert.ToHexString yields upper-case hex, so it is lowered to match the stored format.
        var actualHash = Convert.ToHexString(hash).ToLowerInvariant();

        // The expected hash is trimmed and lowered, and the comparison also ignores case.
        // Surrounding whitespace or upper-case hex in the stored checksum therefore never causes a
        // mismatch.
        if (!string.Equals(actualHash, expectedHash.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
        {
            return new ValidationResult(
                false,
                $"SHA-256 divergente no destino (esperado {expectedHash}, obtido {actualHash}).");
        }

        return new ValidationResult(true, null);
    }
}

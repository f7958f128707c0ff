using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VideoImport.Services.Validation;

/// <summary>
/// Implementação simples e não-lazy de <see cref="IFileValidator"/> descrita no contrato: confirma
/// que o arquivo existe em <c>destinationPath</c> e que seu tamanho coincide com
/// <c>expectedSizeBytes</c>. Compatível com dispositivos que negam hash (MTP de alguns Android).
/// </summary>
public class SizeExistenceValidator : IFileValidator
{
    /// <summary>
    /// All work is synchronous and returned as completed tasks. The cancellation token is never
    /// observed.
    /// </summary>
    public Task<ValidationResult> ValidateAsync(string destinationPath, long expectedSizeBytes, CancellationToken cancellationToken)
    {
        if (!File.Exists(destinationPath))
            return Task.FromResult(new ValidationResult(false, "Arquivo de destino não encontrado após a cópia."));

        long actualSize = new FileInfo(destinationPath).Length;
        // Any difference fails, larger or smaller. A zero-byte file passes only when zero bytes
        // were expected.
        if (actualSize != expectedSizeBytes)
        {
            return Task.FromResult(new ValidationResult(
                false,
                $"Tamanho divergente (esperado {expectedSizeBytes} bytes, obtido {actualSize} bytes)."));
        }

        return Task.FromResult(new ValidationResult(true, null));
    }
}

/*
 * Checks that the receiver answers over HTTPS at host:port and that its certificate's public key
 * matches a pinned SHA-256 SPKI hash, then turns the outcome into a success flag and a message for
 * the user. ProbeAsync sends one GET to /v1/info through a handler whose validation callback
 * accepts only the pinned key and records what it saw in two captured locals. The catch blocks
 * read those locals afterwards to tell a pin mismatch apart from other connection failures. Every
 * failure, including cancellation by the caller, is returned as a result rather than thrown.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VideoImport.Services.Connect.Diagnostics;

/// <summary>Resultado do teste de alcance até o receptor (tela Configurações).</summary>
public sealed record ReachabilityResult(bool Success, string Message);

/// <summary>
/// Tenta alcançar o endpoint HTTPS do receptor e valida o pin SPKI conhecido.
/// Não confia em nenhum outro certificado: quem responde precisa ser o receptor.
/// </summary>
public static class ReachabilityProbe
{
    public static async Task<ReachabilityResult> ProbeAsync(
        string host,
        int port,
        string expectedSpkiHex,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // The validation callback sets these during the TLS handshake, and the catch block reads
        // them; certificateSeen separates "no certificate arrived" from "certificate arrived and
        // was rejected".
        var certificateSeen = false;
        var pinMatched = false;

        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                certificateSeen = true;
                // Returning false aborts the handshake, so any other certificate, even a normally
                // trusted one, makes GetAsync throw.
                pinMatched = certificate is not null && MatchesSpki(certificate, expectedSpkiHex);
                return pinMatched;
            }
        };

        // Timeout covers the whole request; when it elapses, GetAsync throws TaskCanceledException
        // while the caller's token is not cancelled, and the first catch relies on that.
        using var client = new HttpClient(handler, disposeHandler: true) { Timeout = timeout };

        try
        {
            var uri = new Uri($"https://{host}:{port}/v1/info");
            var stopwatch = Stopwatch.StartNew();
            using var response = await client.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();

            var status = (int)response.StatusCode;
            // A non-2xx status still means the handshake, and therefore the pin, succeeded; only
            // the HTTP status makes it a failure.
            return response.IsSuccessStatusCode
                ? new ReachabilityResult(true,
                    $"Receptor respondeu em {stopwatch.ElapsedMilliseconds} ms (HTTP {status}). " +
                    "Certificado conferido pelo pin deste computador.")
                : new ReachabilityResult(false,
                    $"O receptor respondeu com HTTP {status} em {stopwatch.ElapsedMilliseconds} ms.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only on the client timeout, because the filter excludes caller cancellation;
            // a 10 s timeout is shown as "10 s", with no decimals.
            return new ReachabilityResult(false,
                $"Sem resposta de {host}:{port} em {timeout.TotalSeconds:0} s. " +
                "Verifique se o receptor está ativo e se a porta TCP está liberada no Firewall do Windows (rede Privada).");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The callback ran but rejected the key, so something else answered TLS on that port;
            // caller cancellation also lands in this catch and gets the generic message.
            if (certificateSeen && !pinMatched)
            {
                return new ReachabilityResult(false,
                    $"O certificado HTTPS em {host}:{port} não confere com o deste computador. " +
                    "Outro programa pode estar usando a porta.");
            }

            return new ReachabilityResult(false,
                $"Não foi possível conectar em {host}:{port} ({ex.Message}). " +
                "Verifique se o receptor está ativo e se a porta está liberada no Firewall do Windows.");
        }
    }

    private static bool MatchesSpki(X509Certificate2 certificate, string expectedSpkiHex)
    {
        // Only ECDSA keys can match; for any other key type this returns null and the pin fails.
        using var ecdsa = certificate.GetECDsaPublicKey();
        if (ecdsa is null)
        {
            return false;
        }

        // The hash covers the DER SubjectPublicKeyInfo; ToHexString gives 64 uppercase characters
        // for 32 bytes, and the comparison ignores case.
        var spkiDer = ecdsa.ExportSubjectPublicKeyInfo();
        var observed = SHA256.HashData(spkiDer);
        return string.Equals(Convert.ToHexString(observed), expectedSpkiHex, StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Runs an HTTPS API on Kestrel that lets a paired mobile device discover this desktop, pair with
 * it, and upload files into import sessions. StartAsync builds a WebApplication with two
 * middlewares and twelve routes, then starts it. StopAsync stops and disposes it. The first
 * middleware raises the request body limit. The second checks the bearer token against the
 * credentials store and puts the matching PairedDevice in HttpContext.Items["Device"], which the
 * session routes read. The session routes pass work to IConnectSessionManager and turn its
 * exceptions into problem+json replies, and completed files are handed to the optional import
 * service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VideoImport.Models;
using VideoImport.Services.Connect.Models;
using VideoImport.Services.Connect.Pairing;
using VideoImport.Services.Connect.Security;
using VideoImport.Services.Connect.Sessions;
using VideoImport.Services.Connect.Import;

namespace VideoImport.Services.Connect.Server;

/// <summary>
/// One instance owns at most one running WebApplication at a time. StartAsync returns early while
/// running, and StopAsync clears the app so StartAsync can build a new one later.
/// </summary>
public class ConnectServer : IAsyncDisposable
{
    private readonly ConnectServerConfig _config;
    private readonly ServerTlsIdentity _tlsIdentity;
    private readonly PairingManager _pairingManager;
    private readonly IDeviceCredentialsStore _credentialsStore;
    /// <summary>
    /// May hold null despite its non-nullable type, because the constructor stores the optional
    /// argument with a null-forgiving operator. Every session route checks for null and replies 503
    /// before using it.
    /// </summary>
    private readonly IConnectSessionManager _sessionManager;
    /// <summary>
    /// When null, POST /complete still verifies the file but queues no import.
    /// </summary>
    private readonly IWifiImportService? _importService;
    /// <summary>
    /// Read on every /v1/profiles call and every session creation, so the latest profiles are used
    /// without restarting the server. A null provider, or one that returns an empty list, makes the
    /// server advertise a single "default" profile.
    /// </summary>
    private readonly Func<IReadOnlyList<DeviceProfile>>? _profilesProvider;
    private readonly Func<IReadOnlyList<Category>>? _categoriesProvider;

    /// <summary>
    /// Non-null only between a successful StartAsync and the following StopAsync.
    /// </summary>
    private WebApplication? _app;
    private bool _isRunning;

    public bool IsRunning => _isRunning;
    /// <summary>
    /// Returns the configured port, not a value read back from Kestrel after binding.
    /// </summary>
    public int BoundPort => _config.Port;
    public ServerTlsIdentity TlsIdentity => _tlsIdentity;

    public ConnectServer(
        ConnectServerConfig config,
        ServerTlsIdentity tlsIdentity,
        PairingManager pairingManager,
        IDeviceCredentialsStore credentialsStore,
        IConnectSessionManager? sessionManager = null,
        IWifiImportService? importService = null,
        Func<IReadOnlyList<DeviceProfile>>? profilesProvider = null,
        Func<IReadOnlyList<Category>>? categoriesProvider = null)
    {
        _config = config;
        _tlsIdentity = tlsIdentity;
        _pairingManager = pairingManager;
        _credentialsStore = credentialsStore;
        // Keeps null when no session manager is given, which puts all session routes into 503 mode
        // rather than failing at construction.
        _sessionManager = sessionManager!;
        _importService = importService;
        _profilesProvider = profilesProvider;
        _categoriesProvider = categoriesProvider;
    }

    /// <summary>
    /// Builds the whole pipeline on each start. Middlewares run in the order they are added: the
    /// body limit first, then authentication, then endpoint routing. If Kestrel fails to start, the
    /// app is disposed and the exception is rethrown.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Makes a second call a no-op while the server is running, so a running app is never
        // replaced.
        if (_isRunning) return;

        // Called without args, so the host uses default configuration. The ports and certificate
        // come only from the Kestrel options below.
        var builder = WebApplication.CreateBuilder();
        
        // Suppress noisy ASP.NET Core logs
        builder.Logging.ClearProviders();
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

        // Kestrel setup
        builder.WebHost.ConfigureKestrel(kestrelOptions =>
        {
            // Allows one full chunk plus 64 KiB of headroom. For example, with MaxChunkBytes =
            // 8388608 the limit is 8388608 + 65536 = 8454144 bytes, and a larger request body is
            // rejected by Kestrel.
            kestrelOptions.Limits.MaxRequestBodySize = _config.MaxChunkBytes + 65536; // chunk size + 64KB overhead
            kestrelOptions.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(30);

            // Binds the same port on each configured address, and each listener uses HTTPS with
            // the same certificate.
            foreach (var address in _config.ListenAddresses)
            {
                kestrelOptions.Listen(address, _config.Port, listenOptions =>
                {
                    listenOptions.UseHttps(httpsOptions =>
                    {
                        // The certificate clients check during the TLS handshake. Pairing
                        // verification is made against this identity, so it must match what
                        // TlsIdentity exposes.
                        httpsOptions.ServerCertificate = _tlsIdentity.Certificate;
                    });
                    // HTTP/1.1 and HTTP/2 are negotiated over TLS through ALPN.
                    listenOptions.Protocols = HttpProtocols.Http1AndHttp2;
                });
            }
        });

        // These registrations let route handlers ask for ConnectServerConfig and PairingManager as
        // parameters. The /v1/info and pairing routes get them this way, while other code uses the
        // fields directly.
        builder.Services.AddSingleton(_config);
        builder.Services.AddSingleton(_pairingManager);
        builder.Services.AddSingleton(_credentialsStore);
        // Not registered when null, because a singleton registration needs a real instance.
        if (_sessionManager != null)
        {
            builder.Services.AddSingleton(_sessionManager);
        }

        // After Build the service collection is fixed, so every registration above must come
        // before this line.
        _app = builder.Build();

        // Request body size limit
        _app.Use(async (context, next) =>
        {
            // Control request size limit manually via request features
            var maxRequestSizeFeature = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            // The feature turns read-only once the body has started to be read. This middleware
            // runs first so that, in normal cases, the per-request limit can still be set.
            if (maxRequestSizeFeature != null && !maxRequestSizeFeature.IsReadOnly)
            {
                maxRequestSizeFeature.MaxRequestBodySize = _config.MaxChunkBytes + 65536;
            }
            // Runs the rest of the pipeline, authentication included, after the limit is applied.
            await next();
        });

        // Security Middleware (Authentication)
        _app.Use(async (context, next) =>
        {
            // An empty path is not exempt, so it falls through to the token check.
            var path = context.Request.Path.Value ?? "";

            // Routes that do not require authentication
            if (string.Equals(path, "/v1/info", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, "/v1/pair/start", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, "/v1/pair/complete", StringComparison.OrdinalIgnoreCase))
            {
                // Only these three exact paths, compared case-insensitively, skip authentication.
                // A variant such as "/v1/info/" with a trailing slash still needs a token.
                await next();
                return;
            }

            // Check Bearer token
            var authHeader = context.Request.Headers["Authorization"].FirstOrDefault();
            // Also rejects a header that has only the word "Bearer" with no trailing space. The
            // scheme name is matched without regard to case.
            if (string.IsNullOrWhiteSpace(authHeader) || !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 401;
                context.Response.ContentType = "application/problem+json";
                await context.Response.WriteAsJsonAsync(new
                {
                    type = "https://videoimport.local/errors/unauthorized",
                    title = "Unauthorized",
                    status = 401,
                    detail = "Cabeçalho Authorization: Bearer <token> é obrigatório.",
                    code = "unauthorized"
                });
                return;
            }

            // Trim removes extra spaces around the token, so "Bearer   abc " looks up "abc".
            var token = authHeader.Substring("Bearer ".Length).Trim();
            // A token that maps to no device and an empty token both give null here and end in
            // 401.
            var device = _credentialsStore.FindByToken(token);

            // An unknown token returns 401, while a known but revoked device returns 403 below.
            // This lets the client tell re-pairing apart from a revocation.
            if (device == null)
            {
                context.Response.StatusCode = 401;
                context.Response.ContentType = "application/problem+json";
                await context.Response.WriteAsJsonAsync(new
                {
                    type = "https://videoimport.local/errors/unauthorized",
                    title = "Unauthorized",
                    status = 401,
                    detail = "Token de autenticação inválido ou desconhecido.",
                    code = "unauthorized"
                });
                return;
            }

            // Checked after the lookup, so a revoked device still finds its record but is stopped
            // before UpdateLastSeen runs.
            if (device.IsRevoked)
            {
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/problem+json";
                await context.Response.WriteAsJsonAsync(new
                {
                    type = "https://videoimport.local/errors/device-revoked",
                    title = "Device Revoked",
                    status = 403,
                    detail = "Este dispositivo teve seu acesso revogado no desktop.",
                    code = "device_revoked"
                });
                return;
            }

            // Update last seen timestamp
            _credentialsStore.UpdateLastSeen(device.DeviceId);

            // Store device info in request context for routes to use
            context.Items["Device"] = device;

            // Each route past this point can rely on Items["Device"] being set, since every
            // non-exempt path passes the checks above before reaching it.
            await next();
        });

        // Endpoints
        // 1. GET /v1/info
        _app.MapGet("/v1/info", (ConnectServerConfig cfg) =>
        {
            // Needs no authentication, so clients can read the chunk and manifest limits before
            // pairing. serverTime is taken fresh on each request.
            return Results.Ok(new
            {
                protocolVersion = "1.0",
                minProtocolVersion = "1.0",
                desktopName = cfg.DesktopName,
                desktopId = cfg.DesktopId,
                maxChunkBytes = cfg.MaxChunkBytes,
                maxManifestFiles = cfg.MaxManifestFiles,
                serverTime = DateTimeOffset.UtcNow
            });
        });

        // 2. POST /v1/pair/start
        _app.MapPost("/v1/pair/start", (HttpContext ctx, PairingManager pm, PairStartDto dto) =>
        {
            // Get client IP for rate limit tracking
            var remoteIp = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";

            // The remote IP is passed so PairingManager can count failed attempts per address.
            // With no remote address, all such requests share the key "unknown".
            var (success, error, request) = pm.StartPairing(
                dto.PairingSecret,
                dto.DeviceId,
                dto.DeviceName,
                remoteIp,
                dto.ClientVerification);

            // Failures map to three replies: "rate_limited" gives 429, "invalid_verification"
            // gives 400, and any other error string falls through to the invalid-secret 400.
            if (!success)
            {
                if (error == "rate_limited")
                {
                    return Results.Json(new
                    {
                        type = "https://videoimport.local/errors/rate-limited",
                        title = "Rate Limited",
                        status = 429,
                        detail = "Muitas tentativas com falha. Aguarde alguns minutos.",
                        code = "rate_limited"
                    }, contentType: "application/problem+json", statusCode: 429);
                }
                if (error == "invalid_verification")
                {
                    return Results.Json(new
                    {
                        type = "https://videoimport.local/errors/invalid-verification",
                        title = "Invalid Verification",
                        status = 400,
                        detail = "A prova de verificação HMAC do certificado TLS é inválida ou ausente.",
                        code = "invalid_verification"
                    }, contentType: "application/problem+json", statusCode: 400);
                }
                return Results.Json(new
                {
                    type = "https://videoimport.local/errors/invalid-secret",
                    title = "Invalid Secret",
                    status = 400,
                    detail = "Segredo de pareamento inválido ou expirado.",
                    code = "invalid_secret"
                }, contentType: "application/problem+json", statusCode: 400);
            }

            // 202 Accepted, because pairing is not finished until the desktop user approves. The
            // client then polls /v1/pair/complete with the requestId, which is valid until
            // expiresAtUtc.
            return Results.Accepted(value: new
            {
                status = "AwaitingUserApproval",
                requestId = request!.RequestId,
                expiresAtUtc = request.ExpiresAt
            });
        });

        // 3. POST /v1/pair/complete
        _app.MapPost("/v1/pair/complete", (PairingManager pm, PairCompleteDto dto) =>
        {
            // token is used only in the Approved case below.
            var (status, token) = pm.CompletePairing(dto.RequestId, dto.DeviceId);

            // A client keeps polling while it gets 202 "pending_approval". Approved ends with 200
            // and the token, Rejected ends with 403, and any other status (expiry included) ends
            // with 410.
            switch (status)
            {
                case PairingApprovalStatus.Approved:
                    return Results.Ok(new
                    {
                        status = "Paired",
                        token = token,
                        desktopId = _config.DesktopId
                    });
                case PairingApprovalStatus.Pending:
                    return Results.Json(new
                    {
                        type = "https://videoimport.local/errors/pending-approval",
                        title = "Pending Approval",
                        status = 202,
                        detail = "Aguardando confirmação do usuário no desktop.",
                        code = "pending_approval"
                    }, contentType: "application/problem+json", statusCode: 202);
                case PairingApprovalStatus.Rejected:
                    return Results.Json(new
                    {
                        type = "https://videoimport.local/errors/pairing-rejected",
                        title = "Pairing Rejected",
                        status = 403,
                        detail = "O pareamento foi recusado pelo usuário no desktop.",
                        code = "pairing_rejected"
                    }, contentType: "application/problem+json", statusCode: 403);
                default:
                    return Results.Json(new
                    {
                        type = "https://videoimport.local/errors/pairing-expired",
                        title = "Pairing Expired",
                        status = 410,
                        detail = "A solicitação de pareamento expirou.",
                        code = "pairing_expired"
                    }, contentType: "application/problem+json", statusCode: 410);
            }
        });

        // 4. GET /v1/profiles
        _app.MapGet("/v1/profiles", () =>
        {
            // The provider is called on every request, so changes to the profiles show up at once.
            var profiles = _profilesProvider?.Invoke();
            // The fallback profile has the id "default", the same id that POST /v1/sessions uses
            // when the client gives none. That keeps the two routes consistent when no profiles
            // are configured.
            if (profiles == null || profiles.Count == 0)
            {
                profiles = new List<DeviceProfile>
                {
                    new DeviceProfile
                    {
                        Id = "default",
                        Name = "Padrão (Fotos e Vídeos)",
                        DestinationStructure = "{Data}/{Categoria}"
                    }
                };
            }

            // Projects to a fixed set of fields, so other DeviceProfile properties are not sent to
            // the device.
            return Results.Ok(profiles.Select(p => new
            {
                id = p.Id,
                name = p.Name,
                destinationStructure = p.DestinationStructure,
                defaultCategoryId = p.DefaultCategoryId
            }));
        });

        // 5. POST /v1/sessions
        _app.MapPost("/v1/sessions", async (HttpContext ctx, CreateSessionDto dto) =>
        {
            // The same 503 guard starts every session route, because the session manager is
            // optional.
            if (_sessionManager == null)
            {
                return Results.Json(new { title = "Service Unavailable", detail = "Gerenciador de sessões desativado.", code = "not_available" }, contentType: "application/problem+json", statusCode: 503);
            }

            // Set by the authentication middleware. This path is not exempt, so the value is
            // present here.
            var device = (PairedDevice)ctx.Items["Device"]!;
            // Passed through as-is and may be null. It lets the session manager match a retried
            // create to the same session.
            var idempotencyKey = ctx.Request.Headers["Idempotency-Key"].FirstOrDefault();
            // A missing ProfileId becomes "default", to match the fallback in /v1/profiles.
            var requestedProfileId = dto.ProfileId ?? "default";

            // Validate the requested profile against current profiles when the provider offers any (else "default" is advertised).
            var availableProfiles = _profilesProvider?.Invoke();
            // Checked only when the provider returns at least one profile. Example: profiles
            // ["a","b"] with no ProfileId means "default" is not found and the reply is 400. With
            // an empty or null list, any id is accepted.
            if (availableProfiles is { Count: > 0 } && !availableProfiles.Any(p => p.Id == requestedProfileId))
            {
                return Results.Json(new
                {
                    type = "https://videoimport.local/errors/invalid-profile",
                    title = "Bad Request",
                    status = 400,
                    detail = $"Perfil '{requestedProfileId}' não encontrado.",
                    code = "invalid_profile"
                }, contentType: "application/problem+json", statusCode: 400);
            }

            // The client's RequestAborted token is not passed here, so a dropped connection does
            // not cancel session creation.
            var session = await _sessionManager.CreateSessionAsync(device.DeviceId, requestedProfileId, idempotencyKey, default);

            // 201 Created, with a Location header pointing to GET /v1/sessions/{sid}.
            return Results.Created($"/v1/sessions/{session.SessionId}", new
            {
                sessionId = session.SessionId,
                profileId = session.ProfileId,
                state = session.State.ToString(),
                createdAtUtc = session.CreatedAtUtc
            });
        });

        // 6. PUT /v1/sessions/{sid}/manifest
        _app.MapPut("/v1/sessions/{sid}/manifest", async (HttpContext ctx, string sid, List<ManifestFileItem> items) =>
        {
            if (_sessionManager == null)
            {
                return Results.Json(new { title = "Service Unavailable", detail = "Gerenciador de sessões desativado.", code = "not_available" }, contentType: "application/problem+json", statusCode: 503);
            }

            var device = (PairedDevice)ctx.Items["Device"]!;

            try
            {
                // The session is read again after registration so the reply reports the state and
                // totals as stored, not as the client sent them.
                await _sessionManager.RegisterManifestAsync(sid, device.DeviceId, items, default);
                var session = await _sessionManager.GetSessionAsync(sid, device.DeviceId, default);

                return Results.Ok(new
                {
                    sessionId = session.SessionId,
                    state = session.State.ToString(),
                    totalFiles = session.TotalFiles,
                    totalBytes = session.TotalBytes
                });
            }
            catch (SessionCancelledException ex)
            {
                return Results.Json(new { title = "Conflict", detail = ex.Message, code = "session_cancelled" }, contentType: "application/problem+json", statusCode: 409);
            }
            catch (KeyNotFoundException ex)
            {
                return Results.Json(new { title = "Not Found", detail = ex.Message, code = "session_not_found" }, contentType: "application/problem+json", statusCode: 404);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Results.Json(new { title = "Forbidden", detail = ex.Message, code = "forbidden" }, contentType: "application/problem+json", statusCode: 403);
            }
            catch (Exception ex)
            {
                // Any failure not caught above, including validation errors from
                // RegisterManifestAsync, becomes 400 "invalid_manifest" with the exception message
                // as detail.
                return Results.Json(new { title = "Bad Request", detail = ex.Message, code = "invalid_manifest" }, contentType: "application/problem+json", statusCode: 400);
            }
        });

        // 7. GET /v1/sessions/{sid}
        _app.MapGet("/v1/sessions/{sid}", async (HttpContext ctx, string sid) =>
        {
            if (_sessionManager == null)
            {
                return Results.Json(new { title = "Service Unavailable", detail = "Gerenciador de sessões desativado.", code = "not_available" }, contentType: "application/problem+json", statusCode: 503);
            }

            var device = (PairedDevice)ctx.Items["Device"]!;

            try
            {
                // The device id is passed along so the session manager can refuse another device's
                // session with UnauthorizedAccessException, which becomes 403.
                var session = await _sessionManager.GetSessionAsync(sid, device.DeviceId, default);
                return Results.Ok(new
                {
                    sessionId = session.SessionId,
                    profileId = session.ProfileId,
                    state = session.State.ToString(),
                    totalFiles = session.TotalFiles,
                    totalBytes = session.TotalBytes,
                    createdAtUtc = session.CreatedAtUtc,
                    updatedAtUtc = session.UpdatedAtUtc
                });
            }
            catch (KeyNotFoundException)
            {
                // Not-found and forbidden replies use fixed detail text here instead of the
                // exception message.
                return Results.Json(new { title = "Not Found", detail = "Sessão não encontrada.", code = "not_found" }, contentType: "application/problem+json", statusCode: 404);
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(new { title = "Forbidden", detail = "Acesso negado à sessão.", code = "forbidden" }, contentType: "application/problem+json", statusCode: 403);
            }
        });

        // 8. GET /v1/sessions/{sid}/files/{fid}
        _app.MapGet("/v1/sessions/{sid}/files/{fid}", async (HttpContext ctx, string sid, string fid) =>
        {
            if (_sessionManager == null)
            {
                return Results.Json(new { title = "Service Unavailable", detail = "Gerenciador de sessões desativado.", code = "not_available" }, contentType: "application/problem+json", statusCode: 503);
            }

            var device = (PairedDevice)ctx.Items["Device"]!;

            try
            {
                // Returns the stored transfer progress. A client resuming an upload can read
                // confirmedOffset to know where to send the next chunk.
                var file = await _sessionManager.GetFileAsync(sid, device.DeviceId, fid, default);
                return Results.Ok(new
                {
                    sessionId = file.SessionId,
                    fileId = file.FileId,
                    name = file.Name,
                    sizeBytes = file.SizeBytes,
                    confirmedOffset = file.ConfirmedOffset,
                    transferState = file.TransferState.ToString(),
                    expectedSha256 = file.ExpectedSha256,
                    verifiedSha256 = file.VerifiedSha256
                });
            }
            catch (KeyNotFoundException)
            {
                return Results.Json(new { title = "Not Found", detail = "Arquivo não encontrado.", code = "not_found" }, contentType: "application/problem+json", statusCode: 404);
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(new { title = "Forbidden", detail = "Acesso negado ao arquivo.", code = "forbidden" }, contentType: "application/problem+json", statusCode: 403);
            }
        });

        // 9. PUT /v1/sessions/{sid}/files/{fid}/chunks
        _app.MapPut("/v1/sessions/{sid}/files/{fid}/chunks", async (HttpContext ctx, string sid, string fid) =>
        {
            if (_sessionManager == null)
            {
                return Results.Json(new { title = "Service Unavailable", detail = "Gerenciador de sessões desativado.", code = "not_available" }, contentType: "application/problem+json", statusCode: 503);
            }

            var device = (PairedDevice)ctx.Items["Device"]!;

            // Validate header Offset
            if (!long.TryParse(ctx.Request.Headers["X-Offset"].FirstOrDefault(), out var offset) || offset < 0)
            {
                // A missing, non-numeric or negative X-Offset is rejected before any body is read.
                // Zero is allowed for the first chunk.
                return Results.Json(new { title = "Bad Request", detail = "Cabeçalho X-Offset obrigatório, numérico e não negativo.", code = "invalid_offset" }, contentType: "application/problem+json", statusCode: 400);
            }

            // Validate header Content-Length
            if (!long.TryParse(ctx.Request.Headers["Content-Length"].FirstOrDefault(), out var contentLength) || contentLength <= 0)
            {
                // The length comes from the header, so a request without Content-Length (for
                // example a chunked one) or with an empty body gets 400.
                return Results.Json(new { title = "Bad Request", detail = "Cabeçalho Content-Length obrigatório e positivo.", code = "invalid_content_length" }, contentType: "application/problem+json", statusCode: 400);
            }

            // Optional, and may be null. The session manager decides whether to check it.
            var chunkHash = ctx.Request.Headers["X-Chunk-Sha256"].FirstOrDefault();

            try
            {
                // The raw request body stream goes straight to the session manager together with
                // the declared length. RequestAborted lets a dropped connection stop the write.
                // The returned value is the offset the server now confirms, which the client uses
                // for the next chunk.
                var confirmedOffset = await _sessionManager.ProcessChunkAsync(
                    sid,
                    device.DeviceId,
                    fid,
                    offset,
                    ctx.Request.Body,
                    contentLength,
                    chunkHash,
                    ctx.RequestAborted);

                // Example: a chunk of 1048576 bytes at offset 0 that the session manager accepts
                // in full would be confirmed as 1048576.
                return Results.Ok(new
                {
                    fileId = fid,
                    confirmedOffset = confirmedOffset
                });
            }
            catch (SessionCancelledException ex)
            {
                return Results.Json(new { title = "Conflict", detail = ex.Message, code = "session_cancelled" }, contentType: "application/problem+json", statusCode: 409);
            }
            catch (FileCancelledException ex)
            {
                return Results.Json(new { title = "Conflict", detail = ex.Message, code = "file_cancelled" }, contentType: "application/problem+json", statusCode: 409);
            }
            catch (OffsetMismatchException ex)
            {
                // Carries expectedOffset so the client can resume from the server's position
                // without making a separate GET request for the file.
                return Results.Json(new
                {
                    type = "https://videoimport.local/errors/offset-mismatch",
                    title = "Offset Mismatch",
                    status = 409,
                    detail = ex.Message,
                    code = "offset_mismatch",
                    expectedOffset = ex.ExpectedOffset
                }, contentType: "application/problem+json", statusCode: 409);
            }
            catch (InvalidDataException ex)
            {
                // Chunk hashing mismatch or conflict
                return Results.Json(new { title = "Conflict", detail = ex.Message, code = "chunk_conflict" }, contentType: "application/problem+json", statusCode: 409);
            }
            catch (KeyNotFoundException ex)
            {
                return Results.Json(new { title = "Not Found", detail = ex.Message, code = "not_found" }, contentType: "application/problem+json", statusCode: 404);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Results.Json(new { title = "Forbidden", detail = ex.Message, code = "forbidden" }, contentType: "application/problem+json", statusCode: 403);
            }
            catch (Exception ex)
            {
                // Exceptions not matched above become 400 "chunk_error". The catch clauses are
                // tested in order, so the specific types must stay before Exception.
                return Results.Json(new { title = "Bad Request", detail = ex.Message, code = "chunk_error" }, contentType: "application/problem+json", statusCode: 400);
            }
        });

        // 10. POST /v1/sessions/{sid}/files/{fid}/complete
        _app.MapPost("/v1/sessions/{sid}/files/{fid}/complete", async (HttpContext ctx, string sid, string fid, CompleteFileDto dto) =>
        {
            if (_sessionManager == null)
            {
                return Results.Json(new { title = "Service Unavailable", detail = "Gerenciador de sessões desativado.", code = "not_available" }, contentType: "application/problem+json", statusCode: 503);
            }

            var device = (PairedDevice)ctx.Items["Device"]!;

            try
            {
                // Verifies the declared SHA-256 and size against the received data. Only when it
                // returns without an exception is the file queued for import.
                var file = await _sessionManager.CompleteFileAsync(sid, device.DeviceId, fid, dto.Sha256, dto.SizeBytes, ctx.RequestAborted);

                // Queue the verified file for import
                _importService?.EnqueueFileImport(
                    sid,
                    device.DeviceId,
                    fid,
                    _profilesProvider ?? (() => Array.Empty<DeviceProfile>()),
                    _categoriesProvider ?? (() => Array.Empty<Category>()));

                // The fields come from the object returned by CompleteFileAsync.
                return Results.Ok(new
                {
                    fileId = file.FileId,
                    transferState = file.TransferState.ToString(),
                    importState = file.ImportState,
                    verifiedSha256 = file.VerifiedSha256,
                    destinationRef = file.DestinationRef,
                    deletionEligible = file.DeletionEligible
                });
            }
            catch (SessionCancelledException ex)
            {
                return Results.Json(new { title = "Conflict", detail = ex.Message, code = "session_cancelled" }, contentType: "application/problem+json", statusCode: 409);
            }
            catch (FileCancelledException ex)
            {
                return Results.Json(new { title = "Conflict", detail = ex.Message, code = "file_cancelled" }, contentType: "application/problem+json", statusCode: 409);
            }
            catch (InvalidDataException ex)
            {
                // On this route InvalidDataException means a hash mismatch and gives 400, while on
                // the chunk route it gives 409 "chunk_conflict".
                return Results.Json(new { title = "Bad Request", detail = ex.Message, code = "hash_mismatch" }, contentType: "application/problem+json", statusCode: 400);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { title = "Bad Request", detail = ex.Message, code = "incomplete_file" }, contentType: "application/problem+json", statusCode: 400);
            }
            catch (KeyNotFoundException ex)
            {
                return Results.Json(new { title = "Not Found", detail = ex.Message, code = "not_found" }, contentType: "application/problem+json", statusCode: 404);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Results.Json(new { title = "Forbidden", detail = ex.Message, code = "forbidden" }, contentType: "application/problem+json", statusCode: 403);
            }
            catch (Exception ex)
            {
                return Results.Json(new { title = "Bad Request", detail = ex.Message, code = "error" }, contentType: "application/problem+json", statusCode: 400);
            }
        });

        // 11. GET /v1/sessions/{sid}/results
        _app.MapGet("/v1/sessions/{sid}/results", async (HttpContext ctx, string sid) =>
        {
            if (_sessionManager == null)
            {
                return Results.Json(new { title = "Service Unavailable", detail = "Gerenciador de sessões desativado.", code = "not_available" }, contentType: "application/problem+json", statusCode: 503);
            }

            var device = (PairedDevice)ctx.Items["Device"]!;

            try
            {
                // Returns every file in the session with its transfer and import state, so the
                // client can see which files it may delete.
                var results = await _sessionManager.GetSessionResultsAsync(sid, device.DeviceId, ctx.RequestAborted);
                return Results.Ok(results.Select(f => new
                {
                    sessionId = f.SessionId,
                    fileId = f.FileId,
                    name = f.Name,
                    sizeBytes = f.SizeBytes,
                    expectedSha256 = f.ExpectedSha256,
                    verifiedSha256 = f.VerifiedSha256,
                    transferState = f.TransferState.ToString(),
                    importState = f.ImportState,
                    failureReason = f.FailureReason,
                    destinationRef = f.DestinationRef,
                    deletionEligible = f.DeletionEligible,
                    updatedAtUtc = f.UpdatedAtUtc
                }));
            }
            catch (KeyNotFoundException)
            {
                return Results.Json(new { title = "Not Found", detail = "Sessão não encontrada.", code = "not_found" }, contentType: "application/problem+json", statusCode: 404);
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(new { title = "Forbidden", detail = "Acesso negado à sessão.", code = "forbidden" }, contentType: "application/problem+json", statusCode: 403);
            }
        });

        // 12. POST /v1/sessions/{sid}/cancel
        _app.MapPost("/v1/sessions/{sid}/cancel", async (HttpContext ctx, string sid) =>
        {
            if (_sessionManager == null)
            {
                return Results.Json(new { title = "Service Unavailable", detail = "Gerenciador de sessões desativado.", code = "not_available" }, contentType: "application/problem+json", statusCode: 503);
            }

            var device = (PairedDevice)ctx.Items["Device"]!;

            try
            {
                // Replies with a fixed "Cancelled" state and does not read the session back.
                await _sessionManager.CancelSessionAsync(sid, device.DeviceId, ctx.RequestAborted);
                return Results.Ok(new { state = "Cancelled" });
            }
            catch (KeyNotFoundException)
            {
                return Results.Json(new { title = "Not Found", detail = "Sessão não encontrada.", code = "not_found" }, contentType: "application/problem+json", statusCode: 404);
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(new { title = "Forbidden", detail = "Acesso negado à sessão.", code = "forbidden" }, contentType: "application/problem+json", statusCode: 403);
            }
        });

        // The app is marked running only after Kestrel has started and bound its listeners.
        try
        {
            await _app.StartAsync(cancellationToken);
        }
        catch
        {
            // Disposing the failed app and clearing the field leaves _isRunning false, so a later
            // StartAsync builds a fresh app.
            await _app.DisposeAsync();
            _app = null;
            throw;
        }
        _isRunning = true;
    }

    /// <summary>
    /// Does nothing if the server never started or is already stopped, so it is safe to call more
    /// than once, for example from DisposeAsync.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!_isRunning || _app == null) return;

        try
        {
            // The cancellation token limits how long a graceful shutdown of open requests may
            // take.
            await _app.StopAsync(cancellationToken);
        }
        finally
        {
            // Runs even when StopAsync throws or is cancelled, so the app is always released and
            // the instance can be started again.
            await _app.DisposeAsync();
            _app = null;
            _isRunning = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // No cancellation token is given, so disposal waits for the host's normal shutdown.
        await StopAsync();
    }
}

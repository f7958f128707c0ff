/*
 * Issues one-time pairing credentials (a 32-byte hex secret for QR pairing or a six-digit code for
 * manual pairing), checks a client's submission against them in StartPairing, and turns a match
 * into a pending request that waits for approval. ApprovePairing then mints a bearer token, stores
 * its hash through the credentials store and keeps the plain token on the request until
 * CompletePairing hands it to the same device once. The current secret, code and fingerprint are
 * shared state guarded by _lock. Pending requests and per-IP failure counts live in concurrent
 * dictionaries. Failures are counted both per client IP and against the current short code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace VideoImport.Services.Connect.Pairing;

public class PairingManager
{
    private readonly ConcurrentDictionary<string, PendingPairingRequest> _pendingRequests = new();
    /// <summary>
    /// Per-IP failure count and the time until which that IP is blocked; DateTimeOffset.MinValue
    /// means not blocked.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int FailedAttempts, DateTimeOffset WindowStart)> _rateLimits = new();
    private readonly IDeviceCredentialsStore _credentialsStore;
    
    /// <summary>
    /// Lowercase hex of the current QR secret, or null once used or never generated; accepted only
    /// until _currentPairingSecretExpiresAt.
    /// </summary>
    private string _currentPairingSecret;
    private DateTimeOffset _currentPairingSecretExpiresAt = DateTimeOffset.MinValue;
    /// <summary>
    /// One lifetime shared by the QR secret and the short code.
    /// </summary>
    private readonly TimeSpan _secretTtl = TimeSpan.FromMinutes(5);
    private readonly object _lock = new();
    
    private string _currentShortCode;
    private DateTimeOffset _currentShortCodeExpiresAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Raw bytes decoded from the SPKI SHA-256 hex, used as the HMAC message when checking a
    /// short-code submission.
    /// </summary>
    private byte[] _currentSpkiSha256Bytes;
    /// <summary>
    /// Wrong guesses against the current short code; reset to zero when a new code is generated or
    /// one is accepted.
    /// </summary>
    private int _shortCodeFailedAttempts;

    public event Action<PendingPairingRequest> OnPairingRequested;

    public PairingManager(IDeviceCredentialsStore credentialsStore)
    {
        _credentialsStore = credentialsStore;
    }

    /// <summary>
    /// Replaces any earlier QR secret, so only the latest QR payload can pair: 32 random bytes
    /// become a 64-character lowercase hex string valid for five minutes.
    /// </summary>
    public QrPairingPayload GenerateQrPairing(string desktopId, string desktopName, IReadOnlyList<string> endpoints, string spkiSha256Base64)
    {
        lock (_lock)
        {
            byte[] secretBytes = RandomNumberGenerator.GetBytes(32);
            _currentPairingSecret = Convert.ToHexString(secretBytes).ToLowerInvariant();
            _currentPairingSecretExpiresAt = DateTimeOffset.UtcNow.Add(_secretTtl);
            
            return new QrPairingPayload(desktopId, desktopName, endpoints, spkiSha256Base64, _currentPairingSecret, _currentPairingSecretExpiresAt);
        }
    }

    public ManualPairingPayload GenerateManualPairing(string desktopId, string desktopName, IReadOnlyList<string> endpoints, string spkiSha256Hex, string readableFingerprint)
    {
        lock (_lock)
        {
            // The upper bound is exclusive, so the code is always six digits, 100000 to 999999,
            // with no leading zeros.
            int code = RandomNumberGenerator.GetInt32(100000, 1000000);
            _currentShortCode = code.ToString();
            _currentShortCodeExpiresAt = DateTimeOffset.UtcNow.Add(_secretTtl);
            // Convert.FromHexString throws a FormatException on non-hex or odd-length input.
            _currentSpkiSha256Bytes = Convert.FromHexString(spkiSha256Hex);
            _shortCodeFailedAttempts = 0;

            return new ManualPairingPayload(desktopId, desktopName, endpoints, spkiSha256Hex, readableFingerprint, _currentShortCode, _currentShortCodeExpiresAt);
        }
    }

    public (bool Success, string Error, PendingPairingRequest Request) StartPairing(string secretOrCode, string deviceId, string deviceName, string clientIp, string clientVerification = null)
    {
        // Expired pending requests are purged on each attempt before anything else.
        CleanupExpiredRequests();
        
        // Checked outside _lock; only an IP inside an active penalty block is turned away, before
        // any secret is compared.
        if (IsRateLimited(clientIp))
        {
            return (false, "rate_limited", null);
        }
        
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow;
            bool isValid = false;
            
            // Check QR secret
            if (_currentPairingSecret != null && now <= _currentPairingSecretExpiresAt)
            {
                byte[] expectedBytes = Encoding.UTF8.GetBytes(_currentPairingSecret);
                byte[] actualBytes = Encoding.UTF8.GetBytes(secretOrCode);
                
                // FixedTimeEquals compares in constant time so timing does not reveal how much of
                // the guess was right; the length check comes first.
                if (expectedBytes.Length == actualBytes.Length && CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes))
                {
                    isValid = true;
                    _currentPairingSecret = null; // one-time use
                    // A successful pairing clears this IP's whole failure history.
                    _rateLimits.TryRemove(clientIp, out _);
                }
            }
            
            // Check short code
            if (!isValid && _currentShortCode != null && now <= _currentShortCodeExpiresAt)
            {
                // Reached only if the QR secret did not match; a correct code alone is not enough,
                // the client must also send an HMAC over the same fingerprint.
                byte[] expectedCodeBytes = Encoding.UTF8.GetBytes(_currentShortCode);
                byte[] actualCodeBytes = Encoding.UTF8.GetBytes(secretOrCode);
                
                if (expectedCodeBytes.Length == actualCodeBytes.Length && CryptographicOperations.FixedTimeEquals(expectedCodeBytes, actualCodeBytes))
                {
                    // A correct code with no verification, or after the fingerprint was cleared,
                    // counts as a failure against both the code and the IP.
                    if (string.IsNullOrWhiteSpace(clientVerification) || _currentSpkiSha256Bytes == null)
                    {
                        RecordFailedShortCodeAttempt();
                        RecordFailedAttempt(clientIp);
                        return (false, "invalid_verification", null);
                    }
                    
                    // Verify HMAC-SHA256
                    using var hmac = new HMACSHA256(expectedCodeBytes);
                    // The HMAC key is the UTF-8 bytes of the six-digit code and the message is the
                    // fingerprint bytes, giving 64 lowercase hex characters.
                    string expectedMacHex = Convert.ToHexString(hmac.ComputeHash(_currentSpkiSha256Bytes)).ToLowerInvariant();
                    
                    byte[] expectedMacBytes = Encoding.UTF8.GetBytes(expectedMacHex);
                    // The client value is trimmed and lowercased, so uppercase hex or surrounding
                    // whitespace still matches.
                    byte[] actualMacBytes = Encoding.UTF8.GetBytes(clientVerification.Trim().ToLowerInvariant());
                    
                    if (expectedMacBytes.Length == actualMacBytes.Length && CryptographicOperations.FixedTimeEquals(expectedMacBytes, actualMacBytes))
                    {
                        isValid = true;
                        _currentShortCode = null; // one-time use
                        _currentSpkiSha256Bytes = null;
                        _shortCodeFailedAttempts = 0;
                        _rateLimits.TryRemove(clientIp, out _);
                    }
                    else
                    {
                        RecordFailedShortCodeAttempt();
                        RecordFailedAttempt(clientIp);
                        return (false, "invalid_verification", null);
                    }
                }
                else if (secretOrCode.Length == 6 && int.TryParse(secretOrCode, out _))
                {
                    // A wrong six-digit numeric guess counts against the code; other wrong input,
                    // such as a bad QR secret, counts only against the IP below.
                    RecordFailedShortCodeAttempt();
                }
            }
            
            if (!isValid)
            {
                // Every path that falls through here records one IP failure; for example, a fifth
                // consecutive failure from one IP blocks it for two minutes.
                RecordFailedAttempt(clientIp);
                return (false, "invalid_secret", null);
            }
            
            // The request gets its own five-minute expiry, independent of the secret's, and is
            // stored under its RequestId.
            var req = new PendingPairingRequest
            {
                DeviceId = deviceId,
                DeviceName = deviceName,
                ClientIp = clientIp,
                ExpiresAt = now.AddMinutes(5),
                Status = PairingApprovalStatus.Pending
            };
            
            _pendingRequests[req.RequestId] = req;
            
            // Raised on the thread pool so handlers run on another thread and do not hold up
            // StartPairing's locked section.
            Task.Run(() => OnPairingRequested?.Invoke(req));
            
            return (true, null, req);
        }
    }
    
    /// <summary>
    /// Called under _lock. After five wrong attempts the code and fingerprint are cleared, so
    /// manual pairing fails until GenerateManualPairing issues a new code.
    /// </summary>
    private void RecordFailedShortCodeAttempt()
    {
        _shortCodeFailedAttempts++;
        if (_shortCodeFailedAttempts >= 5)
        {
            _currentShortCode = null;
            _currentSpkiSha256Bytes = null;
        }
    }

    /// <summary>
    /// Enumerating a ConcurrentDictionary while removing from it is allowed; expired requests are
    /// dropped whatever their status.
    /// </summary>
    public void CleanupExpiredRequests()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var kvp in _pendingRequests)
        {
            if (kvp.Value.ExpiresAt < now)
            {
                _pendingRequests.TryRemove(kvp.Key, out _);
            }
        }
    }

    /// <summary>
    /// Only requests still in the map and not expired can be approved; an expired one is marked
    /// Expired but left for CompletePairing or cleanup to remove.
    /// </summary>
    public bool ApprovePairing(string requestId)
    {
        if (!_pendingRequests.TryGetValue(requestId, out var req))
        {
            return false;
        }
        
        if (req.ExpiresAt < DateTimeOffset.UtcNow)
        {
            req.Status = PairingApprovalStatus.Expired;
            return false;
        }

        // Generate bearer token
        byte[] tokenBytes = RandomNumberGenerator.GetBytes(32);
        // The token is the prefix plus 64 lowercase hex characters; only its hash is persisted,
        // while the plain value waits on the request until collected.
        string token = "sec_tok_" + Convert.ToHexString(tokenBytes).ToLowerInvariant();
        string hashHex = DeviceCredentialsStore.HashToken(token);
        
        _credentialsStore.SaveDevice(new PairedDevice
        {
            DeviceId = req.DeviceId,
            DeviceName = req.DeviceName,
            TokenHashHex = hashHex,
            CreatedAt = DateTimeOffset.UtcNow,
            LastSeenAt = DateTimeOffset.UtcNow,
            IsRevoked = false
        });
        
        req.IssuedBearerToken = token;
        req.Status = PairingApprovalStatus.Approved;
        return true;
    }

    /// <summary>
    /// Marks the request Rejected without removing it, so the device sees the outcome on its next
    /// CompletePairing call; expiry is not checked here.
    /// </summary>
    public bool RejectPairing(string requestId)
    {
        if (!_pendingRequests.TryGetValue(requestId, out var req))
        {
            return false;
        }
        
        req.Status = PairingApprovalStatus.Rejected;
        return true;
    }

    /// <summary>
    /// Polled by the device: an unknown id reports Expired, and a device id mismatch reports
    /// Rejected while leaving the request in place. An approved request yields its token once and
    /// is removed, so a second call reports Expired.
    /// </summary>
    public (PairingApprovalStatus Status, string BearerToken) CompletePairing(string requestId, string deviceId)
    {
        if (!_pendingRequests.TryGetValue(requestId, out var req))
        {
            return (PairingApprovalStatus.Expired, null);
        }
        
        if (req.DeviceId != deviceId)
        {
            return (PairingApprovalStatus.Rejected, null);
        }

        if (req.ExpiresAt < DateTimeOffset.UtcNow)
        {
            _pendingRequests.TryRemove(requestId, out _); // final cleanup
            return (PairingApprovalStatus.Expired, null);
        }
        
        if (req.Status == PairingApprovalStatus.Approved)
        {
            string token = req.IssuedBearerToken;
            _pendingRequests.TryRemove(requestId, out _); // one-time use
            return (PairingApprovalStatus.Approved, token);
        }
        
        // Pending, Rejected or Expired, with no token; such requests stay until they expire and
        // are purged.
        return (req.Status, null);
    }
    
    public PendingPairingRequest GetRequest(string requestId)
    {
        if (_pendingRequests.TryGetValue(requestId, out var req))
            return req;
        return null;
    }

    private bool IsRateLimited(string clientIp)
    {
        if (_rateLimits.TryGetValue(clientIp, out var state))
        {
            // WindowStart holds the end of a penalty block; MinValue entries never block.
            if (state.WindowStart > DateTimeOffset.UtcNow)
            {
                // In a penalty block, still report as limited
                return true;
            }
        }
        return false;
    }
    
    private void RecordFailedAttempt(string clientIp)
    {
        _rateLimits.AddOrUpdate(clientIp,
            _ => (1, DateTimeOffset.MinValue),
            (_, state) =>
            {
                int attempts = state.FailedAttempts + 1;
                // The first failure stores (1, MinValue), and each later one increments the count.
                // From the fifth on, every failure sets the block to two minutes from now. Counts
                // reset only on a successful pairing, so after a block ends, the next failure
                // blocks again.
                var windowStart = attempts >= 5 ? DateTimeOffset.UtcNow.AddMinutes(2) : DateTimeOffset.MinValue;
                return (attempts, windowStart);
            });
    }
}

namespace VideoImport.Services.Connect.Pairing;

/// <summary>
/// QR 码配对载荷。包含 SPKI SHA-256 指纹，iPhone 扫码后用于 TLS 证书 pinning。
/// </summary>
public record QrPairingPayload(
    string DesktopId,
    string DesktopName,
    IReadOnlyList<string> Endpoints,
    /// <summary>桌面 TLS 证书 SPKI 的 SHA-256 指纹（Base64）。</summary>
    string SpkiSha256Base64,
    /// <summary>配对密钥，用于二次验证防中间人。</summary>
    string PairingSecret,
    DateTimeOffset ExpiresAt)
{
    public string ToUri()
    {
        // Endpoints are joined with commas and escaped as one value, so the commas go out as %2C.
        // An endpoint containing a comma cannot be told apart after splitting.
        var endpointsStr = string.Join(",", Endpoints);
        // exp is whole Unix seconds, so any fraction of a second in ExpiresAt is dropped.
        return $"videoimport-connect://v1?id={Uri.EscapeDataString(DesktopId)}&name={Uri.EscapeDataString(DesktopName)}&endpoints={Uri.EscapeDataString(endpointsStr)}&pin={Uri.EscapeDataString(SpkiSha256Base64)}&secret={Uri.EscapeDataString(PairingSecret)}&exp={ExpiresAt.ToUnixTimeSeconds()}";
    }
}

/// <summary>
/// 手动配对载荷。展示短码 + URL，用户在 iPhone 上手动输入。
/// </summary>
public record ManualPairingPayload(
    string DesktopId,
    string DesktopName,
    IReadOnlyList<string> Endpoints,
    /// <summary>证书 SPKI SHA-256（Hex）。</summary>
    string SpkiSha256Hex,
    /// <summary>可读指纹格式 "AA:BB:CC:..."。</summary>
    string ReadableFingerprint,
    string ShortCode,
    DateTimeOffset ExpiresAt);

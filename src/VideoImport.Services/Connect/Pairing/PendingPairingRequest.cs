namespace VideoImport.Services.Connect.Pairing;

/// <summary>
/// 配对审批状态。
/// </summary>
public enum PairingApprovalStatus
{
    /// <summary>
    /// A new request starts as Pending. Its ExpiresAt defaults to five minutes after the object is
    /// created.
    /// </summary>
    Pending,
    Approved,
    Rejected,
    Expired
}

/// <summary>
/// 待审批的配对请求。
/// </summary>
public class PendingPairingRequest
{
    /// <summary>唯一请求 ID，iPhone 用此 ID 轮询状态。</summary>
    public string RequestId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>iOS 设备标识。</summary>
    public string DeviceId { get; init; } = "";

    /// <summary>iOS 设备名称（用于 UI 展示）。</summary>
    public string DeviceName { get; init; } = "";

    /// <summary>客户端 IP（用于 UI 展示）。</summary>
    public string ClientIp { get; init; } = "";

    /// <summary>创建时间。</summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>过期时间。</summary>
    public DateTimeOffset ExpiresAt { get; init; } = DateTimeOffset.UtcNow.AddMinutes(5);

    /// <summary>当前审批状态。</summary>
    public PairingApprovalStatus Status { get; set; } = PairingApprovalStatus.Pending;

    /// <summary>审批后生成的 bearer token（仅 Approved 时有效）。</summary>
    public string? IssuedBearerToken { get; set; }
}

namespace VideoImport.Services.Connect.Server;

/// <summary>Corpo de POST /v1/pair/start (JSON camelCase).</summary>
public sealed record PairStartDto(string PairingSecret, string DeviceId, string DeviceName, string? ClientVerification);

/// <summary>Corpo de POST /v1/pair/complete.</summary>
public sealed record PairCompleteDto(string RequestId, string DeviceId);

/// <summary>Corpo de POST /v1/sessions.</summary>
public sealed record CreateSessionDto(string? ProfileId);

/// <summary>Corpo de POST /v1/sessions/{sid}/files/{fid}/complete.</summary>
public sealed record CompleteFileDto(string Sha256, long SizeBytes);

/*
 * Holds an immutable snapshot of one connect session's device, profile, state, timestamps and
 * total file and byte counts.
 */
using System;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;

namespace VideoImport.Services.Connect.Models
{
    public sealed record ConnectSessionRecord(
        string SessionId,
        string DeviceId,
        string ProfileId,
        ConnectSessionState State,
        DateTime CreatedAtUtc,
        DateTime UpdatedAtUtc,
        int TotalFiles,
        long TotalBytes);
}

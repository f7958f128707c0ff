/*
 * A timestamped log message; Display prefixes it with the local time as [HH:mm:ss].
 */
using System;

namespace VideoImport.Models;

public class LogEntry
{
    public DateTime Timestamp { get; init; } = DateTime.Now;

    public required string Message { get; init; }

    public string Display => $"[{Timestamp:HH:mm:ss}] {Message}";
}

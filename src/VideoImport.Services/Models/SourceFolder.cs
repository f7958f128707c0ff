/*
 * A source folder path with an enabled flag and a random id; Clone copies all three, so the copy
 * keeps the same Id.
 */
using System;

namespace VideoImport.Models;

public class SourceFolder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public bool Enabled { get; set; } = true;

    public string Path { get; set; } = "";

    public SourceFolder Clone() => new()
    {
        Id = Id,
        Enabled = Enabled,
        Path = Path
    };
}

/*
 * A named category mapped to a subfolder, with a random 32-hex-digit id.
 */
using System;

namespace VideoImport.Models;

public class Category
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    public string Subfolder { get; set; } = "";
}

/*
 * Settings object that SettingsManager reads from and writes to JSON. It holds the transparency
 * options, the per-process block list and a language name.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class AppSettings
{
    public bool ForegroundOnly { get; set; }

    /// <summary>
    /// Alpha value passed to SetLayeredWindowAttributes, where 255 is fully opaque.
    /// </summary>
    public byte Opacity { get; set; } = 192;

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// When this is null, Rules falls back to its built-in default list.
    /// </summary>
    public List<BlockedProcessItem>? BlockedProcesses { get; set; }

    public string? Language { get; set; }
}

internal sealed class BlockedProcessItem
{
    public string Name { get; set; } = string.Empty;
    public bool IsBlocked { get; set; } = true;
}

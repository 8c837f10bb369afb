/*
 * Describes a listed server as an immutable record, with validity checks on its join code and
 * population and code normalization for user input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
namespace TeldeTec.Interaction;

public sealed record FusionServerEntry(
    string Code,
    string Name,
    string Host,
    string Level,
    int Players,
    int MaximumPlayers,
    bool Full,
    bool HasLevel,
    long LevelModId = -1,
    string LevelBarcode = "",
    string Gamemode = "Sandbox",
    string Version = "",
    string Description = "",
    IReadOnlyList<string>? MemberNames = null,
    IReadOnlyList<FusionServerPlayer>? PlayerDetails = null,
    ulong LobbyId = 0UL)
{
    /// <summary>
    /// Requires a valid code, a non-blank name and 0 &lt;= Players &lt;= MaximumPlayers with a
    /// positive maximum, so 5 players of 4 fails.
    /// </summary>
    public bool IsValid => IsValidCode(Code) && !string.IsNullOrWhiteSpace(Name) && Players >= 0 && MaximumPlayers > 0 && Players <= MaximumPlayers;
    public string PopulationLabel => $"{Players} / {MaximumPlayers}";
    public IReadOnlyList<string> Members => MemberNames ?? Array.Empty<string>();
    public IReadOnlyList<FusionServerPlayer> DetailedPlayers => PlayerDetails ?? Array.Empty<FusionServerPlayer>();
    /// <summary>
    /// Allows at most 16 letters, digits, hyphens or underscores; blank input fails.
    /// </summary>
    public static bool IsValidCode(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 16 && value.All(character => char.IsLetterOrDigit(character) || character == '-' || character == '_');
    public static bool TryNormalizeCode(string value, out string normalized)
    {
        // Null becomes empty before trimming and upper-casing, so " ab-1 " yields "AB-1"; on
        // failure the out value is reset to empty.
        normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (IsValidCode(normalized)) return true;
        normalized = string.Empty;
        return false;
    }
}

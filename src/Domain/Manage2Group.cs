using System.Linq;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;

public sealed record Manage2Group(string Id, string Name);

/// <summary>
/// Checks a group id: one to <see cref="MaxLength"/> ASCII letters or digits.
/// </summary>
public static class Manage2GroupIds
{
    public const int MaxLength = 32;

    /// <summary>
    /// IsAsciiLetterOrDigit rejects non-ASCII digits and letters, so "abc-1" and any 33-character
    /// id are invalid.
    /// </summary>
    public static bool IsValid(string? text) =>
        !string.IsNullOrEmpty(text) && text.Length <= MaxLength && text.All(char.IsAsciiLetterOrDigit);
}

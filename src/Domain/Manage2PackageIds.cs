using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;

/// <summary>
/// Compares Manage2 package IDs. A purely numeric ID is compared without its leading zeroes.
/// </summary>
public static class Manage2PackageIds
{
    /// <summary>True when the two IDs denote the same package.</summary>
    public static bool Same(string first, string second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        return string.Equals(Normalise(first), Normalise(second), StringComparison.Ordinal);
    }

    private static string Normalise(string id)
    {
        var trimmed = id.Trim();

        // Only an all-digit ID loses leading zeroes, so "007" matches "7" while "A007" keeps its
        // zeroes.
        if (trimmed.Length > 0 && trimmed.All(char.IsAsciiDigit))
        {
            var stripped = trimmed.TrimStart('0');

            // An all-zero ID such as "000" strips to empty, so it becomes "0".
            return stripped.Length > 0 ? stripped : "0";
        }

        // Other IDs compare ignoring case and surrounding whitespace.
        return trimmed.ToUpperInvariant();
    }
}

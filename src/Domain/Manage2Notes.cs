using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;

/// <summary>
/// A licence's <c>notes</c> is the only mutable text on it and its only place for ownership: the
/// property that joins a licence to the service that owns it, unsigned. Notes cap at 64
/// characters, so <see cref="For"/> reduces a longer reference to a fixed-width digest.
/// </summary>
public static class Manage2Notes
{
    /// <summary>
    /// The longest notes string Manage2 will store, so the longest a reference can be.
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>
    /// Returns <paramref name="reference"/> when it already fits in notes, and otherwise the
    /// lower-case hex SHA-256 of its UTF-8 bytes. Ownership is unaffected either way, because
    /// both sides of every comparison are derived through this method.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="reference"/> is empty.</exception>
    public static string For(string reference)
    {
        // Null, empty and whitespace-only references throw, so no empty ownership tag is ever
        // derived.
        ArgumentException.ThrowIfNullOrWhiteSpace(reference, nameof(reference));

        // Only printable ASCII from space to tilde passes unchanged; any other character forces
        // the digest, even in a short reference.
        var fits = reference.Length <= MaxLength
                   && reference.All(character => character is >= ' ' and <= '~');

        // SHA-256 gives 32 bytes, so the digest is always 64 hex characters, exactly MaxLength.
        return fits
            ? reference
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reference))).ToLowerInvariant();
    }
}

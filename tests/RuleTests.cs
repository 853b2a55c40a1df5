/*
 * Checks the pure rules: how a service reference becomes Manage2 notes, when two package ids count
 * as the same, and which server settings form a Manage2 endpoint.
 */
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Tests;

public class RuleTests
{
    /// <summary>
    /// A printable reference of up to 64 characters is kept as is: the first row is 64 characters
    /// and stays, the second is 65 and becomes a 64-character hex digest; a short reference with a
    /// non-ASCII letter is digested too.
    /// </summary>
    [Theory]
    [InlineData("service-01234567890123456789012345678901234567890123456789012345", "service-01234567890123456789012345678901234567890123456789012345")]
    [InlineData("service-012345678901234567890123456789012345678901234567890123456", "2fa8bd8764042318014a67e9a4f52e30b0b7f5e6428ffa95b5ec7c2fd13a0f15")]
    [InlineData("dienst-ä", "ebbcde2184e41f11bd61da26ead535db90bc3098d1b4d3be66ecda0d60948ea1")]
    public void NotesKeepAShortPrintableReferenceAndDigestAnyOther(string reference, string notes) =>
        Assert.Equal(notes, Manage2Notes.For(reference));

    /// <summary>
    /// Empty and whitespace-only references throw instead of producing notes.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    public void NotesRefuseABlankReference(string reference) =>
        Assert.Throws<ArgumentException>(() => Manage2Notes.For(reference));

    /// <summary>
    /// Ids of digits compare as numbers, so leading zeros do not matter; other ids compare trimmed
    /// and ignoring case but keep their zeros, so A007 and A7 differ.
    /// </summary>
    [Theory]
    [InlineData("007", "7", true)]
    [InlineData("000", "0", true)]
    [InlineData(" pro-cloud ", "PRO-CLOUD", true)]
    [InlineData("A007", "A7", false)]
    [InlineData("12", "13", false)]
    public void PackageIdsMatchByNumberOrIgnoringCase(string first, string second, bool same) =>
        Assert.Equal(same, Manage2PackageIds.Same(first, second));

    /// <summary>
    /// Forms only for the expected host in any case, on port 443 or none, over SSL, with a
    /// non-blank username without a colon, a non-empty password, and an account id shaped like G100
    /// or none; the username may carry spaces and the password a colon, since Basic credentials
    /// split at the first colon.
    /// </summary>
    [Theory]
    [InlineData("manage2.cpanel.net", 443, true, "reseller", "secret", "G100", true)]
    [InlineData("MANAGE2.cpanel.net", null, true, " reseller ", "se:cret", null, true)]
    [InlineData("manage2.example.net", 443, true, "reseller", "secret", null, false)]
    [InlineData("manage2.cpanel.net", 8443, true, "reseller", "secret", null, false)]
    [InlineData("manage2.cpanel.net", 443, false, "reseller", "secret", null, false)]
    [InlineData("manage2.cpanel.net", 443, true, " ", "secret", null, false)]
    [InlineData("manage2.cpanel.net", 443, true, "re:seller", "secret", null, false)]
    [InlineData("manage2.cpanel.net", 443, true, "reseller", "", null, false)]
    [InlineData("manage2.cpanel.net", 443, true, "reseller", "secret", "G-100", false)]
    public void AnEndpointFormsOnlyFromTheApiServerWithUsableCredentials(
        string host, int? port, bool ssl, string username, string password, string? account, bool forms)
    {
        var server = new PanelServerConnection
        {
            Hostname = host, Port = port, UseSsl = ssl, Username = username, Password = password, AccountId = account
        };

        Assert.Equal(forms, Manage2Endpoint.TryCreate(server) is not null);
    }
}

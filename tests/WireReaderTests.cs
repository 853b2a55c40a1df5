/*
 * Checks how Manage2WireReader reads licence replies: one object, an id-keyed map or an array give
 * the same licences, an incomplete entry fails the whole read with Manage2ApiException, and term
 * end times outside the range become null.
 */
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Tests;

public class WireReaderTests
{
    private const string First = """{"licenseid": "7001", "ip": "203.0.113.5", "packageid": 1001, "expiredon": "0"}""";
    /// <summary>
    /// Second differs from First in id type, package key and a non-zero expiredon, which the first
    /// test expects to read as expired.
    /// </summary>
    private const string Second = """{"licenseid": 7002, "ip": "203.0.113.6", "package": "1002", "expiredon": 1797311497}""";

    private static JsonElement Root(string json) => JsonDocument.Parse(json).RootElement;

    [Theory]
    [InlineData("""{"license": """ + First + "}", "7001")]
    [InlineData("""{"license": {"7001": """ + First + """, "7002": """ + Second + "}}", "7001 7002")]
    [InlineData("""{"license": [""" + First + ", " + Second + "]}", "7001 7002")]
    public void OneOrManyLicencesReadAlike(string json, string ids)
    {
        var licences = Manage2WireReader.ReadLookup("find licences", Root(json));

        Assert.Equal(ids, string.Join(' ', licences.Select(licence => licence.LicenceId)));
        Assert.Equal(licences.Select(licence => licence.LicenceId != "7001"), licences.Select(licence => licence.Expired));
    }

    [Fact]
    public void AnIncompleteLicenceFailsTheRead() =>
        Assert.Throws<Manage2ApiException>(() => Manage2WireReader.ReadInfo("get licence",
            Root("""{"licenses": {"7001": """ + First + """, "7003": {"licenseid": "7003", "packageid": "1001"}}}""")));

    [Theory]
    [InlineData("1799989897", 1799989897L)]
    [InlineData("0", null)]
    [InlineData("-5", null)]
    [InlineData("253402300800", null)]
    public void ATermEndOutsideTheRangeIsNoDate(string seconds, long? expected)
    {
        var licence = Manage2WireReader.ReadLookup("find licences",
            Root("""{"license": {"licenseid": "7001", "ip": "203.0.113.5", "packageid": "1001", "termexpires_unixtime": "TERM"}}""".Replace("TERM", seconds))).Single();

        Assert.Equal(expected, licence.TermEnds?.ToUnixTimeSeconds());
    }
}

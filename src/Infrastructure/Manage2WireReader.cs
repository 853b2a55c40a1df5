/*
 * Turns a parsed answer root into plugin values. Envelope checks read the status member through
 * IsOne, and list readers go through Objects to find item objects, then Text to read each member
 * as a trimmed string or the raw text of a number. Text yields null for a member that is missing,
 * blank or of another kind. A missing required member, such as a licence, package or group id,
 * throws a Manage2ApiException of kind Unexpected that names the operation, while optional members
 * fall back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure;

/// <summary>
/// Reads the members the platform uses for one and for many, so that every reader
/// accepts the same shapes and breaks on the same ones.
/// </summary>
internal static class Manage2WireReader
{
    private const string StatusMember = "status";

    private const string ResultMember = "result";

    private const string ResultOk = "OK";

    private const string LicenceIdMember = "licenseid";

    private const string LookupMember = "license";

    private const string InfoMember = "licenses";

    private const string PackageMember = "package";
    private const string GroupMember = "group";

    private const string Zero = "0";

    /// <summary>
    /// The largest second count DateTimeOffset.FromUnixTimeSeconds accepts; a larger one would
    /// throw rather than parse.
    /// </summary>
    private const long MaxUnixSeconds = 253402300799L;

    #region Envelope

    /// <summary>
    /// A missing status is not success; a status of number 1, string "1" or true is.
    /// </summary>
    public static bool Succeeded(JsonElement root) =>
        root.TryGetProperty(StatusMember, out var value) && IsOne(value);

    /// <summary>
    /// Needs both a successful status and a result of exactly "OK", compared ordinally, so "ok"
    /// does not count.
    /// </summary>
    public static bool Expired(JsonElement root) =>
        Succeeded(root) && string.Equals(Text(root, ResultMember), ResultOk, StringComparison.Ordinal);

    /// <summary>
    /// An id sent as a JSON number arrives as its digits; a missing or blank id throws.
    /// </summary>
    public static string ReadAddedLicenceId(string operation, JsonElement root) =>
        Text(root, LicenceIdMember) ?? throw new Manage2ApiException(
            Manage2FailureKind.Unexpected, operation, "the answer holds no licence id");

    #endregion

    #region Licences

    public static IReadOnlyList<Manage2Licence> ReadLookup(string operation, JsonElement root) =>
        Objects(root, LookupMember).Select(item => ReadLicence(operation, item)).ToList();

    /// <summary>
    /// Same as ReadLookup except for the member the licences sit under.
    /// </summary>
    public static IReadOnlyList<Manage2Licence> ReadInfo(string operation, JsonElement root) =>
        Objects(root, InfoMember).Select(item => ReadLicence(operation, item)).ToList();

    public static IReadOnlyList<Manage2Package> ReadPackages(string operation, JsonElement root)
    {
        List<Manage2Package> packages = [];
        foreach (var item in Objects(root, PackageMember))
        {
            var id = Text(item, "packageid") ?? throw new Manage2ApiException(
                Manage2FailureKind.Unexpected, operation, "a package has no id");

            // NumberStyles.None rejects signs, spaces and decimals, so "-1" or "2.0" gives no
            // product type instead of failing.
            int? productType = int.TryParse(
                Text(item, "producttype"), NumberStyles.None, CultureInfo.InvariantCulture, out var type)
                ? type : null;

            // A package without a valid member counts as not valid.
            var isValid = item.TryGetProperty("valid", out var valid) && IsOne(valid);

            // A package without a name is shown by its id.
            packages.Add(new Manage2Package(
                id, Text(item, "name") ?? id, productType, isValid));
        }
        return packages;
    }

    public static IReadOnlyList<Manage2Group> ReadGroups(string operation, JsonElement root)
    {
        List<Manage2Group> groups = [];
        foreach (var item in Objects(root, GroupMember))
        {
            var id = Text(item, "groupid") ?? throw new Manage2ApiException(
                Manage2FailureKind.Unexpected, operation, "a group has no id");
            // Unlike a package, a group without a name gets an empty string.
            groups.Add(new Manage2Group(id, Text(item, "name") ?? string.Empty));
        }
        return groups;
    }

    private static Manage2Licence ReadLicence(string operation, JsonElement item)
    {
        var licenceId = Text(item, LicenceIdMember);
        var ip = Text(item, "ip");
        // The packageid member wins; the package member is read only when packageid is missing or
        // blank.
        var packageId = Text(item, "packageid") ?? Text(item, PackageMember);

        if (licenceId is null || ip is null || packageId is null)
            throw new Manage2ApiException(
                Manage2FailureKind.Unexpected, operation, "a licence in the answer is incomplete");

        var expires = Text(item, "expiredon");
        // A missing value or 0 means the licence has not expired.
        var expired = expires is not null && !string.Equals(expires, Zero, StringComparison.Ordinal);

        return new Manage2Licence(licenceId, ip, packageId, expired, Text(item, "external_notes"), TermEnd(item));
    }

    /// <summary>
    /// The term end in whole Unix seconds. A value that does not parse, is not
    /// positive or lies past the <see cref="DateTimeOffset"/> range is no date.
    /// </summary>
    private static DateTimeOffset? TermEnd(JsonElement item)
    {
        // "1700000000" becomes a date; "0", "-5", "253402300800" and a number written as 1.7e9 all
        // give null.
        var isValid = long.TryParse(Text(item, "termexpires_unixtime"), NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds > 0 && seconds <= MaxUnixSeconds;
        return !isValid ? null : DateTimeOffset.FromUnixTimeSeconds(seconds);
    }


    #endregion

    #region Member access

    /// <summary>
    /// The objects under one member. A single object that carries a licence id is
    /// one item; otherwise the object values of the object or array are taken.
    /// Anything else yields nothing.
    /// </summary>
    private static IEnumerable<JsonElement> Objects(JsonElement parent, string member)
    {
        if (!parent.TryGetProperty(member, out var value))
            return [];

        // An object that carries a licence id is one item; any other object is read as a map whose
        // object values are the items; array elements that are not objects are skipped.
        return value.ValueKind switch
        {
            JsonValueKind.Object when value.TryGetProperty(LicenceIdMember, out _) =>
                [value],                                     // a single match serialises to a bare object
            JsonValueKind.Object => value.EnumerateObject().Select(property => property.Value)
                .Where(element => element.ValueKind == JsonValueKind.Object).ToList(),
            JsonValueKind.Array => value.EnumerateArray().Where(element => element.ValueKind == JsonValueKind.Object).ToList(),
            _ => []
        };
    }

    private static string? Text(JsonElement parent, string member)
    {
        // Reading from a parent that is not an object gives null instead of throwing.
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(member, out var value))
            return null;

        // A number keeps its exact spelling, so 1.0 stays "1.0"; true, false, null, arrays and
        // objects give null.
        var text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null
        };
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// A string must be exactly "1", so " 1" is not one; a number must fit an Int32 and equal 1.
    /// </summary>
    private static bool IsOne(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.TryGetInt32(out var number) && number == 1,
        JsonValueKind.String => string.Equals(value.GetString(), "1", StringComparison.Ordinal),
        JsonValueKind.True => true,
        _ => false
    };

    #endregion
}

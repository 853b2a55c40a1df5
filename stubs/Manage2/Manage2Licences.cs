// Stands in for the Manage2 API server: its settings, and the licences it keeps in memory.
public sealed record Manage2Settings(
    string Hostname, string Address, int Port, string Username, string Password, string CertificatePath,
    Manage2Settings.Package[] Packages, Manage2Settings.Group[] Groups)
{
    public sealed record Package(string PackageId, string Name, int ProductType, bool Valid);

    public sealed record Group(string GroupId, string Name);
}

/// <summary>The reseller's licences; every answer is built from them and the request.</summary>
public sealed class Manage2Licences(Manage2Settings settings)
{
    private sealed class Licence(string id, string ip, string packageId, string notes, long termExpires)
    {
        public string Id { get; } = id;
        public string Ip { get; set; } = ip;
        public string PackageId { get; } = packageId;
        public long ExpiredOn { get; set; }

        public object Answer() => new
        {
            licenseid = Id, ip = Ip, packageid = PackageId, external_notes = notes, expiredon = ExpiredOn, termexpires_unixtime = termExpires
        };
    }

    private readonly List<Licence> _licences = [];
    private readonly Lock _lock = new();
    private int _lastId = 7000;

    public object At(string ip)
    {
        lock (_lock)
        {
            var held = _licences.Where(licence => licence.Ip == ip).ToList();
            return held.Count == 0 ? new { status = 0 } : new { status = 1, license = Keyed(held) };
        }
    }

    public object Info(string id, bool expired)
    {
        lock (_lock)
        {
            return new { status = 1, licenses = Keyed(_licences.Where(licence => licence.Id == id && (licence.ExpiredOn != 0) == expired)) };
        }
    }

    public object Add(string ip, string packageId, string notes, string? groupId)
    {
        lock (_lock)
        {
            var reason = !settings.Packages.Any(package => package.PackageId == packageId && package.Valid) ? "No valid package with that id."
                : groupId is not null && settings.Groups.All(group => group.GroupId != groupId) ? "No group with that id."
                : LiveAt(ip) is not null ? "The address already holds a live licence."
                : null;
            if (reason is not null)
            {
                return new { status = 0, reason };
            }

            var licence = new Licence((++_lastId).ToString(), ip, packageId, notes, DateTimeOffset.UtcNow.AddMonths(1).ToUnixTimeSeconds());
            _licences.Add(licence);
            return new { status = 1, licenseid = licence.Id };
        }
    }

    public object Expire(string id)
    {
        lock (_lock)
        {
            var licence = _licences.FirstOrDefault(licence => licence.Id == id && licence.ExpiredOn == 0);
            if (licence is null)
            {
                return new { status = 0, result = "No live licence with that id." };
            }

            licence.ExpiredOn = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new { status = 1, result = "OK" };
        }
    }

    public object Transfer(string oldIp, string newIp, string packageId)
    {
        lock (_lock)
        {
            var licence = LiveAt(oldIp);
            var reason = licence is null || licence.PackageId != packageId ? "No live licence of that package at the old address."
                : LiveAt(newIp) is not null ? "The new address already holds a live licence."
                : null;
            if (reason is not null)
            {
                return new { status = 0, reason };
            }

            licence!.Ip = newIp;
            return new { status = 1 };
        }
    }

    private Licence? LiveAt(string ip) => _licences.FirstOrDefault(licence => licence.Ip == ip && licence.ExpiredOn == 0);

    private static Dictionary<string, object> Keyed(IEnumerable<Licence> licences) =>
        licences.ToDictionary(licence => licence.Id, licence => licence.Answer());
}

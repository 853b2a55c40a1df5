// Stands in for the Manage2 API server: HTTPS on loopback with a self-signed certificate for the API's
// host name, Basic credentials from the settings, licences kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("Manage2").Get<Manage2Settings>()!;
var certificate = CreateCertificate(settings.Hostname);
File.WriteAllText(settings.CertificatePath, certificate.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Parse(settings.Address), settings.Port, listen => listen.UseHttps(certificate)));

var app = builder.Build();
var licences = new Manage2Licences(settings);
var credential = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.Username}:{settings.Password}"));

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != credential)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next(context);
});

app.MapGet("/XMLpackageInfo.cgi", () => new
{
    status = 1,
    package = settings.Packages.ToDictionary(package => package.PackageId, package => new
    {
        packageid = package.PackageId, name = package.Name, producttype = package.ProductType, valid = package.Valid ? 1 : 0
    })
});
app.MapGet("/XMLgroupInfo.cgi", () => new
{
    status = 1,
    group = settings.Groups.ToDictionary(group => group.GroupId, group => new { groupid = group.GroupId, name = group.Name })
});
app.MapGet("/XMLRawlookup.cgi", (string ip) => licences.At(ip));
app.MapGet("/XMLlicenseInfo.cgi", (string liscid, string? expired) => licences.Info(liscid, expired == "1"));
app.MapPost("/XMLlicenseAdd.cgi", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    return licences.Add(form["ip"].ToString(), form["packageid"].ToString(), form["external_notes"].ToString(), form["groupid"].FirstOrDefault());
});
app.MapPost("/XMLlicenseExpire.cgi", async (HttpRequest request) => licences.Expire((await request.ReadFormAsync())["liscid"].ToString()));
app.MapPost("/XMLtransfer.cgi", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    return licences.Transfer(form["oldip"].ToString(), form["newip"].ToString(), form["packageid"].ToString());
});

app.Run();

static X509Certificate2 CreateCertificate(string hostname)
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest($"CN={hostname}", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(hostname);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
}

public partial class Program;

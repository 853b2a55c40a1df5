// The example host: it does the panel's part and no more. It builds the real provider, sends every
// connection for the Manage2 host to the loopback address in its settings, and makes one plug-in call
// per run: dotnet run --project example -- <command> [arguments]
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Hostpanel.Sdk.Plugins.Licences;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.CpanelLicense.Application;

// Printed to standard error when the arguments match no case below; the run then ends with exit
// code 2.
const string Usage = """
    usage: products
           issue <ip> <productId> <reference>
           get <licenceId>
           rebind <licenceId> <ip> <productId> <reference>
           suspend <licenceId> | unsuspend <licenceId> | cancel <licenceId>
           test
    """;

// Environment variables are added after appsettings.json, so a variable such as Server__Password
// overrides the same key from the file.
var configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();
// Bound once and passed in every call context; the null-forgiving operator only silences the
// compiler, so an absent Server section leaves server null instead of failing here.
var server = configuration.GetSection("Server").Get<PanelServerConnection>()!;
using var loggers = LoggerFactory.Create(logging => logging.AddConsole());
// The transport reads only the Transport section, and its Address and CertificatePath are read
// each time a client is created.
ILicenceProviderPlugin plugin = new CpanelLicenseProvisioningProvider(
    configuration, loggers.CreateLogger<CpanelLicenseProvisioningProvider>(), new LoopbackTransport(configuration.GetSection("Transport")));
var ct = CancellationToken.None;

try
{
    // List patterns match the exact number of arguments, so an extra or missing argument falls
    // through to the usage text.
    switch (args)
    {
        case ["products"]:
            var products = await plugin.ListLicenceProductsAsync(new(server), ct);
            Console.WriteLine($"{products.Outcome} {products.Reason}");
            // Value is null when the listing failed; the empty fallback then leaves only the
            // outcome and reason line.
            foreach (var product in products.Value ?? [])
                Console.WriteLine($"  {product.Id}  {product.Name}  binds to: {string.Join(", ", product.Bindings)}");
            break;
        // Binding throws an ArgumentException for text it cannot parse, which the catch below
        // turns into exit code 1 before any request is made.
        case ["issue", var ip, var productId, var reference]:
            Print(await plugin.IssueLicenceAsync(new(server, Binding(ip), productId, reference), ct));
            break;
        case ["get", var licenceId]:
            Print(await plugin.GetLicenceAsync(new(server, new(licenceId)), ct));
            break;
        case ["rebind", var licenceId, var ip, var productId, var reference]:
            Print(await plugin.RebindLicenceAsync(new(server, new(licenceId), Binding(ip), productId, reference), ct));
            break;
        // The and-pattern both captures the verb and limits it to the three words, so one case
        // serves all three and builds the service once.
        case [var action and ("suspend" or "unsuspend" or "cancel"), var licenceId]:
            var service = new PanelService(licenceId);
            // Only the three verbs reach here, so the discard arm is always cancel.
            var acted = action switch
            {
                "suspend" => await plugin.SuspendLicenceAsync(new(server, service), ct),
                "unsuspend" => await plugin.UnsuspendLicenceAsync(new(server, service), ct),
                _ => await plugin.CancelLicenceAsync(new(server, service), ct)
            };
            Console.WriteLine($"{acted.Outcome} {acted.Reason}");
            break;
        case ["test"]:
            var tested = await plugin.TestLicenceConnectionAsync(new(server), ct);
            Console.WriteLine(tested.Failure is { } failure ? $"Failed {failure}" : "Connected");
            break;
        default:
            Console.Error.WriteLine(Usage);
            return 2;
    }

    // Exit code 0 means the command ran, not that it succeeded: a refused or not-found outcome is
    // printed and still exits 0.
    return 0;
}
catch (Exception exception)
{
    // Only the message is printed, without a stack trace; this covers the binding error,
    // configuration errors and anything the plug-in throws.
    Console.Error.WriteLine(exception.Message);
    return 1;
}

static LicenceBinding Binding(string text) => LicenceBinding.TryParse(text, out var binding)
    ? binding
    : throw new ArgumentException($"'{text}' is not a public IP address.");

// Generic over the reason enum so any licence result prints alike; the details line appears only
// when a licence came back, with a dash for a missing expiry.
static void Print<TReason>(ValueResult<LicenceDetails, TReason> result) where TReason : struct, Enum
{
    Console.WriteLine($"{result.Outcome} {result.Reason}");
    if (result.Value is { } licence)
        Console.WriteLine($"  licence {licence.LicenceId}  product {licence.ProductId}  binding {licence.Binding.Kind} {licence.Binding.Value}  " +
                          $"status {licence.Status}  expires {licence.ExpiresAt?.ToString("u") ?? "-"}");
}

/// <summary>The host's transport: the Manage2 URI stays, the connection goes to the stand-in, whose certificate alone is trusted.</summary>
sealed class LoopbackTransport(IConfiguration transport) : IPanelTransport
{
    public HttpClient CreateClient()
    {
        // The address is parsed on every call, so a missing or malformed Transport:Address throws
        // when the first client is created, not at start-up.
        var address = IPEndPoint.Parse(transport["Address"]!);
        // Redirects are not followed, so a 3xx answer reaches the plug-in itself instead of being
        // sent on to another host.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectCallback = async (_, ct) =>
            {
                // The requested endpoint is ignored and every connection goes to the configured
                // address, while the request URI keeps the Manage2 host name that TLS uses for SNI
                // and the name check.
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(address, ct);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // A failed or cancelled connect leaves no stream to own the socket, so it is
                    // disposed here before the error goes on.
                    socket.Dispose();
                    throw;
                }
            }
        };
        // The chain must end at the certificate read from CertificatePath; system roots are not
        // used and revocation is not checked. The host name check is separate from this policy and
        // still applies.
        handler.SslOptions.CertificateChainPolicy = new X509ChainPolicy
        {
            TrustMode = X509ChainTrustMode.CustomRootTrust,
            RevocationMode = X509RevocationMode.NoCheck,
            CustomTrustStore = { X509Certificate2.CreateFromPem(File.ReadAllText(transport["CertificatePath"]!)) }
        };
        // The client owns the handler and disposes it along with itself.
        return new HttpClient(handler);
    }
}

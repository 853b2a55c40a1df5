// Stands in for the Hostpanel plug-in SDK, which no registry serves: the base class of a provisioning plug-in.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

public abstract class ProvisioningProviderBase
{
    /// <summary>The host hands every plug-in its id, its settings and its logger.</summary>
    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        Logger = logger;
    }

    protected ILogger Logger { get; }
}

using System;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;

/// <summary>Reads Manage2's package types.</summary>
public static class Manage2Packages
{
    /// <summary>
    /// The classification Manage2 gives a cPanel/WHM control-panel package.
    /// </summary>
    public const int CpanelWhmProductType = 1;

    /// <summary>True when <paramref name="package"/> is valid and a cPanel/WHM package the reseller can sell.</summary>
    public static bool IsSold(Manage2Package package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // A package with no type never counts as sold, because null never equals 1.
        return package.Valid && package.ProductType == CpanelWhmProductType;
    }
}

using Renrelia.Hostpanel.Plugins.CpanelLicense.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Domain;

/// <summary>
/// Outcome of a Manage2 operation that carries no value the caller reads back. Failed results are
/// returned rather than thrown, so a caller can tell a refusal apart from a broken connection
/// without a try and a catch at every call site.
/// </summary>
public sealed record Manage2Result(Manage2Failure? Failure)
{
    /// <summary>True when the operation completed.</summary>
    public bool Succeeded => Failure is null;

    /// <summary>The result of an operation that completed.</summary>
    public static Manage2Result Accept() => new((Manage2Failure?)null);

    /// <summary>The result of an operation that did not complete.</summary>
    public static Manage2Result Fail(Manage2Failure failure) => new(failure);
}

/// <summary>Outcome of a Manage2 operation that produces a value.</summary>
public sealed record Manage2Result<TValue>(TValue? Value, Manage2Failure? Failure) where TValue : class
{
    /// <summary>The result of an operation that completed.</summary>
    public static Manage2Result<TValue> Accept(TValue value)
    {
        // This record has no Succeeded property, so callers tell the outcomes apart by Failure,
        // which stays null here.
        return new Manage2Result<TValue>(value, null);
    }

    /// <summary>The result of an operation that did not complete.</summary>
    public static Manage2Result<TValue> Fail(Manage2Failure failure)
    {
        // A failed result always carries a null Value, which the class constraint on TValue
        // allows.
        return new Manage2Result<TValue>(null, failure);
    }
}

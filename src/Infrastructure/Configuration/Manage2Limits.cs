using System;

namespace Renrelia.Hostpanel.Plugins.CpanelLicense.Infrastructure.Configuration;

/// <summary>
/// The two limits on one exchange: how long it may take and how large an answer
/// is read.
/// </summary>
/// <param name="Deadline">The budget for the whole exchange, the body read included.</param>
/// <param name="MaxBodyBytes">The largest answer body that is read.</param>
internal sealed record Manage2Limits(TimeSpan Deadline, int MaxBodyBytes)
{
    /// <summary>Thirty seconds and eight mebibytes.</summary>
    public static Manage2Limits Default { get; } = new(
        TimeSpan.FromSeconds(DeadlineSeconds), BodyBytes);

    /// <summary>
    /// Covers sending and reading the answer, as one exchange.
    /// </summary>
    private const int DeadlineSeconds = 30;

    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    private const int BodyBytes = 8 * 1024 * 1024;
}

using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;

namespace Weltetor.Wildcat.Domain.Abstractions.Metrics;

/// <summary>
/// Hands out named metrics; supplied by the library's caller.
/// </summary>
public interface IMetricsManager
{
    IGauge GetGauge(string name);
}

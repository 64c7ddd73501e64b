namespace Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;

/// <summary>
/// A value that goes up and down.
/// </summary>
public interface IGauge
{
    void Increase(double value);

    void Decrease(double value);

    void Set(double value);
}

// Stand-in for the metric part of the FluentFlags feature-flag library (Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter), which is not in this repo.
namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter
{
    /// <summary>
    /// Marks a value that can be emitted as a metric.
    /// </summary>
    public interface IMetricType
    {
    }
}

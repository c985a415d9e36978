/*
 * Maps a 0–1 progress ratio into a sub-range, and nests sub-ranges for sub-steps.
 */
namespace Melvitia.CommService.Logic.OperationThreads.Common;

public class ProgressBounds
{
    public double Low { get; }
    public double High { get; }

    public ProgressBounds()
        : this(0, 1)
    { }

    public ProgressBounds(double low, double high)
    {
        Low = low;
        High = high;
    }

    public ProgressBounds TransformBounds(double low, double high)
        => new(TransformRatioToBounds(low), TransformRatioToBounds(high));

    /// <summary>
    /// A linear map: on (0.2, 0.6), ratio 0.5 gives 0.2 + 0.4*0.5 = 0.4, so TransformBounds(0.5, 1)
    /// gives (0.4, 0.6).
    /// </summary>
    public double TransformRatioToBounds(double ratio)
        => Low + (High - Low) * ratio;
}

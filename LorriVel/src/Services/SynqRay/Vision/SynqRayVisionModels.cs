namespace LorriVel.Services.SynqRay.Vision;

/// <summary>
/// Describes a local camera.
/// </summary>
public sealed record SynqRayVisionCameraInfo(
    int Index,
    string DeviceName,
    string DisplayName,
    int Width,
    int Height,
    double FramesPerSecond);

/// <summary>
/// A summary of camera luma used to detect distinct bright stimulus events.
/// </summary>
public sealed record SynqRayVisionFrame(
    long TimestampTicks,
    double BrightnessScore,
    double OpticalChangeScore,
    double MeanLuma,
    double BrightPixelPercent,
    double ChangedPixelPercent,
    int Width,
    int Height,
    System.Windows.Media.Imaging.BitmapSource? Preview);

/// <summary>
/// Background estimate and the trigger threshold derived from it.
/// </summary>
public sealed record SynqRayVisionBaseline(
    double MedianScore,
    double MedianAbsoluteDeviation,
    double TriggerThreshold,
    int SampleCount);

/// <summary>
/// A detected optical stimulus event.
/// </summary>
public sealed record SynqRayVisionFlashDetection(
    long TimestampTicks,
    double Score,
    double Threshold);

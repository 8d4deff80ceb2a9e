/*
 * Holds two immutable camera option records: a resolution with width, height and a caller-given
 * label, and a frame rate whose label is built from the number, so 30 gives "30 FPS".
 */
namespace LorriVel;

internal sealed class SynqRayCameraResolutionOption
{
    public SynqRayCameraResolutionOption(int width, int height, string label)
    {
        Width = width;
        Height = height;
        Label = label;
    }

    public int Width { get; }

    public int Height { get; }

    public string Label { get; }
}

internal sealed class SynqRayCameraFrameRateOption
{
    public SynqRayCameraFrameRateOption(int framesPerSecond)
    {
        FramesPerSecond = framesPerSecond;
        Label = $"{framesPerSecond} FPS";
    }

    public int FramesPerSecond { get; }

    public string Label { get; }
}

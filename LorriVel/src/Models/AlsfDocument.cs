/*
 * Plain data model for an animated figure: a document holds ordered frames, each frame holds
 * shapes, and each shape holds points. Every property is settable and has a default, so a fresh
 * object starts as white, with full brightness, forward playback and 40 ms frames. The classes
 * hold data only; how the colors, gradient flags and blanking are applied is decided by the code
 * that reads them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriVel.Models;

// ALSF is the single persisted root for every figure; it stores no timeline/current-frame state.
public sealed class AlsfDocument
{
    public string Name { get; set; } = string.Empty;

    public string PlaybackMode { get; set; } = "Forward";

    public bool Loop { get; set; }

    public bool UseGradient { get; set; }

    public double Brightness { get; set; } = 1.0;

    public double FrameRateFps { get; set; }

    public List<AlsfFrame> Frames { get; set; } = [];
}

public sealed class AlsfFrame
{
    public int Index { get; set; }

    /// <summary>
    /// At 40 ms per frame a figure plays at 25 frames per second.
    /// </summary>
    public int DurationMs { get; set; } = 40;

    public List<AlsfShape> Shapes { get; set; } = [];
}

public sealed class AlsfShape
{
    public string Tool { get; set; } = "Line";

    public bool UseGradient { get; set; }

    public bool Blanked { get; set; }

    public byte R { get; set; } = 255;

    public byte G { get; set; } = 255;

    public byte B { get; set; } = 255;

    public byte R2 { get; set; } = 255;

    public byte G2 { get; set; } = 255;

    public byte B2 { get; set; } = 255;

    public List<AlsfPoint> Points { get; set; } = [];
}

public sealed class AlsfPoint
{
    public double X { get; set; }

    public double Y { get; set; }

    public bool HasColor { get; set; }

    public byte R { get; set; } = 255;

    public byte G { get; set; } = 255;

    public byte B { get; set; } = 255;
}

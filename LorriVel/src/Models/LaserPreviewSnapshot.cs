/*
 * Immutable, view-facing preview data. Each ActiveFigurePreview pairs one figure frame with its
 * placement and color multipliers, and the defaults describe an unchanged figure: scale 1, no
 * rotation, no offset, full color. The snapshot groups these previews under integer laser keys and
 * adds network statuses. All its members are init-only, so a snapshot is built once and then only
 * read.
 */
using System;
using System.Collections.Generic;

namespace LorriVel.Models;

public sealed record ActiveFigurePreview(
    string Name,
    string ResolvedPath,
    AlsfFrame Frame,
    bool IsLoaded,
    double Opacity,
    int TrackIndex,
    double Scale = 1.0,
    double RotationDegrees = 0.0,
    double StretchX = 1.0,
    double StretchY = 1.0,
    double OffsetX = 0.0,
    double OffsetY = 0.0,
    double RedMultiplier = 1.0,
    double GreenMultiplier = 1.0,
    double BlueMultiplier = 1.0);

/// Public, view-facing preview state.
public sealed class LaserPreviewSnapshot
{
    public int LaserCount
    {
        get;
        init;
    }

    /// <summary>
    /// Defaults to an empty map, so a snapshot that lists no figures still has a usable, non-null
    /// map.
    /// </summary>
    public IReadOnlyDictionary<int, IReadOnlyList<ActiveFigurePreview>> FiguresByLaser
    {
        get;
        init;
    } = new Dictionary<int, IReadOnlyList<ActiveFigurePreview>>();

    public IReadOnlyList<LaserNetworkStatus> NetworkStatuses
    {
        get;
        init;
    } = Array.Empty<LaserNetworkStatus>();
}

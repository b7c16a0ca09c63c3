namespace DotClean.Core;

/// <summary>
/// An RGBA colour; the background colour used both to recognise background and to fill removed
/// regions.
/// </summary>
public readonly record struct DotCleanColor(byte R, byte G, byte B, byte A)
{
    public static DotCleanColor White => new(255, 255, 255, 255);
}

/// <summary>
/// Settings of one cleaning run. Distances are in source pixels; ColorRatio is a percentage.
/// </summary>
public sealed record ProcessingOptions(
    int MaxFloatingArea,
    DotCleanColor BackgroundColor,
    int Tolerance,
    bool PreserveRed,
    bool PreserveYellow,
    bool PreserveBlue,
    int ColorRatio,
    int NeighborProtectionPixels,
    bool FillRemovedWithTransparency);

public sealed record ProcessingResult(int RemovedRegions, int RemovedPixels);

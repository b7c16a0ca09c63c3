using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Services;

/// <summary>Settings of one hole-filling pass; a GapRadius of 0 closes no gaps.</summary>
public sealed record HoleFillOptions(int MaxArea, int AlphaThreshold, int GapRadius);

/// <summary>
/// What a hole-filling pass changed. RepairPixels are row-major indexes (y * Width + x) and
/// RepairBounds one box per filled region; either may be null when no preview was asked for.
/// </summary>
public sealed record HoleFillResult(int FilledRegions, int FilledPixels, int Width, int Height, int[]? RepairPixels, SKRectI[]? RepairBounds);

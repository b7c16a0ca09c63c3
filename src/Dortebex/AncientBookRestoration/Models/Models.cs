using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Models;

/// <summary>Detected glyph region.</summary>
public sealed record DetectedRegion(
  SKRectI Bounds,
  int PixelArea,
  bool HasEnclosedHole = false,
  double CenterFillRatio = 1);

/// <summary>Output of glyph extraction.</summary>
public sealed record ExtractionResult(
  IReadOnlyList<DetectedRegion> Regions,
  int IgnoredPunctuationCount = 0)
{
  /// <summary>
  /// Defaults to an empty list, so callers can enumerate it without a null check.
  /// IgnoredPunctuationCount is a separate constructor argument that nothing here derives from this
  /// list, so the two can disagree unless the producer sets both together.
  /// </summary>
  public IReadOnlyList<DetectedRegion> IgnoredPunctuation { get; init; } = [];
}

/// <summary>A repair stroke drawn by the user.</summary>
public sealed record ManualStroke(IReadOnlyList<SKPoint> Points, float Radius);

/// <summary>Result of one OCR candidate.</summary>
public sealed record OcrSuggestion(string Text, float Score, string SuggestedName, string Warning);

/// <summary>One user-named crop to be exported.</summary>
public sealed record NamedCharacterExport(
  DetectedRegion Region,
  string Name,
  int Number,
  string OcrText = "",
  float Score = 0,
  string Warning = "",
  string Pinyin = "");

/// <summary>Files produced by the character export.</summary>
public sealed record CharacterExportReceipt(int Count, IReadOnlyList<string> Files);

/// <summary>Detection settings; the defaults are the main window's starting values.</summary>
public sealed class ExtractionParameters
{
  public byte AlphaThreshold { get; init; } = 10;
  public int MinArea { get; init; } = 20;
  public int MinWidth { get; init; } = 2;
  public int MinHeight { get; init; } = 2;
  public int MergeDistance { get; init; } = 2;
  public bool IgnorePunctuationCircles { get; init; } = true;
}

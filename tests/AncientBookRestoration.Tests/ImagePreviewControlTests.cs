/*
 * Drives the image preview control in a headless Avalonia window that has a black background and
 * shows a transparent image, so only the overlays the control draws appear in captured frames.
 * Show places a 100-pixel image at zoom 1, Drag replays left-button mouse input, and Pixel reads
 * one rendered pixel. Probe turns a screen point into an image point by clicking in remove mode.
 * The tests cover region and repair overlays, the brush stroke, wheel zoom, hand panning, fitting,
 * repair selections and the viewport check.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Dortebex.AncientBookRestoration.Controls;
using Dortebex.AncientBookRestoration.Models;
using Dortebex.AncientBookRestoration.Services;
using SkiaSharp;
using Xunit;

namespace AncientBookRestoration.Tests;

public class ImagePreviewControlTests
{
    /// <summary>
    /// Passed with each move so the control sees the left button held down during a drag.
    /// </summary>
    private const RawInputModifiers Left = RawInputModifiers.LeftMouseButton;

    // A 100×100 transparent image at 100% in a 200×200 window: image (x, y) is screen (50 + x, 50 + y).
    private static (Window Window, ImagePreviewControl Preview) Show(int width = 200, int height = 200, int image = 100)
    {
        var preview = new ImagePreviewControl();
        var window = new Window { Width = width, Height = height, Background = Brushes.Black, Content = preview };
        window.Show();
        using var bitmap = new SKBitmap(image, image);
        bitmap.Erase(SKColors.Transparent);
        preview.SetImage(bitmap);
        preview.SetZoom(1);
        return (window, preview);
    }

    /// <summary>
    /// A single point makes a click: down and up at the same place with no moves in between.
    /// </summary>
    private static void Drag(Window window, params Point[] path)
    {
        window.MouseDown(path[0], MouseButton.Left);
        foreach (var point in path.Skip(1)) window.MouseMove(point, Left);
        window.MouseUp(path[^1], MouseButton.Left);
    }

    /// <summary>
    /// Reads the 4 bytes at (x, y) of a fresh frame through its row stride and returns them as
    /// RGBA, swapping red and blue when the frame is not Rgba8888.
    /// </summary>
    private static SKColor Pixel(Window window, int x, int y)
    {
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        var b = new byte[4];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address + y * buffer.RowBytes + x * 4, b, 0, 4);
        return buffer.Format == Avalonia.Platform.PixelFormat.Rgba8888 ? new(b[0], b[1], b[2], b[3]) : new(b[2], b[1], b[0], b[3]);
    }

    /// <summary>
    /// Rounds to 3 decimals so that screen-to-image conversions compare without float noise.
    /// </summary>
    private static SKPoint Round(SKPoint point) => new(MathF.Round(point.X, 3), MathF.Round(point.Y, 3));

    private static SKPoint Probe(Window window, ImagePreviewControl preview, Point screen)
    {
        // A click in remove mode reports the image point under the pointer.
        SKPoint point = default;
        // Keeps the first point of the selection, the one a click raises.
        void Record(SKPoint[] p, bool click) => point = p[0];
        preview.RepairEditMode = 1;
        preview.RepairSelectionCompleted += Record;
        Drag(window, screen);
        preview.RepairSelectionCompleted -= Record;
        preview.RepairEditMode = 0;
        return point;
    }

    [AvaloniaFact]
    public void Regions_are_outlined_red_and_ignored_circles_blue_until_cleared()
    {
        var (window, preview) = Show();
        // Region (10, 10, 40, 40) sits at screen 60–90, so (60, 75) lies on its left edge; the
        // ignored region (60, 60, 80, 80) sits at 110–130, so (110, 120) lies on its edge. Only
        // outlines are drawn, so the inside at (75, 75) stays black.
        var detected = new ExtractionResult([new DetectedRegion(new SKRectI(10, 10, 40, 40), 100)], 1)
        {
            IgnoredPunctuation = [new DetectedRegion(new SKRectI(60, 60, 80, 80), 50)]
        };
        preview.SetRegions(detected);
        var red = Pixel(window, 60, 75);
        var blue = Pixel(window, 110, 120);
        Assert.True(red.Red > 120 && red.Green < 60 && red.Blue < 60, $"red edge {red}");
        Assert.True(blue.Blue > 120 && blue.Red < 60, $"blue edge {blue}");
        Assert.Equal(SKColors.Black, Pixel(window, 75, 75));

        // Passing null removes the outlines.
        preview.SetRegions(null);
        Assert.Equal(SKColors.Black, Pixel(window, 60, 75));
    }

    [AvaloniaFact]
    public void Repaired_pixels_show_magenta_only_with_ShowRepairs()
    {
        var (window, preview) = Show();
        preview.SetZoom(4);
        // Zoomed about image (50, 50) at screen (100, 100), pixel (52, 55) covers screen 108–112 × 120–124.
        preview.SetRepairs([55 * 100 + 52], null);
        // Repair indices are row-major, y × 100 + x, as in the filler's RepairPixels, so the index
        // marks pixel (52, 55); nothing is drawn for it before ShowRepairs is set.
        Assert.Equal(SKColors.Black, Pixel(window, 110, 122));
        preview.ShowRepairs = true;
        // Forces a redraw before the next capture.
        preview.InvalidateVisual();
        Assert.Equal(SKColors.Magenta, Pixel(window, 110, 122));
        // (114, 122) falls in pixel (53, 55), which is not marked.
        Assert.Equal(SKColors.Black, Pixel(window, 114, 122));
    }

    [AvaloniaFact]
    public void Brush_drag_raises_a_stroke_that_merges_the_boxes_it_crosses()
    {
        var (window, preview) = Show();
        // The boxes sit at screen x 60–80 and 110–130; the drag from (70, 70) to (120, 70) is
        // image (20, 20) to (70, 20), which crosses both.
        var detected = new ExtractionResult(
            [new DetectedRegion(new SKRectI(10, 10, 30, 30), 100), new DetectedRegion(new SKRectI(60, 10, 80, 30), 100)]);
        ManualStroke? stroke = null;
        preview.StrokeCompleted += s => stroke = s;

        Drag(window, new Point(70, 70), new Point(100, 70), new Point(120, 70));
        // With the brush off, a drag raises no stroke.
        Assert.Null(stroke);

        preview.BrushEnabled = true;
        Drag(window, new Point(70, 70), new Point(100, 70), new Point(120, 70));
        Assert.NotNull(stroke);
        Assert.Equal(new SKPoint(20, 20), Round(stroke.Points[0]));
        // ApplyManual joins the boxes a stroke crosses into one box, their union.
        var merged = CharacterExtractor.ApplyManual(detected, [stroke]);
        Assert.Equal(new SKRectI(10, 10, 80, 30), Assert.Single(merged.Regions).Bounds);
    }

    [AvaloniaFact]
    public void Wheel_zooms_about_the_pointer_hand_mode_pans_and_fit_centres()
    {
        // At zoom 1 in a 400×300 window the image starts at (150, 100), so screen (170, 120) is
        // image (20, 20).
        var (window, preview) = Show(400, 300, 100);
        var zooms = new List<double>();
        preview.ZoomChanged += zooms.Add;
        var under = Probe(window, preview, new Point(170, 120));

        // One wheel notch takes the zoom from 1 to 1.2, raises one ZoomChanged, and keeps the
        // image point under the pointer fixed.
        window.MouseWheel(new Point(170, 120), new Vector(0, 1));
        Assert.Equal(1.2, preview.Zoom, 6);
        Assert.Equal(1.2, Assert.Single(zooms), 6);
        var after = Probe(window, preview, new Point(170, 120));
        Assert.Equal(under.X, after.X, 3);
        Assert.Equal(under.Y, after.Y, 3);

        preview.SetHandMode(true);
        // A hand drag of 60 screen pixels each way moves the image by 60 / 1.2 = 50 image units,
        // so the point under (170, 120) moves back by 50.
        Drag(window, new Point(170, 120), new Point(200, 150), new Point(230, 180));
        preview.SetHandMode(false);
        var panned = Probe(window, preview, new Point(170, 120));
        Assert.Equal(under.X - 60 / 1.2, panned.X, 3);
        Assert.Equal(under.Y - 60 / 1.2, panned.Y, 3);

        preview.FitImage();
        preview.VerifyViewport();
        // The fit is limited by the 300-pixel height: (300 − 16) / 100 = 2.84, which leaves a
        // 16-pixel margin, and VerifyViewport accepts the result.
        Assert.Equal((300 - 16) / 100.0, preview.Zoom, 6);
    }

    [AvaloniaFact]
    public void Repair_modes_raise_clicks_boxes_and_lassos_in_image_coordinates()
    {
        var (window, preview) = Show();
        var raised = new List<(SKPoint[] Points, bool Click)>();
        preview.RepairSelectionCompleted += (points, click) => raised.Add((points, click));

        preview.RepairEditMode = 1;
        // A single-point drag is a click at image (10, 20).
        Drag(window, new Point(60, 70));
        // In box mode a drag raises points whose bounds are the box, from image (10, 20) to (40,
        // 50).
        Drag(window, new Point(60, 70), new Point(80, 90), new Point(90, 100));
        preview.RepairEditMode = 2;
        // Mode 2 raises the lasso points as they were dragged, mapped to image coordinates.
        Drag(window, new Point(60, 60), new Point(90, 60), new Point(90, 90), new Point(60, 90));
        window.MouseDown(new Point(60, 60), MouseButton.Left);
        window.MouseMove(new Point(90, 90), Left);
        // Cancelling mid-drag means the mouse-up raises nothing, hence only three selections.
        preview.CancelRepairSelection();
        window.MouseUp(new Point(90, 90), MouseButton.Left);

        Assert.Equal(3, raised.Count);
        Assert.True(raised[0].Click);
        Assert.Equal([new SKPoint(10, 20)], raised[0].Points.Select(Round));
        // HoleRepairEdits.Remove takes the bounds of the box's points.
        Assert.False(raised[1].Click);
        var box = raised[1].Points.Select(Round).ToArray();
        Assert.Equal((10f, 20f, 40f, 50f), (box.Min(p => p.X), box.Min(p => p.Y), box.Max(p => p.X), box.Max(p => p.Y)));
        Assert.False(raised[2].Click);
        Assert.Equal([new SKPoint(10, 10), new SKPoint(40, 10), new SKPoint(40, 40), new SKPoint(10, 40)], raised[2].Points.Select(Round));
    }

    [AvaloniaFact]
    public void SetImage_keeps_the_view_only_when_asked()
    {
        var (window, preview) = Show(400, 300, 100);
        using var other = new SKBitmap(100, 100);
        preview.SetZoom(1.2);
        var under = Probe(window, preview, new Point(150, 100));

        // Passing true keeps zoom and pan, so the same image point stays under (150, 100).
        preview.SetImage(other, true);
        Assert.Equal(1.2, preview.Zoom, 6);
        Assert.Equal(Round(under), Round(Probe(window, preview, new Point(150, 100))));

        // Without the flag the new image is fitted, giving 2.84 as in the 400×300 window of the
        // wheel test.
        preview.SetImage(other);
        preview.VerifyViewport();
        Assert.Equal(2.84, preview.Zoom, 6);
    }

    [AvaloniaTheory]
    [InlineData("zoomed")]
    [InlineData("panned")]
    [InlineData("empty")]
    public void VerifyViewport_throws_when_the_image_is_not_wholly_shown_and_centred(string state)
    {
        var (window, preview) = Show();
        preview.FitImage();
        // Each state breaks the fit: a zoom beyond it, a half zoom moved 10 pixels off centre, or
        // no content at all.
        if (state == "zoomed") preview.SetZoom(preview.Zoom * 1.2);
        if (state == "panned")
        {
            preview.SetZoom(preview.Zoom / 2);
            preview.SetHandMode(true);
            Drag(window, new Point(100, 100), new Point(110, 100));
        }
        if (state == "empty") preview.DisposeContent();
        Assert.Throws<InvalidOperationException>(preview.VerifyViewport);
    }
}

/*
 * Keeps an undoable, per-image map from pixel index (y * Width + x) to repair colour, starting
 * from the result of an automatic hole fill. Remove, Add and Reset each build an array of Change
 * records and pass it to Commit, which applies it, pushes it on the undo stack and trims the
 * history. Undo and Redo replay those same arrays backwards or forwards. Render and Write paint
 * the active map over the original image, once ValidateSource and ValidateSize confirm that the
 * file and its size match what the constructor recorded.
 */
using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Services;

/// <summary>单图、可撤销的补洞纠正状态，不改变全局补洞设置。</summary>
public sealed class HoleRepairEdits
{
    /// <summary>
    /// A null Before or After means the pixel is absent from the active map on that side, and Apply
    /// removes the key for it.
    /// </summary>
    private readonly record struct Change(int Pixel, SKColor? Before, SKColor? After);

    private readonly Stack<Change[]> undo = new();
    private readonly Stack<Change[]> redo = new();
    /// <summary>
    /// Holds the automatic fill colours unchanged, so that Reset can return to them.
    /// </summary>
    private readonly Dictionary<int, SKColor> automatic;
    private readonly Dictionary<int, SKColor> active;
    /// <summary>
    /// Fingerprint of the source file; when no input was given the path stays null and
    /// ValidateSource checks nothing.
    /// </summary>
    private string? sourcePath;
    private long sourceLength;
    private long sourceTicks;
    public int Width { get; }
    public int Height { get; }
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public int PixelCount => active.Count;
    public HoleRepairEdits(SKBitmap result, HoleFillResult summary, string? input = null)
    {
        Width = result.Width;
        Height = result.Height;
        automatic = new();
        // Index p maps to x = p % Width and y = p / Width, so at width 100, p = 250 is pixel (50,
        // 2).
        foreach (int p in summary.RepairPixels ?? []) automatic[p] = result.GetPixel(p % Width, p / Width);
        // Active starts as a copy, so edits never touch the automatic map.
        active = new(automatic);
        if (input is not null)
        {
            FileInfo info = new(input);
            sourcePath = Path.GetFullPath(input); sourceLength = info.Length; sourceTicks = info.LastWriteTimeUtc.Ticks;
        }
    }
    public void ValidateSource(string input)
    {
        if (sourcePath is null) return;
        FileInfo info = new(input);
        // The path is compared case-insensitively, and any change in length or last-write time
        // counts as a changed file.
        if (!info.Exists || !Path.GetFullPath(input).Equals(sourcePath, StringComparison.OrdinalIgnoreCase)
            || info.Length != sourceLength || info.LastWriteTimeUtc.Ticks != sourceTicks)
            throw new InvalidOperationException("原图已改变，请重新预览后再纠正或输出。");
    }
    public SKBitmap Render(SKBitmap original)
    {
        ValidateSize(original);
        // The copy is painted so that the original stays untouched; the caller owns the returned
        // bitmap.
        SKBitmap copy = original.Copy() ?? throw new InvalidOperationException("无法创建纠正结果。");
        foreach (var item in active) copy.SetPixel(item.Key % Width, item.Key / Width, item.Value);
        return copy;
    }
    public HoleFillResult Summary()
    {
        // Breadth-first flood over the active pixels with 8-neighbour links, so (0,0), (1,1) and
        // (5,5) form 2 components because diagonals connect.
        HashSet<int> remaining = new(active.Keys); Queue<int> queue = new(); int components = 0;
        while (remaining.Count > 0)
        {
            int seed = remaining.First(); remaining.Remove(seed); queue.Enqueue(seed); components++;
            while (queue.Count > 0)
            {
                int p = queue.Dequeue(), x = p % Width, y = p / Width;
                for (int yy = -1; yy <= 1; yy++) for (int xx = -1; xx <= 1; xx++)
                {
                    int nx = x + xx, ny = y + yy, next = ny * Width + nx;
                    // Remove both tests membership and marks the pixel visited, so each pixel is
                    // queued at most once.
                    if (nx >= 0 && nx < Width && ny >= 0 && ny < Height && remaining.Remove(next)) queue.Enqueue(next);
                }
            }
        }
        return new(components, active.Count, Width, Height, active.Keys.ToArray(), null);
    }
    /// <summary>
    /// A click picks at most one seed pixel, while a drag selects every active pixel in the points'
    /// bounding box; either selection is then grown to its whole 8-connected region and removed as
    /// one undo step.
    /// </summary>
    public int Remove(SKPoint[] points, bool click, float hitRadius = 1f)
    {
        if (points.Length == 0) return 0;
        HashSet<int> selected = new();
        if (click)
        {
            // The squared distance limit shrinks whenever a pixel is closer, so the seed ends up as
            // the nearest pixel centre within hitRadius.
            float nearestSquared = hitRadius*hitRadius; int seed = -1;
            foreach (int p in active.Keys)
            {
                // Distance is measured to the pixel centre: a click at (3.2, 4.9) against pixel
                // (3, 4), whose centre is (3.5, 4.5), gives 0.09 + 0.16 = 0.25.
                float dx = p % Width + .5f - points[0].X, dy = p / Width + .5f - points[0].Y, d = dx*dx + dy*dy;
                if (d <= nearestSquared) { nearestSquared = d; seed = p; }
            }
            if (seed >= 0) selected.Add(seed);
        }
        else
        {
            SKRectI bounds = Bounds(points);
            foreach (int p in active.Keys) if (bounds.Contains(p % Width, p / Width)) selected.Add(p);
        }
        HashSet<int> found = new(selected); Queue<int> queue = new(selected);
        while (queue.Count > 0)
        {
            int p = queue.Dequeue(), x = p % Width, y = p / Width;
            for (int yy = -1; yy <= 1; yy++) for (int xx = -1; xx <= 1; xx++)
            {
                int nx = x + xx, ny = y + yy, next = ny * Width + nx;
                if (nx >= 0 && nx < Width && ny >= 0 && ny < Height && active.ContainsKey(next) && found.Add(next)) queue.Enqueue(next);
            }
        }
        // Before keeps the current colour so that Undo can restore it.
        return Commit(found.Select(p => new Change(p, active[p], null)).ToArray());
    }
    public int Add(SKBitmap original, SKPoint[] polygon, HoleFillOptions options, CancellationToken cancellation = default)
    {
        ValidateSize(original);
        if (polygon.Length < 3) return 0;
        // Clipping to the image keeps later indices in range.
        SKRectI bounds = Bounds(polygon); bounds.Intersect(new(0, 0, Width, Height));
        if (bounds.Width < 2 || bounds.Height < 2) return 0;
        long area = (long)bounds.Width * bounds.Height;
        // The 4,000,000 limit is reached by a 2000 by 2000 selection.
        if (area > 4000000) throw new InvalidOperationException("圈选范围过大，请放大图片后圈选一处漏孔。");
        // A 12-pixel margin, clamped to the image edges, gives the filler context around the
        // selection.
        SKRectI crop = new(Math.Max(0, bounds.Left - 12), Math.Max(0, bounds.Top - 12),
            Math.Min(Width, bounds.Right + 12), Math.Min(Height, bounds.Bottom + 12));
        using SKBitmap subset = new();
        if (!original.ExtractSubset(subset, crop)) throw new InvalidOperationException("无法读取圈选区域。");
        bool hasTransparent = false, hasOpaque = false;
        for (int y = 0; y < subset.Height && !(hasTransparent && hasOpaque); y++)
            for (int x = 0; x < subset.Width && !(hasTransparent && hasOpaque); x++)
            {
                byte a = subset.GetPixel(x, y).Alpha;
                hasOpaque |= a > options.AlphaThreshold; hasTransparent |= a < 255;
            }
        // A crop without both partly transparent pixels and pixels above the alpha threshold gives
        // nothing to fill.
        if (!hasTransparent || !hasOpaque) return 0;
        using SKBitmap filled = StrokeHoleFiller.Fill(subset, new(1000000, Math.Max(220, options.AlphaThreshold), Math.Max(2, options.GapRadius)), out HoleFillResult detail, cancellation, true);
        try
        {
            List<Change> changes = new();
            foreach (int p in detail.RepairPixels ?? [])
            {
                // Subset indices are converted back to image coordinates: with subset width 40 and
                // crop at (100, 50), p = 85 becomes (105, 52).
                int x = p % subset.Width + crop.Left, y = p / subset.Width + crop.Top, index = y * Width + x;
                // Pixels already repaired are skipped, so Add never recolours an existing repair.
                if (active.ContainsKey(index)) continue;
                if (Inside(polygon, x + .5f, y + .5f))
                    changes.Add(new(index, null, filled.GetPixel(p % subset.Width, p / subset.Width)));
            }
            // Cancellation is checked before Commit, so a cancelled call leaves the state
            // unchanged.
            cancellation.ThrowIfCancellationRequested();
            return Commit(changes.ToArray());
        }
        finally { filled?.Dispose(); }
    }
    public int Reset()
    {
        List<Change> changes = new();
        // Each pixel whose presence or colour differs between active and automatic becomes one
        // change, so Reset is itself undoable.
        foreach (int p in active.Keys.Union(automatic.Keys))
        {
            active.TryGetValue(p, out SKColor before); automatic.TryGetValue(p, out SKColor after);
            if (active.ContainsKey(p) != automatic.ContainsKey(p) || (active.ContainsKey(p) && before != after))
                changes.Add(new(p, active.TryGetValue(p, out SKColor b) ? b : null, automatic.TryGetValue(p, out SKColor a) ? a : null));
        }
        return Commit(changes.ToArray());
    }
    public bool Undo()
    {
        // Undo restores the Before values and moves the set onto redo.
        if (!undo.TryPop(out Change[]? change)) return false;
        Apply(change, false); redo.Push(change); return true;
    }
    public bool Redo()
    {
        if (!redo.TryPop(out Change[]? change)) return false;
        Apply(change, true); undo.Push(change); return true;
    }
    private int Commit(Change[] changes)
    {
        if (changes.Length == 0) return 0;
        // The limits are checked before Apply, so a rejected edit leaves the active map and the
        // history as they were.
        if (changes.Length > 1000000 || active.Count + changes.Count(c => c.After is not null && c.Before is null) > 2000000)
            throw new InvalidOperationException("本图修补范围过大，请缩小圈选范围。");
        Apply(changes, true); undo.Push(changes); redo.Clear();
        // ToArray yields the newest set first, and sets are kept until there are 50 sets or
        // 1,000,000 changed pixels; the set just committed is always kept because a single set is
        // capped at 1,000,000.
        Change[][] old = undo.ToArray(); undo.Clear(); List<Change[]> keep = new(); int pixels = 0;
        foreach (var next in old) { if (keep.Count >= 50 || pixels + next.Length > 1000000) break; keep.Add(next); pixels += next.Length; }
        // The kept sets are pushed in reverse so that the newest is on top again.
        for (int i = keep.Count - 1; i >= 0; i--) undo.Push(keep[i]);
        return changes.Length;
    }
    private void Apply(Change[] changes, bool forward)
    {
        foreach (var c in changes)
        {
            SKColor? value = forward ? c.After : c.Before;
            if (value is { } color) active[c.Pixel] = color; else active.Remove(c.Pixel);
        }
    }
    private void ValidateSize(SKBitmap bitmap)
    {
        if (bitmap.Width != Width || bitmap.Height != Height) throw new InvalidOperationException("原图尺寸已改变，请重新预览。");
    }
    /// <summary>
    /// Floor of the minimum and ceiling of the maximum plus one give an exclusive right and bottom
    /// edge: xs from 2.3 to 5.0 give left 2 and right 6.
    /// </summary>
    private static SKRectI Bounds(SKPoint[] points) => new((int)Math.Floor(points.Min(p => p.X)), (int)Math.Floor(points.Min(p => p.Y)), (int)Math.Ceiling(points.Max(p => p.X))+1, (int)Math.Ceiling(points.Max(p => p.Y))+1);
    private static bool Inside(SKPoint[] polygon, float x, float y)
    {
        bool inside = false; int j = polygon.Length - 1;
        // Even-odd ray casting: each edge that crosses the horizontal line at y to the right of x
        // toggles the result, and the side test ensures the divisor is never zero.
        for (int i = 0; i < polygon.Length; j = i++)
            if ((polygon[i].Y > y) != (polygon[j].Y > y) && x < (polygon[j].X - polygon[i].X) * (y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) + polygon[i].X) inside = !inside;
        return inside;
    }
    public HoleFillResult Write(string input, string output, CancellationToken cancellation = default)
    {
        ValidateSource(input);
        using SKBitmap original = SKBitmap.Decode(input) ?? throw new InvalidOperationException("无法读取原图。");
        using SKBitmap result = Render(original);
        // The output file is created only after this check, so a cancellation here leaves no file;
        // CreateNew throws if the output already exists.
        cancellation.ThrowIfCancellationRequested();
        using SKImage image = SKImage.FromBitmap(result);
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        using FileStream stream = new(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        data.SaveTo(stream); return Summary();
    }
}

using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Services;

/// <summary>
/// 字内部补孔：填补笔画围住的小透明孔洞，从周围笔画取色，保留原图尺寸。
/// </summary>
public static class StrokeHoleFiller
{
    public static HoleFillResult Process(string input, string output, HoleFillOptions options, CancellationToken cancellation = default, bool preview = false)
    {
        using var source = SKBitmap.Decode(input) ?? throw new InvalidOperationException($"无法读取图片：{Path.GetFileName(input)}");
        using var filled = Fill(source, options, out var result, cancellation, preview);
        cancellation.ThrowIfCancellationRequested();
        using var image = SKImage.FromBitmap(filled);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // CreateNew refuses an existing file, so an earlier result is never overwritten.
        using var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        data.SaveTo(stream);
        return result;
    }

    /// <summary>
    /// Returns a filled copy of the source. A hole is a 4-connected area of pixels with alpha not
    /// above the threshold that does not reach the image border and holds at most MaxArea pixels.
    /// With a gap radius, the stroke mask is closed first, so slits up to about twice the radius
    /// wide seal their holes; the pixels the closing adds are filled as well.
    /// </summary>
    public static SKBitmap Fill(SKBitmap source, HoleFillOptions options, out HoleFillResult result, CancellationToken cancellation = default, bool preview = false)
    {
        int width = source.Width, height = source.Height, count = width * height;
        // Pixels gives unpremultiplied colours whatever the source format is.
        var colors = source.Pixels;
        var stroke = new bool[count];
        for (var i = 0; i < count; i++)
            stroke[i] = colors[i].Alpha > options.AlphaThreshold;
        var barrier = options.GapRadius > 0 ? Close(stroke, width, height, options.GapRadius, cancellation) : stroke;
        var fill = FindHoles(barrier, width, height, options.MaxArea, cancellation);
        for (var i = 0; i < count; i++)
            if (barrier[i] && !stroke[i])
                fill[i] = true;
        Paint(colors, stroke, fill, width, height, cancellation);
        var regions = Regions(fill, width, height, cancellation);

        var output = source.Copy() ?? throw new InvalidOperationException("无法创建补孔结果。");
        var pixels = new List<int>();
        for (var i = 0; i < count; i++)
        {
            if (!fill[i])
                continue;
            output.SetPixel(i % width, i / width, colors[i]);
            pixels.Add(i);
        }
        result = new(regions.Count, pixels.Count, width, height, preview ? pixels.ToArray() : null, preview ? regions.ToArray() : null);
        return output;
    }

    /// <summary>
    /// Everything reachable from the border is background. Every other non-barrier area is a hole
    /// and is kept when it holds at most maxArea pixels.
    /// </summary>
    private static bool[] FindHoles(bool[] barrier, int width, int height, int maxArea, CancellationToken cancellation)
    {
        var seen = (bool[])barrier.Clone();
        var holes = new bool[barrier.Length];
        var queue = new int[barrier.Length];
        var tail = 0;
        for (var x = 0; x < width; x++)
        {
            Seed(x);
            Seed((height - 1) * width + x);
        }
        for (var y = 1; y < height - 1; y++)
        {
            Seed(y * width);
            Seed(y * width + width - 1);
        }
        Spread(seen, queue, tail, width, height);

        for (var y = 0; y < height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                var start = y * width + x;
                if (seen[start])
                    continue;
                seen[start] = true;
                queue[0] = start;
                var area = Spread(seen, queue, 1, width, height);
                if (area <= maxArea)
                    for (var k = 0; k < area; k++)
                        holes[queue[k]] = true;
            }
        }
        return holes;

        void Seed(int index)
        {
            if (seen[index])
                return;
            seen[index] = true;
            queue[tail++] = index;
        }
    }

    /// <summary>4-connected breadth-first growth over unseen pixels; returns the queue length.</summary>
    private static int Spread(bool[] seen, int[] queue, int tail, int width, int height)
    {
        for (var head = 0; head < tail; head++)
        {
            int index = queue[head], x = index % width, y = index / width;
            if (x > 0 && !seen[index - 1]) { seen[index - 1] = true; queue[tail++] = index - 1; }
            if (x < width - 1 && !seen[index + 1]) { seen[index + 1] = true; queue[tail++] = index + 1; }
            if (y > 0 && !seen[index - width]) { seen[index - width] = true; queue[tail++] = index - width; }
            if (y < height - 1 && !seen[index + width]) { seen[index + width] = true; queue[tail++] = index + width; }
        }
        return tail;
    }

    /// <summary>
    /// Morphological closing with a (2r+1)-square, which seals openings up to 2r pixels wide. The
    /// mask is padded by r transparent pixels, so strokes near the edge are not joined to it.
    /// </summary>
    private static bool[] Close(bool[] mask, int width, int height, int radius, CancellationToken cancellation)
    {
        int paddedWidth = width + 2 * radius, paddedHeight = height + 2 * radius;
        var padded = new bool[paddedWidth * paddedHeight];
        for (var y = 0; y < height; y++)
            Array.Copy(mask, y * width, padded, (y + radius) * paddedWidth + radius, width);
        var grown = Dilate(padded, paddedWidth, paddedHeight, radius, cancellation);
        for (var i = 0; i < grown.Length; i++)
            grown[i] = !grown[i];
        // Growing the background back is the erosion of the grown strokes.
        var background = Dilate(grown, paddedWidth, paddedHeight, radius, cancellation);
        var closed = new bool[mask.Length];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                closed[y * width + x] = !background[(y + radius) * paddedWidth + radius + x];
        return closed;
    }

    private static bool[] Dilate(bool[] mask, int width, int height, int radius, CancellationToken cancellation) =>
        Grow(Grow(mask, height, width, width, 1, radius, cancellation), width, height, 1, width, radius, cancellation);

    /// <summary>Sets every pixel within radius of a set pixel along rows (step 1) or columns (step width).</summary>
    private static bool[] Grow(bool[] mask, int lines, int length, int lineStep, int step, int radius, CancellationToken cancellation)
    {
        var result = new bool[mask.Length];
        for (var line = 0; line < lines; line++)
        {
            cancellation.ThrowIfCancellationRequested();
            var start = line * lineStep;
            var distance = radius + 1;
            for (var i = 0; i < length; i++)
            {
                var index = start + i * step;
                distance = mask[index] ? 0 : distance + 1;
                if (distance <= radius)
                    result[index] = true;
            }
            distance = radius + 1;
            for (var i = length - 1; i >= 0; i--)
            {
                var index = start + i * step;
                distance = mask[index] ? 0 : distance + 1;
                if (distance <= radius)
                    result[index] = true;
            }
        }
        return result;
    }

    /// <summary>
    /// Colours the fill pixels layer by layer from the outside in: each takes the average colour
    /// and alpha of its 8 neighbours that are stroke or already painted, so the alpha stays above
    /// the threshold. Fill pixels that no stroke reaches are dropped and left as they were.
    /// </summary>
    private static void Paint(SKColor[] colors, bool[] stroke, bool[] fill, int width, int height, CancellationToken cancellation)
    {
        var known = (bool[])stroke.Clone();
        var queued = new bool[fill.Length];
        var frontier = new List<int>();
        for (var i = 0; i < fill.Length; i++)
        {
            if (!fill[i])
                continue;
            var touches = false;
            ForNeighbours(i, width, height, n => touches |= stroke[n]);
            if (touches) { queued[i] = true; frontier.Add(i); }
        }
        while (frontier.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            // A whole layer is averaged before any of it counts as known, so the result does not
            // depend on scan order.
            var painted = new SKColor[frontier.Count];
            for (var k = 0; k < frontier.Count; k++)
            {
                int r = 0, g = 0, b = 0, a = 0, n = 0;
                ForNeighbours(frontier[k], width, height, q =>
                {
                    if (!known[q]) return;
                    var c = colors[q];
                    r += c.Red; g += c.Green; b += c.Blue; a += c.Alpha; n++;
                });
                painted[k] = new SKColor((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
            }
            var next = new List<int>();
            for (var k = 0; k < frontier.Count; k++)
            {
                colors[frontier[k]] = painted[k];
                known[frontier[k]] = true;
            }
            foreach (var p in frontier)
                ForNeighbours(p, width, height, q =>
                {
                    if (fill[q] && !queued[q]) { queued[q] = true; next.Add(q); }
                });
            frontier = next;
        }
        for (var i = 0; i < fill.Length; i++)
            if (fill[i] && !known[i])
                fill[i] = false;
    }

    /// <summary>One box per 8-connected group of fill pixels, matching how HoleRepairEdits counts regions.</summary>
    private static List<SKRectI> Regions(bool[] fill, int width, int height, CancellationToken cancellation)
    {
        var regions = new List<SKRectI>();
        var seen = new bool[fill.Length];
        var queue = new Queue<int>();
        for (var i = 0; i < fill.Length; i++)
        {
            if (i % width == 0)
                cancellation.ThrowIfCancellationRequested();
            if (!fill[i] || seen[i])
                continue;
            seen[i] = true;
            queue.Enqueue(i);
            int left = width, top = height, right = 0, bottom = 0;
            while (queue.Count > 0)
            {
                int p = queue.Dequeue(), x = p % width, y = p / width;
                left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x + 1); bottom = Math.Max(bottom, y + 1);
                ForNeighbours(p, width, height, q =>
                {
                    if (fill[q] && !seen[q]) { seen[q] = true; queue.Enqueue(q); }
                });
            }
            regions.Add(new SKRectI(left, top, right, bottom));
        }
        return regions;
    }

    private static void ForNeighbours(int index, int width, int height, Action<int> visit)
    {
        int x = index % width, y = index / width;
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                int nx = x + dx, ny = y + dy;
                if ((dx != 0 || dy != 0) && nx >= 0 && nx < width && ny >= 0 && ny < height)
                    visit(ny * width + nx);
            }
    }
}

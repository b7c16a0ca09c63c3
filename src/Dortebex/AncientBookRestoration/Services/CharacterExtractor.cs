/*
 * Finds character boxes in a page image with a transparent background by labelling 8-connected
 * groups of pixels whose alpha reaches a threshold, then finds small ring marks beside glyphs and
 * can leave them out. The usual path is ExtractAlpha, then Prepare (labelling, ring search at
 * several thresholds plus a local ring scan, and relabelling with rings erased), then
 * ApplyPrepared (size filters, Merge, sort top then left). ApplyManual can join boxes along drawn
 * strokes, and SelectForExport, Export and CreateCrop write padded PNG crops. Merge and
 * ApplyManual share the union-find helpers Union and FindRoot over a parents array indexed like
 * the region list.
 */
using Dortebex.AncientBookRestoration.Models;
using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Services;

public static class CharacterExtractor
{
    /// <summary>
    /// Original holds the components found at the user threshold, and Cleaned holds the components
    /// relabelled after the rings are erased. Cleaned is the same list as Original when no ring was
    /// found. Keeping both lets ApplyPrepared run again with new parameters without labelling the
    /// image again.
    /// </summary>
    public sealed record Prepared(
        IReadOnlyList<DetectedRegion> Original,
        IReadOnlyList<DetectedRegion> Cleaned,
        IReadOnlyList<DetectedRegion> Circles);

    /// <summary>根据连接分量尺寸给出适中的检测参数。不会用字框总数直接制造过拟合阈值。</summary>
    public static ExtractionParameters Recommend(
        Prepared prepared,
        byte threshold,
        bool ignoreCircles)
    {
        // Components under 4 pixels are treated as noise so that they do not pull the typical size
        // down.
        var sorted = prepared.Original
            .Where(c => c.PixelArea >= 4)
            .OrderBy(c => c.PixelArea)
            .ToArray();
        if (sorted.Length == 0)
        {
            // With no usable component, only the threshold and ring flag are set, and the size and
            // merge fields keep their ExtractionParameters defaults.
            return new ExtractionParameters
            {
                AlphaThreshold = threshold,
                IgnorePunctuationCircles = ignoreCircles
            };
        }

        // Takes the component at the 85th percentile of area. For example, 21 components give
        // index (int)(20 * 0.85) = 17.
        var typical = sorted[Math.Min(sorted.Length - 1, (int)((sorted.Length - 1) * 0.85))];
        var typicalSide = Math.Max(typical.Bounds.Width, typical.Bounds.Height);
        // MinArea is 0.3% of the typical area and MergeDistance is 1.5% of its longer side, each
        // at least 1. For example, area 2000 and side 60 give MinArea 6 and MergeDistance
        // round(0.9) = 1.
        return new ExtractionParameters
        {
            AlphaThreshold = threshold,
            IgnorePunctuationCircles = ignoreCircles,
            MinArea = Math.Clamp((int)(typical.PixelArea * 0.003), 1, 1_000_000),
            MinWidth = 1,
            MinHeight = 1,
            MergeDistance = Math.Clamp((int)Math.Round(typicalSide * 0.015), 1, 1000)
        };
    }

    /// <summary>按需丢弃可见像素数不足下限的字框，其余字框用于导出。</summary>
    public static IReadOnlyList<DetectedRegion> SelectForExport(
        SKBitmap source,
        IReadOnlyList<DetectedRegion> regions,
        bool discard,
        int minimum)
    {
        // When discarding is off, the same list instance is returned unfiltered.
        if (!discard)
            return regions;

        return regions.Where(region =>
        {
            var visible = 0;
            // The scan is clipped to the image, counts any pixel with nonzero alpha, and stops as
            // soon as the minimum is reached. A box with no visible pixel is dropped even when the
            // minimum is zero or less.
            for (var y = Math.Max(0, region.Bounds.Top); y < Math.Min(source.Height, region.Bounds.Bottom); y++)
            for (var x = Math.Max(0, region.Bounds.Left); x < Math.Min(source.Width, region.Bounds.Right); x++)
            {
                if (source.GetPixel(x, y).Alpha > 0 && ++visible >= minimum)
                    return true;
            }
            return false;
        }).ToArray();
    }

    /// <summary>
    /// Runs the whole detection in one call, with no prepared data kept for reuse.
    /// </summary>
    public static ExtractionResult Detect(SKBitmap image, ExtractionParameters parameters)
    {
        return ApplyPrepared(
            Prepare(ExtractAlpha(image), image.Width, image.Height, parameters.AlphaThreshold),
            parameters);
    }

    public static Prepared Prepare(
        byte[] alpha,
        int width,
        int height,
        byte threshold)
    {
        var components = DetectComponents(alpha, width, height, threshold);
        var circles = new List<DetectedRegion>();
        // Rings are searched at the user threshold and at the stricter cuts 64, 128 and 200, and
        // any cut below the user threshold is skipped. For example, a threshold of 100 searches at
        // 100, 128 and 200. A stricter cut can separate a ring from faint pixels that join it to a
        // glyph.
        foreach (var detectionThreshold in new[] { threshold, (byte)64, (byte)128, (byte)200 })
        {
            if (detectionThreshold < threshold)
                continue;

            // The components already labelled are reused whenever the cut equals the user
            // threshold, which includes a repeat when the threshold is itself 64, 128 or 200.
            var candidates = detectionThreshold == threshold
                ? components
                : DetectComponents(alpha, width, height, detectionThreshold);
            foreach (var candidate in FindPunctuationCircles(candidates))
            {
                // Candidates must be hollow, with at most 15% of their central third filled.
                if (candidate.CenterFillRatio > 0.15)
                    continue;
                var bounds = candidate.Bounds;
                // The first ring found at a location wins, and overlapping finds from later cuts
                // are dropped.
                if (!circles.Any(existing => existing.Bounds.IntersectsWith(bounds)))
                    circles.Add(candidate);
            }
        }

        // The local scan looks for rings still fused to a glyph stroke, which never show up as
        // separate components.
        foreach (var candidate in FindLocalRings(alpha, width, height, components, circles))
        {
            if (!circles.Any(existing => existing.Bounds.IntersectsWith(candidate.Bounds)))
                circles.Add(candidate);
        }

        // With no rings, no copy or relabelling is needed.
        if (circles.Count == 0)
            return new Prepared(components, components, circles);

        // The alpha buffer is cloned so that the caller's data stays intact. Each ring's box plus
        // a 1-pixel margin is cleared before labelling again.
        var withoutCircles = (byte[])alpha.Clone();
        foreach (var circle in circles)
        {
            var b = circle.Bounds;
            for (var y = Math.Max(0, b.Top - 1); y < Math.Min(height, b.Bottom + 1); y++)
            for (var x = Math.Max(0, b.Left - 1); x < Math.Min(width, b.Right + 1); x++)
                withoutCircles[y * width + x] = 0;
        }

        return new Prepared(
            components,
            DetectComponents(withoutCircles, width, height, threshold),
            circles);
    }

    private static IEnumerable<DetectedRegion> FindLocalRings(
        byte[] alpha,
        int width,
        int height,
        IReadOnlyList<DetectedRegion> components,
        IReadOnlyList<DetectedRegion> knownCircles)
    {
        var sizes = components
            .Select(c => Math.Max(c.Bounds.Width, c.Bounds.Height))
            .OrderBy(size => size)
            .ToArray();
        if (sizes.Length == 0)
            yield break;

        // The glyph size is the 85th-percentile longer side of all components.
        var glyphSize = sizes[(int)(sizes.Length * 0.85)];
        var knownSizes = knownCircles
            .Select(c => Math.Max(c.Bounds.Width, c.Bounds.Height))
            .OrderBy(size => size)
            .ToArray();
        // The expected ring size is the median size of rings already found, or 20% of the glyph
        // size when none were found. For example, a glyph size of 60 gives 12.
        var circleSize = knownSizes.Length == 0 ? glyphSize * 0.2 : knownSizes[knownSizes.Length / 2];
        var candidates = new List<(DetectedRegion Region, double Score)>();
        // The step is the glyph size divided by 80 in integer division, with a minimum of 1. For
        // example, a glyph size of 160 gives a step of 2.
        var step = Math.Max(1, glyphSize / 80);

        foreach (var component in components)
        {
            var b = component.Bounds;
            // Only components at least 40% as wide and 50% as tall as the glyph size are searched.
            if (b.Width < glyphSize * 0.4 || b.Height < glyphSize * 0.5)
                continue;

            // Centres are tried in the lower right corner of the box. With glyph size 60 and ring
            // size 12, y runs from Bottom-7 to Bottom and x from Right-13 to Right.
            for (var centerY = b.Bottom - (int)(circleSize * 0.65); centerY <= b.Bottom; centerY += step)
            for (var centerX = b.Right - (int)(glyphSize * 0.22); centerX <= b.Right; centerX += step)
            {
                // A ring's centre must be empty.
                if (IsFilled(centerX, centerY))
                    continue;

                // The radii tried run from 32% to 50% of the ring size, with a minimum of 4. When
                // the ring size is under 8, the maximum falls below 4 and no radius is tried.
                var minRadius = Math.Max(4, (int)(circleSize * 0.32));
                var maxRadius = (int)(circleSize * 0.5);
                for (var radius = minRadius; radius <= maxRadius; radius += step)
                {
                    var insideHits = 0;
                    var outsideHits = 0;
                    var filledHits = 0;
                    // Each of 24 rays, 15 degrees apart, is probed at 0.35r, where the hollow
                    // should be empty, at 0.85r, r and 1.15r, where the ring band should be
                    // filled, and at 1.65r, where the outside should be empty.
                    for (var index = 0; index < 24; index++)
                    {
                        var angle = index * Math.PI / 12d;
                        var cos = Math.Cos(angle);
                        var sin = Math.Sin(angle);
                        if (IsFilled(centerX + cos * radius * 0.35, centerY + sin * radius * 0.35))
                            filledHits++;
                        if (!IsFilled(centerX + cos * radius * 1.65, centerY + sin * radius * 1.65))
                            outsideHits++;
                        if (IsFilled(centerX + cos * radius * 0.85, centerY + sin * radius * 0.85)
                            || IsFilled(centerX + cos * radius, centerY + sin * radius)
                            || IsFilled(centerX + cos * radius * 1.15, centerY + sin * radius * 1.15))
                            insideHits++;
                    }
                    // A candidate is accepted only with at most one filled inner probe, at least
                    // 19 of 24 ring hits and at least 18 of 24 empty outside probes.
                    if (filledHits > 1 || insideHits < 19 || outsideHits < 18)
                        continue;

                    // The box is the centre plus or minus the radius with a 1-pixel margin,
                    // clipped to the image. Right and bottom get +2 because those edges are
                    // exclusive.
                    var bounds = new SKRectI(
                        Math.Max(0, centerX - radius - 1),
                        Math.Max(0, centerY - radius - 1),
                        Math.Min(width, centerX + radius + 2),
                        Math.Min(height, centerY + radius + 2));
                    candidates.Add((
                        new DetectedRegion(bounds, 0, false, 1),
                        insideHits + outsideHits - filledHits * 3));
                }
            }
        }

        var accepted = new List<DetectedRegion>();
        // Best-scoring candidates are kept first, and any that overlap an already kept ring are
        // skipped. Results are yielded lazily as they are accepted.
        foreach (var candidate in candidates.OrderByDescending(c => c.Score))
        {
            if (accepted.Any(c => c.Bounds.IntersectsWith(candidate.Region.Bounds)))
                continue;
            accepted.Add(candidate.Region);
            yield return candidate.Region;
        }

        // Points outside the image count as empty. Coordinates are truncated, and a fixed alpha
        // cut of 128 is used whatever the user threshold.
        bool IsFilled(double x, double y)
        {
            return x >= 0
                && y >= 0
                && x < width
                && y < height
                && alpha[(int)y * width + (int)x] >= 128;
        }
    }

    public static ExtractionResult ApplyPrepared(
        Prepared prepared,
        ExtractionParameters parameters)
    {
        // When rings are ignored, the components relabelled without them are used. Filtering by
        // MinArea, MinWidth and MinHeight happens before merging, so small fragments cannot join a
        // neighbour.
        var regions = (parameters.IgnorePunctuationCircles
                ? prepared.Cleaned
                : prepared.Original)
            .Where(c => c.PixelArea >= parameters.MinArea
                && c.Bounds.Width >= parameters.MinWidth
                && c.Bounds.Height >= parameters.MinHeight)
            .ToList();
        // The ignored count is the number of rings found in Prepare, and the size filters here do
        // not affect it.
        IReadOnlyList<DetectedRegion> punctuation =
            parameters.IgnorePunctuationCircles ? prepared.Circles : [];

        return new ExtractionResult(
            Merge(regions, parameters.MergeDistance)
                .OrderBy(c => c.Bounds.Top)
                .ThenBy(c => c.Bounds.Left)
                .ToList(),
            punctuation.Count)
        {
            IgnoredPunctuation = punctuation
        };
    }

    public static byte[] ExtractAlpha(SKBitmap image)
    {
        var pixels = new byte[image.Width * image.Height];
        var span = image.GetPixelSpan();
        var bytesPerPixel = image.BytesPerPixel;
        // Only 4-byte pixel formats are read, and byte 3 of each pixel is taken as alpha, which is
        // the alpha position in RGBA8888 and BGRA8888.
        if (bytesPerPixel != 4)
            throw new InvalidOperationException("图片像素格式不受支持，请重新导出为标准 RGBA PNG。");

        for (var y = 0; y < image.Height; y++)
        {
            // RowBytes is used for the row start because rows may be padded beyond Width * 4
            // bytes.
            var rowOffset = y * image.RowBytes;
            var pixelOffset = y * image.Width;
            for (var x = 0; x < image.Width; x++)
                pixels[pixelOffset + x] = span[rowOffset + x * bytesPerPixel + 3];
        }

        return pixels;
    }

    public static IReadOnlyList<DetectedRegion> DetectComponents(
        byte[] alphaPixels,
        int width,
        int height,
        byte alphaThreshold)
    {
        // Breadth-first flood fill over 8 neighbours. A pixel counts when its alpha is at least
        // the threshold, so a threshold of 0 makes the whole image one component.
        var visited = new bool[width * height];
        var results = new List<DetectedRegion>();
        var pending = new Queue<int>();
        var offsetsX = new[] { -1, 1, 0, 0, -1, 1, -1, 1 };
        var offsetsY = new[] { 0, 0, -1, 1, -1, -1, 1, 1 };

        for (var startY = 0; startY < height; startY++)
        {
            for (var startX = 0; startX < width; startX++)
            {
                var startIndex = startY * width + startX;
                if (visited[startIndex] || alphaPixels[startIndex] < alphaThreshold)
                    continue;

                // Pixels are marked visited when queued, so each pixel is counted once in area.
                visited[startIndex] = true;
                pending.Enqueue(startIndex);
                var minX = startX;
                var maxX = startX;
                var minY = startY;
                var maxY = startY;
                var area = 0;

                while (pending.Count > 0)
                {
                    var index = pending.Dequeue();
                    var x = index % width;
                    var y = index / width;
                    area++;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);

                    for (var direction = 0; direction < offsetsX.Length; direction++)
                    {
                        var nextX = x + offsetsX[direction];
                        var nextY = y + offsetsY[direction];
                        if (nextX < 0 || nextX >= width || nextY < 0 || nextY >= height)
                            continue;

                        var nextIndex = nextY * width + nextX;
                        if (visited[nextIndex] || alphaPixels[nextIndex] < alphaThreshold)
                            continue;

                        visited[nextIndex] = true;
                        pending.Enqueue(nextIndex);
                    }
                }

                // Right and bottom are exclusive, so a single pixel gives a 1x1 box.
                var bounds = new SKRectI(minX, minY, maxX + 1, maxY + 1);
                // Only boxes from 4 to 128 pixels per side, with neither side more than 1.6 times
                // the other, get hole and centre-fill measurements. Other boxes get centre fill 1
                // and no hole, so FindPunctuationCircles always skips them.
                var isGlyph = bounds.Width >= 4 && bounds.Height >= 4
                    && bounds.Width <= 128 && bounds.Height <= 128
                    && bounds.Width <= bounds.Height * 1.6
                    && bounds.Height <= bounds.Width * 1.6;
                var hasHole = isGlyph && HasEnclosedHole(alphaPixels, width, height, bounds, alphaThreshold);
                var centerFill = isGlyph
                    ? CalculateCenterFillRatio(alphaPixels, width, bounds, alphaThreshold)
                    : 1;
                results.Add(new DetectedRegion(bounds, area, hasHole, centerFill));
            }
        }

        return results;
    }

    /// <summary>
    /// 在保留原始字形结构的成分上应用最终参数。排除小圆点只在确有成对候选时才生效，
    /// 以免固定规则误伤普通角落噪点或不存在的标记。
    /// </summary>
    public static ExtractionResult ApplyParameters(
        IReadOnlyList<DetectedRegion> components,
        ExtractionParameters parameters)
    {
        // This is a path that differs from Prepare: rings are searched only among components that
        // passed the size filters, with no hollowness check and no local ring scan, and are then
        // removed before merging.
        var regions = components
            .Where(region => region.PixelArea >= parameters.MinArea
                && region.Bounds.Width >= parameters.MinWidth
                && region.Bounds.Height >= parameters.MinHeight)
            .ToList();
        var ignored = 0;
        var ignoredPunctuation = new HashSet<DetectedRegion>();
        if (parameters.IgnorePunctuationCircles)
        {
            ignoredPunctuation = FindPunctuationCircles(regions);
            ignored = ignoredPunctuation.Count;
            if (ignored > 0)
                regions = regions.Where(region => !ignoredPunctuation.Contains(region)).ToList();
        }

        return new ExtractionResult(
            Merge(regions, parameters.MergeDistance)
            .OrderBy(region => region.Bounds.Top)
            .ThenBy(region => region.Bounds.Left)
            .ToList(), ignored)
        {
            IgnoredPunctuation = ignoredPunctuation.ToArray()
        };
    }

    private static HashSet<DetectedRegion> FindPunctuationCircles(IReadOnlyList<DetectedRegion> regions)
    {
        var results = new HashSet<DetectedRegion>();
        // At least two regions are needed, because a ring must sit beside another glyph-sized
        // region.
        if (regions.Count < 2)
            return results;

        var sizes = regions.Select(region => Math.Max(region.Bounds.Width, region.Bounds.Height))
            .OrderBy(size => size)
            .ToArray();
        var glyphScale = sizes[Math.Min(sizes.Length - 1, (int)(sizes.Length * 0.85))];
        // A ring may be at most 35% of the glyph scale on its longer side, but never less than 10
        // pixels.
        var maxCircleScale = Math.Max(10, glyphScale * 0.35);

        foreach (var candidate in regions)
        {
            var b = candidate.Bounds;
            var candidateScale = Math.Max(b.Width, b.Height);
            var aspect = (double)b.Width / b.Height;
            var fill = (double)candidate.PixelArea / (b.Width * b.Height);
            // A candidate needs either an enclosed hole or at most 28% centre fill, a
            // width-to-height ratio between 0.62 and 1.55, and a pixel coverage of its box between
            // 10% and 68%.
            if ((!candidate.HasEnclosedHole && candidate.CenterFillRatio > 0.28) || candidateScale > maxCircleScale
                || aspect < 0.62
                || aspect > 1.55
                || fill < 0.10
                || fill > 0.68)
                continue;

            var centerX = (b.Left + b.Right) / 2d;
            var centerY = (b.Top + b.Bottom) / 2d;
            if (!regions.Any(other =>
            {
                if (ReferenceEquals(other, candidate))
                    return false;
                var o = other.Bounds;
                if (o.Height < glyphScale * 0.55 || o.Width < glyphScale * 0.3)
                    return false;

                // The candidate's centre must lie near the lower right of a tall enough neighbour.
                // For a neighbour with Left 0, Top 0 and size 40x40, x must fall in [22, 58] and y
                // in [-6, 52].
                return centerX >= o.Left + o.Width * 0.55
                    && centerX <= o.Right + o.Width * 0.45
                    && centerY >= o.Top - o.Height * 0.15
                    && centerY <= o.Bottom + o.Height * 0.30;
            }))
                continue;

            results.Add(candidate);
        }

        return results;
    }

    private static double CalculateCenterFillRatio(
        byte[] alphaPixels,
        int imageWidth,
        SKRectI bounds,
        byte threshold)
    {
        // A third is inset from each side, so a 9x9 box samples its central 3x3.
        var insetX = Math.Max(1, bounds.Width / 3);
        var insetY = Math.Max(1, bounds.Height / 3);
        var left = bounds.Left + insetX;
        var right = bounds.Right - insetX;
        var top = bounds.Top + insetY;
        var bottom = bounds.Bottom - insetY;
        // A window that collapses is reported as fully filled.
        if (right <= left || bottom <= top)
            return 1;

        var samples = 0;
        var filled = 0;
        for (var y = top; y < bottom; y++)
        for (var x = left; x < right; x++)
        {
            samples++;
            if (alphaPixels[y * imageWidth + x] >= threshold)
                filled++;
        }

        return samples == 0 ? 1 : (double)filled / samples;
    }

    private static bool HasEnclosedHole(
        byte[] alphaPixels,
        int imageWidth,
        int imageHeight,
        SKRectI bounds,
        byte threshold)
    {
        var width = bounds.Width;
        var height = bounds.Height;
        // A box of 2 pixels or fewer on a side has no interior row or column, so it cannot hold a
        // hole.
        if (width <= 2 || height <= 2)
            return false;

        var exterior = new bool[width * height];
        var pending = new Queue<int>();

        void AddTransparent(int localX, int localY)
        {
            var localIndex = localY * width + localX;
            if (exterior[localIndex])
                return;

            var globalX = bounds.Left + localX;
            var globalY = bounds.Top + localY;
            if (globalX < 0 || globalX >= imageWidth || globalY < 0 || globalY >= imageHeight)
                return;

            if (alphaPixels[globalY * imageWidth + globalX] >= threshold)
                return;

            exterior[localIndex] = true;
            pending.Enqueue(localIndex);
        }

        // Every transparent border pixel of the box seeds the fill of the outside.
        for (var x = 0; x < width; x++)
        {
            AddTransparent(x, 0);
            AddTransparent(x, height - 1);
        }
        for (var y = 1; y < height - 1; y++)
        {
            AddTransparent(0, y);
            AddTransparent(width - 1, y);
        }

        // The background fill uses 4 neighbours, matching the 8-neighbour labelling of the
        // foreground, so a diagonal gap between strokes does not let the outside leak in.
        var offsetsX = new[] { -1, 1, 0, 0 };
        var offsetsY = new[] { 0, 0, -1, 1 };
        while (pending.Count > 0)
        {
            var index = pending.Dequeue();
            var x = index % width;
            var y = index / width;
            for (var direction = 0; direction < 4; direction++)
            {
                var nextX = x + offsetsX[direction];
                var nextY = y + offsetsY[direction];
                if (nextX >= 0 && nextX < width && nextY >= 0 && nextY < height)
                    AddTransparent(nextX, nextY);
            }
        }

        // Any transparent interior pixel the outside fill never reached is enclosed. Opaque pixels
        // in the box act as walls whichever component they belong to.
        for (var y = 1; y < height - 1; y++)
        for (var x = 1; x < width - 1; x++)
        {
            var localIndex = y * width + x;
            var globalIndex = (bounds.Top + y) * imageWidth + bounds.Left + x;
            if (!exterior[localIndex] && alphaPixels[globalIndex] < threshold)
                return true;
        }

        return false;
    }

    private static List<DetectedRegion> Merge(List<DetectedRegion> source, int distance)
    {
        if (source.Count < 2)
            return source;

        var parents = new int[source.Count];
        for (var index = 0; index < parents.Length; index++)
            parents[index] = index;

        // Every pair is compared, which costs O(n²). Regions are joined when the first box, grown
        // by distance on all sides, intersects the second, and the joins chain transitively.
        for (var left = 0; left < source.Count; left++)
        for (var right = left + 1; right < source.Count; right++)
        {
            var leftBounds = source[left].Bounds;
            var rightBounds = source[right].Bounds;
            var expanded = new SKRectI(
                leftBounds.Left - distance,
                leftBounds.Top - distance,
                leftBounds.Right + distance,
                leftBounds.Bottom + distance);
            if (expanded.IntersectsWith(rightBounds))
                Union(parents, left, right);
        }

        var grouped = new Dictionary<int, DetectedRegion>();
        for (var index = 0; index < source.Count; index++)
        {
            var root = FindRoot(parents, index);
            var item = source[index];
            if (!grouped.TryGetValue(root, out var current))
            {
                grouped[root] = item;
                continue;
            }

            var a = current.Bounds;
            var b = item.Bounds;
            // A merged region sums the pixel areas and gets no hole and centre fill 1. Callers
            // sort the returned values, so dictionary order does not matter.
            grouped[root] = new DetectedRegion(
                new SKRectI(
                    Math.Min(a.Left, b.Left),
                    Math.Min(a.Top, b.Top),
                    Math.Max(a.Right, b.Right),
                    Math.Max(a.Bottom, b.Bottom)),
                current.PixelArea + item.PixelArea,
                false,
                1);
        }

        return grouped.Values.ToList();
    }

    private static int FindRoot(int[] parents, int number)
    {
        while (parents[number] != number)
        {
            // Path halving points each visited node at its grandparent, which keeps later lookups
            // short.
            parents[number] = parents[parents[number]];
            number = parents[number];
        }
        return number;
    }

    /// <summary>
    /// 将人工添加的画笔合并进既有区域结果。同一连通笔画同时接触的字框会合并，
    /// 这样手动补漏或勾连统一按画线操作完成，而原始检测算法保持不变。
    /// </summary>
    public static ExtractionResult ApplyManual(
        ExtractionResult result,
        IReadOnlyList<ManualStroke> strokes)
    {
        var regions = result.Regions;
        var parents = Enumerable.Range(0, regions.Count).ToArray();

        // Within each stroke, every region touched by any segment is joined to the first region
        // that stroke touched. A stroke with a single point has no segment and touches nothing.
        foreach (var stroke in strokes)
        {
            int? first = null;
            for (var index = 0; index < regions.Count; index++)
            {
                var box = regions[index].Bounds;
                var touched = false;
                for (var point = 1; point < stroke.Points.Count && !touched; point++)
                    touched = SegmentHits(stroke.Points[point - 1], stroke.Points[point], box, stroke.Radius);
                if (!touched)
                    continue;
                if (first is null)
                    first = index;
                else
                    Union(parents, first.Value, index);
            }
        }

        var grouped = new Dictionary<int, DetectedRegion>();
        for (var index = 0; index < regions.Count; index++)
        {
            var root = FindRoot(parents, index);
            var item = regions[index];
            if (!grouped.TryGetValue(root, out var current))
            {
                grouped[root] = item;
                continue;
            }

            var a = current.Bounds;
            var b = item.Bounds;
            grouped[root] = new DetectedRegion(
                new SKRectI(
                    Math.Min(a.Left, b.Left),
                    Math.Min(a.Top, b.Top),
                    Math.Max(a.Right, b.Right),
                    Math.Max(a.Bottom, b.Bottom)),
                current.PixelArea + item.PixelArea,
                false,
                1);
        }

        // Only Regions is replaced, so the ignored punctuation and its count are carried over
        // unchanged.
        return result with
        {
            Regions = grouped.Values
                .OrderBy(c => c.Bounds.Top)
                .ThenBy(c => c.Bounds.Left)
                .ToArray()
        };
    }

    private static bool SegmentHits(SKPoint a, SKPoint b, SKRectI box, float radius)
    {
        // The segment is parametrised over t from 0 to 1. Each axis narrows [low, high] to the
        // part inside the box grown by radius, which is a square-cornered growth, and the segment
        // hits when some t survives both axes.
        var low = 0f;
        var high = 1f;
        bool Clip(float origin, float delta, float min, float max)
        {
            // A segment nearly parallel to an axis can only hit when its fixed coordinate already
            // lies within that axis's range.
            if (Math.Abs(delta) < 0.0001f)
                return origin >= min && origin <= max;
            var first = (min - origin) / delta;
            var second = (max - origin) / delta;
            if (first > second)
                (first, second) = (second, first);
            low = Math.Max(low, first);
            high = Math.Min(high, second);
            return low <= high;
        }
        // For example, (0,5) to (10,5) against the box (4,0)-(6,10) with radius 0: X narrows t to
        // [0.4, 0.6], and Y passes because 5 lies in [0, 10].
        return Clip(a.X, b.X - a.X, box.Left - radius, box.Right + radius)
            && Clip(a.Y, b.Y - a.Y, box.Top - radius, box.Bottom + radius);
    }

    private static void Union(int[] parents, int first, int second)
    {
        var a = FindRoot(parents, first);
        var b = FindRoot(parents, second);
        if (a != b)
            parents[b] = a;
    }

    /// <summary>
    /// Clears to transparent every 8-connected group of nonzero-alpha pixels with no pixel inside
    /// core, and returns how many pixels were cleared. The image is changed in place, and groups
    /// touching core are kept whole even where they spill into the margin.
    /// </summary>
    public static int CleanPadding(SKBitmap image, SKRectI core)
    {
        var width = image.Width;
        var height = image.Height;
        var visited = new bool[width * height];
        var pending = new Queue<int>();
        var component = new List<int>();
        var removed = 0;

        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var start = y * width + x;
            if (visited[start] || image.GetPixel(x, y).Alpha == 0)
                continue;

            pending.Enqueue(start);
            visited[start] = true;
            component.Clear();
            var touchesCore = false;
            while (pending.Count > 0)
            {
                var index = pending.Dequeue();
                component.Add(index);
                var currentX = index % width;
                var currentY = index / width;
                if (core.Contains(currentX, currentY))
                    touchesCore = true;

                for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var nextX = currentX + dx;
                    var nextY = currentY + dy;
                    if (nextX < 0 || nextY < 0 || nextX >= width || nextY >= height)
                        continue;
                    var nextIndex = nextY * width + nextX;
                    if (visited[nextIndex] || image.GetPixel(nextX, nextY).Alpha == 0)
                        continue;
                    visited[nextIndex] = true;
                    pending.Enqueue(nextIndex);
                }
            }

            if (!touchesCore)
            {
                foreach (var index in component)
                    image.SetPixel(index % width, index / width, SKColors.Transparent);
                removed += component.Count;
            }
        }

        return removed;
    }

    public static SKBitmap CreateCrop(SKBitmap source, DetectedRegion region, int padding)
    {
        // Padding outside 0 to 1000 is rejected, as is a region box that is empty or not fully
        // inside the image.
        if (padding < 0 || padding > 1000)
            throw new ArgumentOutOfRangeException(nameof(padding));
        var b = region.Bounds;
        if (b.Left < 0 || b.Top < 0 || b.Right > source.Width || b.Bottom > source.Height
            || b.Width <= 0 || b.Height <= 0)
            throw new ArgumentException("字框超出原图范围。");
        // The padded box is clipped to the image, so crops at the image edges get less padding on
        // that side.
        var expanded = new SKRectI(
            Math.Max(0, b.Left - padding),
            Math.Max(0, b.Top - padding),
            Math.Min(source.Width, b.Right + padding),
            Math.Min(source.Height, b.Bottom + padding));
        var output = new SKBitmap(expanded.Width, expanded.Height, source.ColorType, source.AlphaType);
        try
        {
            using var canvas = new SKCanvas(output);
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(
                source,
                expanded,
                new SKRect(0, 0, expanded.Width, expanded.Height));
            // Core is the region box in crop coordinates. Strokes of neighbouring glyphs that
            // reach into the padding without touching the box are erased.
            CleanPadding(
                output,
                new SKRectI(
                    b.Left - expanded.Left,
                    b.Top - expanded.Top,
                    b.Right - expanded.Left,
                    b.Bottom - expanded.Top));
            return output;
        }
        catch
        {
            // The bitmap is disposed only on failure, and on success the caller owns it and must
            // dispose it.
            output.Dispose();
            throw;
        }
    }

    public static int Export(
        SKBitmap source,
        IReadOnlyList<DetectedRegion> regions,
        string folder,
        int padding,
        Action<int, int>? progress = null)
    {
        // Files are named by 1-based position in six digits, such as 000001.png, and File.Create
        // overwrites any existing file. Progress reports (done, total) after each save, and files
        // written before an exception stay on disk.
        Directory.CreateDirectory(folder);
        for (var index = 0; index < regions.Count; index++)
        {
            using var crop = CreateCrop(source, regions[index], padding);
            using var image = SKImage.FromBitmap(crop);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var output = File.Create(Path.Combine(folder, $"{index + 1:D6}.png"));
            data.SaveTo(output);
            progress?.Invoke(index + 1, regions.Count);
        }
        return regions.Count;
    }
}

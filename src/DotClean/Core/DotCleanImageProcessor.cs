using SkiaSharp;

namespace DotClean.Core;

public static class DotCleanImageProcessor
{
    /// <summary>
    /// Reads a PNG, JPEG, BMP or WebP image, removes its stray dots and writes the result as a PNG
    /// of the same size to output, replacing any file there. The input file is only read.
    /// </summary>
    public static ProcessingResult Process(string input, string output, ProcessingOptions options)
    {
        using var codec = SKCodec.Create(input) ?? throw new InvalidDataException("无法读取图片：" + Path.GetFileName(input));
        // Decoded unpremultiplied and without colour-space conversion, so every pixel that is not
        // removed is written back with exactly the values the file holds.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var bitmap = SKBitmap.Decode(codec, info) ?? throw new InvalidDataException("无法解码图片：" + Path.GetFileName(input));
        var result = Clean(bitmap.GetPixelSpan(), info.Width, info.Height, options);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Create(output);
        data.SaveTo(stream);
        return result;
    }

    /// <summary>
    /// Cleans tightly packed RGBA pixels in place. Labels are -1 for background, 0 for ink not yet
    /// visited, and otherwise the index of the pixel's 8-connected region in areas.
    /// </summary>
    private static ProcessingResult Clean(Span<byte> pixels, int width, int height, ProcessingOptions options)
    {
        int count = width * height, max = options.MaxFloatingArea;
        var background = options.BackgroundColor;
        int toleranceSquared = options.Tolerance * options.Tolerance;
        var labels = new int[count];
        for (int i = 0; i < count; i++)
        {
            int p = i * 4, r = pixels[p] - background.R, g = pixels[p + 1] - background.G, b = pixels[p + 2] - background.B;
            if (pixels[p + 3] == 0 || r * r + g * g + b * b <= toleranceSquared) labels[i] = -1;
        }

        var areas = new List<int> { 0 };
        var stack = new Stack<int>();
        for (int start = 0; start < count; start++)
        {
            if (labels[start] != 0) continue;
            int label = areas.Count, area = 0;
            labels[start] = label; stack.Push(start);
            while (stack.Count > 0)
            {
                int i = stack.Pop(), x = i % width, y = i / width;
                area++;
                for (int ny = Math.Max(y - 1, 0); ny <= Math.Min(y + 1, height - 1); ny++)
                    for (int nx = Math.Max(x - 1, 0); nx <= Math.Min(x + 1, width - 1); nx++)
                    {
                        int n = ny * width + nx;
                        if (labels[n] == 0) { labels[n] = label; stack.Push(n); }
                    }
            }
            areas.Add(area);
        }

        // Body text is ink of any region larger than the floating limit. For each pixel, row holds
        // the horizontal distance to the nearest body pixel in its own row, capped at reach + 1;
        // NearBody combines it with the vertical offset into a Euclidean distance.
        int reach = options.NeighborProtectionPixels, far = reach + 1;
        var row = new int[count];
        for (int y = 0; y < height; y++)
        {
            int offset = y * width, distance = far;
            for (int x = 0; x < width; x++)
            {
                int label = labels[offset + x];
                distance = label > 0 && areas[label] > max ? 0 : Math.Min(distance + 1, far);
                row[offset + x] = distance;
            }
            distance = far;
            for (int x = width - 1; x >= 0; x--)
            {
                distance = row[offset + x] == 0 ? 0 : Math.Min(distance + 1, far);
                row[offset + x] = Math.Min(row[offset + x], distance);
            }
        }

        var near = new bool[areas.Count];
        var coloured = new int[areas.Count];
        for (int i = 0; i < count; i++)
        {
            int label = labels[i];
            if (label <= 0 || areas[label] > max) continue;
            if (!near[label]) near[label] = NearBody(row, i % width, i / width, width, height, reach);
            if (IsProtectedColour(pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2], options)) coloured[label]++;
        }

        var removed = new bool[areas.Count];
        int regions = 0, removedPixels = 0;
        for (int label = 1; label < areas.Count; label++)
        {
            if (areas[label] > max || near[label] || coloured[label] > 0 && coloured[label] * 100 >= options.ColorRatio * areas[label]) continue;
            removed[label] = true; regions++; removedPixels += areas[label];
        }
        if (regions == 0) return new ProcessingResult(0, 0);

        // default is transparent black (0, 0, 0, 0).
        var fill = options.FillRemovedWithTransparency ? default : background;
        for (int i = 0; i < count; i++)
        {
            if (labels[i] <= 0 || !removed[labels[i]]) continue;
            int p = i * 4;
            pixels[p] = fill.R; pixels[p + 1] = fill.G; pixels[p + 2] = fill.B; pixels[p + 3] = fill.A;
        }
        return new ProcessingResult(regions, removedPixels);
    }

    private static bool NearBody(int[] row, int x, int y, int width, int height, int reach)
    {
        for (int ny = Math.Max(y - reach, 0); ny <= Math.Min(y + reach, height - 1); ny++)
        {
            int dx = row[ny * width + x], dy = ny - y;
            if (dx * dx + dy * dy <= reach * reach) return true;
        }
        return false;
    }

    /// <summary>
    /// A pixel counts as a protected colour when it is saturated (saturation at least 35 %,
    /// brightness at least 25 %) and its hue falls in a switched-on band: red below 25° or from
    /// 330°, yellow 35°–75°, blue 190°–260°. Greys, black ink and pale paper tones stay below the
    /// saturation limit.
    /// </summary>
    private static bool IsProtectedColour(byte r, byte g, byte b, ProcessingOptions options)
    {
        int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), chroma = max - min;
        if (max < 64 || chroma * 100 < max * 35) return false;
        double hue = max == r ? 60.0 * (g - b) / chroma : max == g ? 60.0 * (b - r) / chroma + 120 : 60.0 * (r - g) / chroma + 240;
        if (hue < 0) hue += 360;
        return options.PreserveRed && (hue < 25 || hue >= 330)
            || options.PreserveYellow && hue >= 35 && hue < 75
            || options.PreserveBlue && hue >= 190 && hue < 260;
    }
}

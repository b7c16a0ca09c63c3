/*
 * Runs a local ONNX text-recognition model on character crops of a page image and turns each
 * result into a suggestion with a score and review warnings. The constructor reads the model and a
 * character dictionary, checks each against a size limit and a fixed SHA-256 hash, and opens one
 * inference session that every call reuses until Dispose. The batch Recognize takes a median
 * region size and labels each region's shape against it. It then crops each region and passes it
 * to the single-crop Recognize, which scales it to a 48-pixel-high tensor, runs the model and
 * decodes the per-step scores. CreateSuggestion then decides whether the text is accepted
 * outright.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Dortebex.AncientBookRestoration.Models;
using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Services;

public sealed class LocalOcrService : IDisposable
{
    private readonly InferenceSession session;
    private readonly string[] dictionary;
    /// <summary>
    /// Hex SHA-256 of the model file; ReadVerified compares it ignoring case, so any change to the
    /// file makes the constructor throw.
    /// </summary>
    internal const string ModelHash = "d9dc333c9c7b042c6dffb8e33d72b6f65c9c1d463d0a3c2f78174fea55e94752";
    internal const string DictionaryHash = "b6a811efc57fd609fd420abb7ca2b45d428b53cc4e408502fa12823da67df66d";

    public LocalOcrService()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "Assets", "Ocr");
        var model = ReadVerified(Path.Combine(directory, "inference.onnx"), ModelHash, 90_000_000);
        var bytes = ReadVerified(Path.Combine(directory, "characters.json"), DictionaryHash, 400_000);
        dictionary = JsonSerializer.Deserialize<string[]>(bytes) ?? throw new InvalidDataException("识别字典无法读取。");
        // The count must equal the model's output width; Recognize checks the same figure again
        // against every output tensor.
        if (dictionary.Length != 18385) throw new InvalidDataException("识别字典与模型不匹配。");
        OrtEnv.Instance().DisableTelemetryEvents();
        // Intra-op threads are half the logical cores clamped to 1..4: 6 cores give 3, 2 give 1,
        // 16 give 4. The options are disposed once the session has been built from them.
        using var options = new SessionOptions { IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4), InterOpNumThreads = 1, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        session = new InferenceSession(model, options);
    }

    internal static byte[] ReadVerified(string path, string hash, long maxBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files above the caller's limit are rejected before reading, which also
        // keeps the length within the int cast below.
        if (stream.Length is < 1 || stream.Length > maxBytes) throw new InvalidDataException("本地识别文件大小异常，请使用完整测试包。");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("本地识别文件校验失败，请使用完整测试包，不要替换模型或字典。");
        return bytes;
    }

    public OcrSuggestion Recognize(SKBitmap crop, string warning = "")
    {
        // A crop more than three times as wide as high is drawn shrunk into a 48x48 square; any
        // other crop keeps its aspect ratio at height 48, e.g. 30x60 gives ceil(30*48/60) = 24
        // columns, capped at 320.
        bool isStrip = crop.Width > crop.Height * 3d;
        int width = isStrip ? 48 : Math.Clamp((int)Math.Ceiling(crop.Width * 48d / crop.Height), 1, 320);
        using var bitmap = new SKBitmap(width, 48, SKColorType.Rgba8888, SKAlphaType.Premul);
        // For strips the longer side is scaled to 40 and centred on white, so 200x50 becomes 40x10
        // inside the 48x48 box; otherwise the image fills the whole width-by-48 bitmap.
        using (var canvas = new SKCanvas(bitmap)) { canvas.Clear(SKColors.White); float ratio = 40f / Math.Max(crop.Width, crop.Height), dw = isStrip ? crop.Width * ratio : width, dh = isStrip ? crop.Height * ratio : 48; using var image = SKImage.FromBitmap(crop); canvas.DrawImage(image, new SKRect((width - dw) / 2, (48 - dh) / 2, (width + dw) / 2, (48 + dh) / 2), new SKSamplingOptions(SKFilterMode.Linear)); }
        // The input is always 320 columns wide. Columns from width up to 320 are never written and
        // stay 0.
        var input = new DenseTensor<float>(new[] { 1, 3, 48, 320 });
        // Non-strip crops take their pixels from ResampleOnWhite, which composites alpha over
        // white itself; strips read the drawn bitmap.
        var rgb = isStrip ? null : ResampleOnWhite(crop, width, 48);
        for (int y = 0; y < 48; y++) for (int x = 0; x < width; x++)
        {
            int i = (y * width + x) * 3;
            var pixel = rgb is null ? bitmap.GetPixel(x, y) : new SKColor(rgb[i], rgb[i + 1], rgb[i + 2]);
            // Each channel maps 0..255 to -1..1 (0 gives -1, 255 gives 1) and is stored in blue,
            // green, red plane order.
            input[0, 0, y, x] = pixel.Blue / 127.5f - 1f; input[0, 1, y, x] = pixel.Green / 127.5f - 1f; input[0, 2, y, x] = pixel.Red / 127.5f - 1f;
        }
        using var output = session.Run(new[] { NamedOnnxValue.CreateFromTensor("x", input) });
        var scores = output.First().AsTensor<float>();
        if (scores.Dimensions.Length != 3 || scores.Dimensions[2] != dictionary.Length) throw new InvalidDataException("本地识别结果格式不匹配。");
        var sb = new StringBuilder(); int previous = -1, kept = 0; float total = 0;
        for (int step = 0; step < scores.Dimensions[1]; step++)
        {
            // Per step the highest-scoring index wins. Index 0 is skipped as a gap, and a repeat
            // of the previous step's index is dropped, so steps 5,5,0,5 yield two characters.
            int best = 0; var bestValue = float.MinValue;
            for (int n = 0; n < dictionary.Length; n++) if (scores[0, step, n] > bestValue) { bestValue = scores[0, step, n]; best = n; }
            if (best != 0 && best != previous) { sb.Append(dictionary[best]); total += bestValue; kept++; }
            previous = best;
        }
        // The score is the mean winning value of the kept characters, or 0 when none were kept.
        return CreateSuggestion(sb.ToString(), kept == 0 ? 0 : total / kept, warning);
    }

    /// <summary>
    /// Resizes with a two-pass tent filter. It works horizontally over every source row into an
    /// intermediate buffer, then vertically over that buffer, rounding half up after each pass.
    /// </summary>
    private static byte[] ResampleOnWhite(SKBitmap source, int width, int height)
    {
        static byte Round(double value) => (byte)Math.Clamp((int)Math.Floor(value + .5), 0, 255);
        var xp = SamplingWeights(source.Width, width);
        var yp = SamplingWeights(source.Height, height);
        var rows = new byte[checked(source.Height * width * 3)];
        for (int y = 0; y < source.Height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double r = 0, g = 0, b = 0;
                foreach (var (sourceX, weight) in xp[x])
                {
                    var pixel = source.GetPixel(sourceX, y);
                    byte alpha = pixel.Alpha;
                    // Compositing over white is integer maths truncated before weighting: alpha 0
                    // gives (65025+127)/255 = 255, and alpha 255 with red 100 gives
                    // (25500+127)/255 = 100.
                    r += (pixel.Red * alpha + 255 * (255 - alpha) + 127) / 255 * weight;
                    g += (pixel.Green * alpha + 255 * (255 - alpha) + 127) / 255 * weight;
                    b += (pixel.Blue * alpha + 255 * (255 - alpha) + 127) / 255 * weight;
                }
                int o = (y * width + x) * 3;
                rows[o] = Round(r); rows[o + 1] = Round(g); rows[o + 2] = Round(b);
            }
        }
        var result = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width * 3; x++)
            {
                double value = 0;
                foreach (var (sourceY, weight) in yp[y]) value += rows[sourceY * width * 3 + x] * weight;
                result[y * width * 3 + x] = Round(value);
            }
        return result;
    }

    internal static OcrSuggestion CreateSuggestion(string text, float score, string warning)
    {
        bool isSingle = CharacterNaming.IsSingleHanCharacter(text);
        bool hadWarning = warning.Length > 0;
        if (!isSingle) warning += (warning.Length == 0 ? "" : "；") + "未识别为单汉字";
        if (score < .95f) warning += (warning.Length == 0 ? "" : "；") + "分数偏低，请校对";
        // Text is accepted only for a single Han character scoring at least 0.9 with no incoming
        // shape warning; a score of 0.92 is accepted yet still carries the below-0.95 warning.
        return new(text, score, isSingle && score >= .9f && !hadWarning ? text : "", warning);
    }

    public static string CheckShape(DetectedRegion region, double typical)
    {
        int w = region.Bounds.Width, h = region.Bounds.Height;
        // Thresholds are relative to the typical size. With a typical size of 40, a width under 26 counts
        // as a fragment, and a side over 66 counts as merged characters in the next check.
        if (w < h * .5 || h < w * .35 || Math.Max(w, h) < typical * .6 || w < typical * .65 || (double)w * h < typical * typical * .45) return "疑似独立笔画/局部字";
        // The fragment test runs first, so an 80x20 box at typical 40 is labelled a fragment (20 <
        // 80*0.35) rather than merged characters.
        if (h > typical * 1.65 || w > typical * 1.65) return "疑似多字连框";
        return "";
    }

    public List<OcrSuggestion> Recognize(SKBitmap source, IReadOnlyList<DetectedRegion> regions, int padding, IProgress<int>? progress = null, CancellationToken cancellation = default)
    {
        // Typical size is the upper median of each region's longer side: sides 30, 40, 50, 60 give
        // sizes[2] = 50; with no regions it is 1.
        var sizes = regions.Select(x => Math.Max(x.Bounds.Width, x.Bounds.Height)).OrderBy(x => x).ToArray(); int typical = sizes.Length == 0 ? 1 : sizes[sizes.Length / 2];
        var results = new List<OcrSuggestion>();
        // Cancellation is checked before and after each region, each crop is disposed after use,
        // and progress reports the count of finished regions, starting at 1.
        for (int i = 0; i < regions.Count; i++) { cancellation.ThrowIfCancellationRequested(); using var crop = CharacterExtractor.CreateCrop(source, regions[i], padding); results.Add(Recognize(crop, CheckShape(regions[i], typical))); cancellation.ThrowIfCancellationRequested(); progress?.Report(i + 1); }
        return results;
    }
    public void Dispose() => session.Dispose();

    internal static (int Index, double Weight)[][] SamplingWeights(int source, int target)
    {
        // Tent-filter weights per target index; the radius is the source-to-target ratio but at
        // least 1, so enlarging still blends neighbouring source pixels.
        var ranges = new (int Index, double Weight)[target][]; double ratio = (double)source / target, radius = Math.Max(1, ratio);
        for (int t = 0; t < target; t++)
        {
            double center = (t + .5) * ratio; int from = Math.Max(0, (int)(center - radius + .5)), to = Math.Min(source, (int)(center + radius + .5));
            // With source 96 and target 48, ratio and radius are 2; target 0 centres at 1 and
            // covers sources 0..2 with weights 0.75, 0.75, 0.25.
            var values = new List<(int, double)>(); double sum = 0; for (int s = from; s < to; s++) { double weight = Math.Max(0, 1 - Math.Abs((s + .5 - center) / radius)); values.Add((s, weight)); sum += weight; }
            // Dividing by the sum normalises each target's weights to 1, so the example becomes
            // about 0.43, 0.43, 0.14.
            ranges[t] = values.Select(x => (x.Item1, x.Item2 / sum)).ToArray();
        }
        return ranges;
    }
}

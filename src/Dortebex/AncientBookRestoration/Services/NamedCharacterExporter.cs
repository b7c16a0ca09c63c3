/*
 * Saves each selected character region of a source bitmap as its own PNG, then writes a JSON
 * proofreading record that ties every export to its file name, OCR text, score, warning and
 * bounds. All names and readings are validated first, so bad input fails before any file is
 * written. Cancellation is checked before each crop, and existing files are never overwritten.
 */
using System.Text.Json;
using Dortebex.AncientBookRestoration.Models;
using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Services;

public static class NamedCharacterExporter
{
    public static CharacterExportReceipt Export(
SKBitmap source,IReadOnlyList<NamedCharacterExport> exports,string directory,int padding,
IProgress<int>? progress=null,CancellationToken cancellationToken=default)
    {
        var names=exports.Select(x=>CharacterNaming.ValidateName(x.Name)).ToArray();
        var readings=exports.Select(x=>CharacterNaming.ValidatePinyin(x.Pinyin)).ToArray();
        // A reading without a character name is rejected, because nameless exports are named by
        // their number alone.
        for(var i=0;i<exports.Count;i++)
            if(names[i].Length==0&&readings[i].Length!=0)throw new ArgumentException("字名留空时不能单独填写拼音；请填写汉字，或同时清空拼音按编号导出。");
        if(padding is<0 or>1000)throw new ArgumentOutOfRangeException(nameof(padding));
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(directory);
        var files=new List<string>();
        for(var index=0;index<exports.Count;index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var crop=CharacterExtractor.CreateCrop(source,exports[index].Region,padding);
            using var image=SKImage.FromBitmap(crop);
            using var data=image.Encode(SKEncodedImageFormat.Png,100);
            // Example: unnamed export 42 becomes "待标注_000042". A name with a non-empty reading is
            // joined as name-reading.
            var baseName=names[index].Length==0
                ?"待标注_"+exports[index].Number.ToString("D6")
                :names[index]+(readings[index].Length==0?"":"-"+readings[index]);
            var attempt=1;
            string path;
            FileStream stream;
            // The first try uses the bare name, and later tries append _2, _3 and so on. An
            // IOException counts as a clash only if something now exists at that path; otherwise
            // it propagates. The loop gives up after 100000 tries.
            while(true)
            {
                path=Path.Combine(directory,baseName+(attempt==1?"":"_"+attempt)+".png");
                try{stream=new(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);break;}
                catch(IOException) when(File.Exists(path)||Directory.Exists(path)){if(++attempt>100000)throw new IOException("同名字形过多，请选择新的导出目录。");}
            }
            using(stream)data.SaveTo(stream);
            files.Add(Path.GetFileName(path));
            progress?.Report(index+1);
        }
        // The GUID keeps records from separate runs in one directory apart. Record entries match
        // the files by index.
        var recordPath=Path.Combine(directory,$"校对记录_{Guid.NewGuid():N}.json");
        using(var stream=new FileStream(recordPath,FileMode.CreateNew))
            JsonSerializer.Serialize(stream,exports.Select((x,i)=>new{编号=x.Number,汉字=names[i],拼音=readings[i],图形=files[i],原OCR=x.OcrText,置信度=x.Score,提示=x.Warning,位置=new{x=x.Region.Bounds.Left,y=x.Region.Bounds.Top,宽=x.Region.Bounds.Width,高=x.Region.Bounds.Height}}),new JsonSerializerOptions{WriteIndented=true});
        return new(files.Count,files);
    }
}

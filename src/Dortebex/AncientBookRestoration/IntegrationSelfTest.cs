/*
 * Runs end-to-end checks of the floating-dot cleaner against images it draws itself. Run paints a
 * small PNG and processes it twice with different options. It checks pixels, size and that the
 * input is untouched, checks that a second unique-named output does not reuse the first path, and
 * confirms that a member client with no login is not entitled. RunPhotoshopAsync does a round trip
 * through PhotoshopBridge: it creates a test document, exports it, cleans the export and imports
 * the result. It then verifies layer bounds and undo, and closes the test document.
 */
using DotClean.Core;
using Dortebex.AncientBookRestoration.Views;
using Seltetix.MemberClient;
using SkiaSharp;
namespace Dortebex.AncientBookRestoration;
internal static class IntegrationSelfTest
{
    internal static void Run()
    {
        var dir=Path.GetFullPath("BY/验收/V1.4.1");Directory.CreateDirectory(dir);
        var input=Path.Combine(dir,"input.png");var output=Path.Combine(dir,"output.png");
        // Canvas layout: a 10x10 black block at x 15..24, y 10..19; a diagonal pair at (2,2) and
        // (3,3); a lone dot at (13,15), two columns left of the block; a red dot at (35,2);
        // everything else transparent.
        using(var bmp=new SKBitmap(40,30,false)){bmp.Erase(SKColors.Transparent);
        for(int y=10;y<20;y++)for(int x=15;x<25;x++)bmp.SetPixel(x,y,SKColors.Black);
        bmp.SetPixel(2,2,SKColors.Black);bmp.SetPixel(3,3,SKColors.Black);bmp.SetPixel(13,15,SKColors.Black);bmp.SetPixel(35,2,SKColors.Red);
        using var image=SKImage.FromBitmap(bmp);using var data=image.Encode(SKEncodedImageFormat.Png,100);using var f=File.Create(input);data.SaveTo(f);}
        var before=File.ReadAllBytes(input);
        var options=new ProcessingOptions(2,DotCleanColor.White,20,true,false,false,35,2,true);
        var result=DotCleanImageProcessor.Process(input,output,options);
        // Only the diagonal pair may go: joined through 8-neighbour adjacency it counts as one
        // region of 2 pixels. The lone dot near the block, the red dot and the block itself must
        // survive.
        if(result.RemovedRegions!=1||result.RemovedPixels!=2)throw new Exception("8 邻域或面积边界错误");
        using(var o=SKBitmap.Decode(output)){
        if(o.GetPixel(2,2).Alpha!=0||o.GetPixel(13,15).Alpha==0||o.GetPixel(35,2).Red!=255||o.GetPixel(20,15).Alpha==0)throw new Exception("正文或保护色不正确");
        if(o.Width!=40||o.Height!=30)throw new Exception("尺寸改变");
        }
        if(!before.SequenceEqual(File.ReadAllBytes(input)))throw new Exception("输入被修改");
        // With MaxFloatingArea 1, the pair must now stay, because as one 8-connected region its
        // area of 2 is over the limit. If it were split into two 1-pixel regions, (2,2) would be
        // removed and the check below would fail.
        DotCleanImageProcessor.Process(input,output,options with{MaxFloatingArea=1,NeighborProtectionPixels=0,PreserveRed=false});
        using(var o=SKBitmap.Decode(output)){if(o.GetPixel(2,2).Alpha==0)throw new Exception("斜向连通误拆分");}
        // Two calls with the same folder and suffix must return different paths, so a second run
        // does not overwrite the first output.
        var first=DotCleanPanel.ProcessUnique(input,dir,"_unique",options);
        var second=DotCleanPanel.ProcessUnique(input,dir,"_unique",options);
        if(first==second)throw new Exception("重名输出覆盖");
        // A fresh random product code means no cache entry exists under it, so with no login
        // RestoreAsync must not report entitlement.
        using var client=new SeltetixMemberClient(new SeltetixMemberOptions{ProductCode="SELTETIX_GUEST_TEST_"+Guid.NewGuid().ToString("N")},null);
        if(client.RestoreAsync().GetAwaiter().GetResult().IsEntitled)throw new Exception("未登录不应放行");
        File.WriteAllText(Path.Combine(dir,"result.txt"),"PASS: 8-neighbor, area boundary, protected color, neighbor distance, transparency, dimensions, source unchanged, unique output, guest denied");
        Console.WriteLine("INTEGRATION_SELF_TEST_OK");
    }
    internal static async Task RunPhotoshopAsync()
    {
        var dir=Path.GetFullPath("BY/验收/V1.4.1");Directory.CreateDirectory(dir);
        var bridge=new Services.PhotoshopBridge();
        var input=Path.Combine(dir,"ps-input.png");var output=Path.Combine(dir,"ps-output.png");
        // The script draws a 20x20 black square spanning (20,10)-(40,30) and a 2x2 dot at
        // (2,2)-(4,4) on a transparent 60x40 document. The document's name carries the prefix the
        // finally block looks for.
        const string create="var seltetixTestDoc=app.documents.add(60,40,72,'SELTETIX_CLEAN_TEST_'+new Date().getTime(),NewDocumentMode.RGB,DocumentFill.TRANSPARENT);var seltetixColor=new SolidColor();seltetixColor.rgb.red=0;seltetixColor.rgb.green=0;seltetixColor.rgb.blue=0;seltetixTestDoc.selection.select([[20,10],[40,10],[40,30],[20,30]]);seltetixTestDoc.selection.fill(seltetixColor);seltetixTestDoc.selection.select([[2,2],[4,2],[4,4],[2,4]]);seltetixTestDoc.selection.fill(seltetixColor);seltetixTestDoc.selection.deselect();'OK|created';";
        await bridge.ExecuteAsync("Photoshop.Application",create);
        try{
        var export=await bridge.ExecuteAsync("Photoshop.Application",Services.PhotoshopBridge.CleanScript("export","",input,"剔除游离点"));
        if(!export.StartsWith("OK|"))throw new Exception(export);
        DotCleanImageProcessor.Process(input,output,new ProcessingOptions(4,DotCleanColor.White,20,false,false,false,35,0,true));
        // The export reply has the form OK|value; export[3..] strips the OK| prefix and hands the
        // rest to the import script.
        var import=await bridge.ExecuteAsync("Photoshop.Application",Services.PhotoshopBridge.CleanScript("import",export[3..],output,"剔除游离点"));
        if(!import.StartsWith("OK|"))throw new Exception(import);
        // After import the document must hold two layers with the second one hidden. The active
        // layer's bounds must equal the big square alone, which means the 2x2 dot was cleaned.
        // Stepping history back one state must then leave a single visible layer.
        var verify=await bridge.ExecuteAsync("Photoshop.Application","var seltetixD=app.activeDocument;var seltetixB=seltetixD.activeLayer.bounds; if(seltetixD.layers.length!=2||seltetixD.layers[1].visible||seltetixB[0].as('px')!=20||seltetixB[1].as('px')!=10||seltetixB[2].as('px')!=40||seltetixB[3].as('px')!=30)throw new Error('CLEAN_VERIFY_FAILED'); seltetixD.activeHistoryState=seltetixD.historyStates[seltetixD.historyStates.length-2];if(seltetixD.layers.length!=1||!seltetixD.activeLayer.visible)throw new Error('UNDO_FAILED');'OK|pixels-position-and-undo';");
        File.WriteAllText(Path.Combine(dir,"ps-result.txt"),verify);Console.WriteLine(verify);
        }finally{await bridge.ExecuteAsync("Photoshop.Application","if(app.documents.length>0 && /^SELTETIX_CLEAN_TEST_/.test(app.activeDocument.name))app.activeDocument.close(SaveOptions.DONOTSAVECHANGES);'OK';");}
    }
}

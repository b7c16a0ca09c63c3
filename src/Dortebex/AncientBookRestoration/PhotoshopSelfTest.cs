/*
 * Runs an end-to-end check of the Photoshop replacement flow and logs each script's reply to
 * photoshop-test.txt in the output folder. It draws a small glyph PNG and builds a test document
 * with two black rectangles. Each replacement goes through a capture call, whose returned token
 * feeds the replace call. It then checks the resulting layer structure, the placement bounds, the
 * masked pixels and undo. It also checks that a wrong active document, a missing file and a
 * corrupt file are each rejected without changing layers, and that a layer's existing mask
 * survives. A finally block closes the test documents and reactivates the user's previous
 * document.
 */
using System.Text.Json;
using Dortebex.AncientBookRestoration.Services;
using SkiaSharp;

namespace Dortebex.AncientBookRestoration;

internal static class PhotoshopSelfTest {
    public static async Task Run(string output) {
        Directory.CreateDirectory(output);
        // The log is overwritten at the start of each run; every later script result is appended
        // to it.
        string log = Path.Combine(output, "photoshop-test.txt"); File.WriteAllText(log, "Photoshop integration test\n");
        string png = Path.Combine(output, "大-da.png");
        // The glyph is a transparent 80x100 bitmap with one black 20x80 bar at x 20..40, y 10..90,
        // so the ink's bounds sit inside the transparent canvas.
        using (var bitmap = new SKBitmap(80, 100, false)) {
            bitmap.Erase(SKColors.Transparent);
            using var canvas = new SKCanvas(bitmap);
            using var paint = new SKPaint { Color = SKColors.Black };
            canvas.DrawRect(20, 10, 20, 80, paint);
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = File.Create(png);
            data.SaveTo(stream);
        }

        var bridge = new PhotoshopBridge();
        string initial = await bridge.ExecuteAsync("Photoshop.Application", "app.documents.length ? app.activeDocument.id : 0;");
        // The script returns 0 when no document is open, and a previousId of 0 skips the final
        // reactivation. int.Parse throws if the reply is not an integer.
        int previousId = int.Parse(initial);
        // A GUID in "N" form gives a 32-hex-digit suffix, so the name lookups in setup only match
        // documents this run created.
        string testName = "SELTETIX_TEMP_" + Guid.NewGuid().ToString("N");
        // JsonSerializer.Serialize turns each name into a quoted string literal that can be
        // embedded directly in the script.
        string setup = "var SELTETIX_testDoc=null; var SELTETIX_testOther=null; for(var i=0;i<app.documents.length;i++){if(app.documents[i].name==" + JsonSerializer.Serialize(testName) + ") SELTETIX_testDoc=app.documents[i]; if(app.documents[i].name==" + JsonSerializer.Serialize(testName + "_OTHER") + ") SELTETIX_testOther=app.documents[i];} var SELTETIX_testSource=null; if(SELTETIX_testDoc){for(var i=0;i<SELTETIX_testDoc.artLayers.length;i++){if(SELTETIX_testDoc.artLayers[i].name=='SELTETIX_SOURCE'){SELTETIX_testSource=SELTETIX_testDoc.artLayers[i];break;}}}";
        // Every script is prefixed with the setup lookup so each call re-finds the test documents
        // and source layer by name, because variables from one ExecuteAsync call are not relied on
        // in the next. The SELTETIX_TEMP_TEST and SELTETIX_TEMP_OTHER placeholders are swapped for the
        // per-run GUID names.
        async Task<string> Js(string script) { string resultValue = await bridge.ExecuteAsync("Photoshop.Application", setup + script.Replace("SELTETIX_TEMP_TEST", testName).Replace("SELTETIX_TEMP_OTHER", testName + "_OTHER")); File.AppendAllText(log, resultValue + "\n"); return resultValue; }
        // The token starts as a random value and is replaced by the one returned from each
        // capture.
        string token = Guid.NewGuid().ToString("N");
        try {
            // The fixture fills 30..70 x 40..100 and 130..170 x 40..100 with black on the renamed
            // base layer. It then selects 20..80 x 30..110, which encloses only the first
            // rectangle, so the second acts as neighbouring ink that must survive.
            await Js("var SELTETIX_testPrevious = app.documents.length ? app.activeDocument : null; var SELTETIX_testDoc = app.documents.add(300,300,72,'SELTETIX_TEMP_TEST',NewDocumentMode.RGB,DocumentFill.TRANSPARENT); var SELTETIX_testSource=SELTETIX_testDoc.activeLayer; SELTETIX_testSource.name='SELTETIX_SOURCE'; var SELTETIX_testBlack=new SolidColor(); SELTETIX_testBlack.rgb.red=0; SELTETIX_testBlack.rgb.green=0; SELTETIX_testBlack.rgb.blue=0; SELTETIX_testDoc.selection.select([[30,40],[70,40],[70,100],[30,100]]); SELTETIX_testDoc.selection.fill(SELTETIX_testBlack); SELTETIX_testDoc.selection.select([[130,40],[170,40],[170,100],[130,100]]); SELTETIX_testDoc.selection.fill(SELTETIX_testBlack); SELTETIX_testDoc.selection.select([[20,30],[80,30],[80,110],[20,110]]); 'FIXTURE_READY';");
            string capture = await Js(PhotoshopBridge.Script("capture", token, null));
            // The capture reply is '|'-separated and the token is its second field; a reply
            // without '|' throws here.
            token = capture.Split('|')[1];
            await Js(PhotoshopBridge.Script("replace", token, png));
            // The expected placed bounds of 42.5,40 to 57.5,100 are the 80x100 glyph, whose ink
            // spans x 20..40, fitted into the 60-pixel-high selection 30,40 to 70,100. Scaling is
            // 0.75, so the 20-pixel-wide ink becomes 15 pixels wide, centred on x 50.
            // The source right edge must still be 170, which shows the second fixture rectangle
            // was left untouched.
            await Js("if(SELTETIX_testDoc.layerSets.length!=1 || SELTETIX_testDoc.layers.length!=2 || SELTETIX_testDoc.layers[0].name!='替换字') throw new Error('layer structure'); if(SELTETIX_testDoc.activeLayer.id!=SELTETIX_testSource.id) throw new Error('source not reselected'); var SELTETIX_testPlaced=SELTETIX_testDoc.layerSets[0].artLayers[0]; if(SELTETIX_testPlaced.kind!=LayerKind.SMARTOBJECT) throw new Error('placed layer is not smart object'); var SELTETIX_testRaw=SELTETIX_testPlaced.bounds; var SELTETIX_testBounds=[SELTETIX_testRaw[0].as('px'),SELTETIX_testRaw[1].as('px'),SELTETIX_testRaw[2].as('px'),SELTETIX_testRaw[3].as('px')]; if(Math.abs(SELTETIX_testBounds[0]-42.5)>1 || Math.abs(SELTETIX_testBounds[1]-40)>1 || Math.abs(SELTETIX_testBounds[2]-57.5)>1 || Math.abs(SELTETIX_testBounds[3]-100)>1) throw new Error('selection alignment '+SELTETIX_testBounds); if(SELTETIX_testSource.bounds[2].as('px')!=170) throw new Error('source pixels changed'); var SELTETIX_selectionRaw=SELTETIX_testDoc.selection.bounds; var SELTETIX_selectionBounds=[SELTETIX_selectionRaw[0].as('px'),SELTETIX_selectionRaw[1].as('px'),SELTETIX_selectionRaw[2].as('px'),SELTETIX_selectionRaw[3].as('px')]; if(SELTETIX_selectionBounds.join(',')!='30,40,70,100') throw new Error('selection not restored '+SELTETIX_selectionBounds); 'REPLACEMENT_OK|'+SELTETIX_testBounds.join(',');");
            string composite = Path.Combine(output, "replacement-composite.png");
            // The duplicate is closed without saving inside finally, and the test document is made
            // active again, so later scripts still act on it even if saveAs throws.
            await Js("var temp=SELTETIX_testDoc.duplicate('SELTETIX_COMPOSITE',true); try { temp.saveAs(new File(" + JsonSerializer.Serialize(composite) + "),new PNGSaveOptions(),true,Extension.LOWERCASE); } finally { temp.close(SaveOptions.DONOTSAVECHANGES); app.activeDocument=SELTETIX_testDoc; } 'COMPOSITE_SAVED';");
            using (var result = SKBitmap.Decode(composite)) {
                // (35,60) lies in the old rectangle but left of the placed ink at 42.5..57.5, so
                // it must be transparent. (50,60) lies in the placed ink and must be opaque.
                // (140,60) lies in the second rectangle and must stay opaque.
                if (result.GetPixel(35, 60).Alpha != 0 || result.GetPixel(50, 60).Alpha == 0 || result.GetPixel(140, 60).Alpha == 0) throw new Exception("Old ink masking or neighboring ink preservation failed.");
                File.AppendAllText(log, "MASK_AND_NEIGHBOR_PIXELS_OK\n");
            }
            // Stepping to the second-to-last history state undoes exactly one step, so the whole
            // replacement must be recorded as a single history state to return to one layer and no
            // groups.
            await Js("SELTETIX_testDoc.activeHistoryState=SELTETIX_testDoc.historyStates[SELTETIX_testDoc.historyStates.length-2]; if(SELTETIX_testDoc.layers.length!=1 || SELTETIX_testDoc.layerSets.length!=0) throw new Error('undo failed'); 'UNDO_OK';");
            // A new capture is taken for the test document before each later replace attempt.
            capture = await Js(PhotoshopBridge.Script("capture", token, null)); token = capture.Split('|')[1];
            // The other document becomes active with the same selection, so the next replace,
            // holding a token captured on the test document, must throw.
            await Js("var SELTETIX_testOther=app.documents.add(300,300,72,'SELTETIX_TEMP_OTHER',NewDocumentMode.RGB,DocumentFill.TRANSPARENT); SELTETIX_testOther.selection.select([[20,30],[80,30],[80,110],[20,110]]); 'OTHER_DOCUMENT';");
            bool rejected = false;
            // Any exception from the script counts as rejection; its message is logged.
            try { await Js(PhotoshopBridge.Script("replace", token, png)); } catch (Exception error) { rejected = true; File.AppendAllText(log, "WRONG_DOCUMENT_REJECTED|" + error.Message + "\n"); }
            if (!rejected) throw new Exception("Wrong document was accepted.");
            await Js("SELTETIX_testOther.close(SaveOptions.DONOTSAVECHANGES); SELTETIX_testOther=null; app.activeDocument=SELTETIX_testDoc; 'RESTORED_TEST';");
            capture = await Js(PhotoshopBridge.Script("capture", token, null)); token = capture.Split('|')[1];
            rejected = false;
            try { await Js(PhotoshopBridge.Script("replace", token, Path.Combine(output, "missing.png"))); } catch (Exception error) { rejected = true; File.AppendAllText(log, "MISSING_REJECTED|" + error.Message + "\n"); }
            if (!rejected) throw new Exception("Missing file was accepted.");
            // A failed replace must leave the test document with its single source layer.
            await Js("if(SELTETIX_testDoc.layers.length!=1) throw new Error('failure changed layers'); 'FAILURE_PRESERVES_TARGET';");
            // The file has a .png name but text content, so the failure comes from loading the
            // image rather than from a missing path.
            string corrupt = Path.Combine(output, "corrupt.png"); File.WriteAllText(corrupt, "not a PNG");
            capture = await Js(PhotoshopBridge.Script("capture", token, null)); token = capture.Split('|')[1];
            rejected = false;
            try { await Js(PhotoshopBridge.Script("replace", token, corrupt)); } catch (Exception error) { rejected = true; File.AppendAllText(log, "CORRUPT_REJECTED|" + error.Message + "\n"); }
            if (!rejected) throw new Exception("Corrupt file accepted.");
            await Js("if(SELTETIX_testDoc.layers.length!=1 || SELTETIX_testDoc.layerSets.length!=0) throw new Error('rollback failed'); 'TRANSACTION_ROLLBACK_OK';");
            // Adds a user mask to the source layer through an action descriptor and restores the
            // selection, so the next replace has to work on a layer that already has a mask.
            await Js("app.activeDocument=SELTETIX_testDoc; SELTETIX_testDoc.activeLayer=SELTETIX_testSource; var desc=new ActionDescriptor(); desc.putClass(charIDToTypeID('Nw  '),charIDToTypeID('Chnl')); var ref=new ActionReference(); ref.putEnumerated(charIDToTypeID('Chnl'),charIDToTypeID('Chnl'),charIDToTypeID('Msk ')); desc.putReference(charIDToTypeID('At  '),ref); desc.putEnumerated(charIDToTypeID('Usng'),charIDToTypeID('UsrM'),charIDToTypeID('RvlA')); executeAction(charIDToTypeID('Mk  '),desc,DialogModes.NO); SELTETIX_testDoc.selection.select([[20,30],[80,30],[80,110],[20,110]]); 'EXISTING_MASK_READY';");
            capture = await Js(PhotoshopBridge.Script("capture", token, null)); token = capture.Split('|')[1];
            await Js(PhotoshopBridge.Script("replace", token, png));
            // executeActionGet on the target layer reads hasUserMask, confirming that the earlier
            // mask was not removed or replaced by the new one.
            await Js("SELTETIX_testDoc.activeLayer=SELTETIX_testSource; var ref=new ActionReference(); ref.putEnumerated(charIDToTypeID('Lyr '),charIDToTypeID('Ordn'),charIDToTypeID('Trgt')); var desc=executeActionGet(ref); if(!desc.getBoolean(stringIDToTypeID('hasUserMask'))) throw new Error('existing mask lost'); if(SELTETIX_testDoc.activeLayer.id!=SELTETIX_testSource.id) throw new Error('source not reselected after existing mask'); if(SELTETIX_testDoc.layers[0].name!='替换字' || SELTETIX_testDoc.layerSets[0].artLayers[0].kind!=LayerKind.SMARTOBJECT) throw new Error('existing mask replacement structure'); 'EXISTING_MASK_PRESERVED';");
            File.AppendAllText(log, "PS_TEST_OK\n");
        } finally {
            // The typeof checks keep cleanup from throwing when SELTETIX_testOther or
            // SELTETIX_testPrevious was never defined, for example when the fixture step failed.
            await Js("if(typeof SELTETIX_testOther!='undefined' && SELTETIX_testOther!=null) SELTETIX_testOther.close(SaveOptions.DONOTSAVECHANGES); if(SELTETIX_testDoc!=null) SELTETIX_testDoc.close(SaveOptions.DONOTSAVECHANGES); if(typeof SELTETIX_testPrevious!='undefined' && SELTETIX_testPrevious!=null) app.activeDocument=SELTETIX_testPrevious; 'TEST_CLEANUP_OK';");
            // This goes through the bridge directly, so it gets no setup prefix and is not logged.
            // The previously active document is matched by id.
            if (previousId != 0) await bridge.ExecuteAsync("Photoshop.Application", "for(var i=0;i<app.documents.length;i++) if(app.documents[i].id==" + previousId + ") app.activeDocument=app.documents[i]; 'PREVIOUS_RESTORED';");
        }
    }
}

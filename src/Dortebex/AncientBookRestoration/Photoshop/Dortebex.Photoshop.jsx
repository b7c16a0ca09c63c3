// ExtendScript (ES3) evaluated through DoJavaScript / "do javascript": the value of the appended
// SELTETIX_Run(...) call is the reply, and a reply starting with "ERROR|" is a failure message.
var SELTETIX_Work = null, SELTETIX_Failure = null;

function SELTETIX_Run(command, token, path) {
    return SELTETIX_Call(function () {
        if (command == "probe") return "OK|" + app.version;
        if (command == "capture") return SELTETIX_Capture(token);
        if (command == "replace") return SELTETIX_Replace(token, path);
        throw new Error("未知命令：" + command);
    });
}

// Runs one command in pixel units with dialogs off, restoring both settings, and turns any error
// into the ERROR| reply.
function SELTETIX_Call(work) {
    var units = app.preferences.rulerUnits, dialogs = app.displayDialogs;
    try {
        app.preferences.rulerUnits = Units.PIXELS;
        app.displayDialogs = DialogModes.NO;
        return work();
    } catch (e) {
        return "ERROR|" + (e.message || e);
    } finally {
        app.preferences.rulerUnits = units;
        app.displayDialogs = dialogs;
    }
}

// Targets outlive one script run only as Photoshop custom options (kept until Photoshop quits).
function SELTETIX_Save(key, values) {
    var desc = new ActionDescriptor();
    desc.putString(stringIDToTypeID("seltetixTarget"), values.join("|"));
    app.putCustomOptions(key, desc, false);
}

function SELTETIX_Load(key, token, message) {
    var values = [];
    try { values = app.getCustomOptions(key).getString(stringIDToTypeID("seltetixTarget")).split("|"); } catch (e) {}
    if (!token || values[0] != token) throw new Error(message);
    return values;
}

function SELTETIX_SelectLayer(id) {
    var desc = new ActionDescriptor(), ref = new ActionReference();
    ref.putIdentifier(charIDToTypeID("Lyr "), Number(id));
    desc.putReference(charIDToTypeID("null"), ref);
    desc.putBoolean(charIDToTypeID("MkVs"), false);
    try { executeAction(charIDToTypeID("slct"), desc, DialogModes.NO); }
    catch (e) { throw new Error("读取时的图层已不存在，请重新读取。"); }
    return app.activeDocument.activeLayer;
}

function SELTETIX_Bounds(bounds) {
    return [bounds[0].as("px"), bounds[1].as("px"), bounds[2].as("px"), bounds[3].as("px")];
}

// Runs work as one history state of doc. The failure is caught inside the suspended code, so the
// partial work is committed as that one state and stepping back over it undoes all of it.
function SELTETIX_History(doc, name, work) {
    var count = doc.historyStates.length;
    SELTETIX_Work = work; SELTETIX_Failure = null;
    try { doc.suspendHistory(name, "try { SELTETIX_Work(); } catch (e) { SELTETIX_Failure = e; }"); }
    catch (e) { SELTETIX_Failure = e; }
    if (SELTETIX_Failure) {
        app.activeDocument = doc;
        if (doc.historyStates.length > count) doc.activeHistoryState = doc.historyStates[count - 1];
        throw SELTETIX_Failure;
    }
}

function SELTETIX_Capture(token) {
    if (!app.documents.length) throw new Error("请先在 Photoshop 中打开文档。");
    var doc = app.activeDocument, layer = doc.activeLayer, bounds;
    if (layer.typename != "ArtLayer" || layer.kind != LayerKind.NORMAL) throw new Error("请先选中原字所在的像素图层。");
    try { bounds = SELTETIX_Bounds(doc.selection.bounds); } catch (e) { throw new Error("请先用选框框选要替换的字。"); }
    SELTETIX_Save("SELTETIX_Replace", [token, doc.id, layer.id].concat(bounds));
    return ["OK", token, app.version, encodeURIComponent(doc.name), encodeURIComponent(layer.name)].join("|");
}

// Selects the captured layer and rectangle, intersected with the layer's transparency, and returns
// the bounds of that exact ink selection.
function SELTETIX_SelectInk(doc, target) {
    var l = Number(target[3]), t = Number(target[4]), r = Number(target[5]), b = Number(target[6]);
    SELTETIX_SelectLayer(target[2]);
    doc.selection.select([[l, t], [r, t], [r, b], [l, b]]);
    var desc = new ActionDescriptor(), channel = new ActionReference(), selection = new ActionReference();
    channel.putEnumerated(charIDToTypeID("Chnl"), charIDToTypeID("Chnl"), charIDToTypeID("Trsp"));
    selection.putProperty(charIDToTypeID("Chnl"), charIDToTypeID("fsel"));
    desc.putReference(charIDToTypeID("null"), channel);
    desc.putReference(charIDToTypeID("With"), selection);
    try {
        executeAction(charIDToTypeID("Intr"), desc, DialogModes.NO);
        return SELTETIX_Bounds(doc.selection.bounds);
    } catch (e) { throw new Error("选框内没有选中图层的文字像素。"); }
}

// Hides the selected ink through the active layer's user mask: a new mask hides the selection, an
// existing one gets the selection painted black so what it already hides stays hidden.
function SELTETIX_HideInk(doc) {
    var layer = new ActionReference(), mask = new ActionReference(), desc = new ActionDescriptor();
    layer.putEnumerated(charIDToTypeID("Lyr "), charIDToTypeID("Ordn"), charIDToTypeID("Trgt"));
    mask.putEnumerated(charIDToTypeID("Chnl"), charIDToTypeID("Chnl"), charIDToTypeID("Msk "));
    if (executeActionGet(layer).getBoolean(stringIDToTypeID("hasUserMask"))) {
        desc.putReference(charIDToTypeID("null"), mask);
        desc.putBoolean(charIDToTypeID("MkVs"), false);
        executeAction(charIDToTypeID("slct"), desc, DialogModes.NO);
        var black = new SolidColor();
        black.rgb.red = 0; black.rgb.green = 0; black.rgb.blue = 0;
        doc.selection.fill(black);
    } else {
        desc.putClass(charIDToTypeID("Nw  "), charIDToTypeID("Chnl"));
        desc.putReference(charIDToTypeID("At  "), mask);
        desc.putEnumerated(charIDToTypeID("Usng"), charIDToTypeID("UsrM"), charIDToTypeID("HdSl"));
        executeAction(charIDToTypeID("Mk  "), desc, DialogModes.NO);
    }
    doc.activeChannels = doc.componentChannels;
}

function SELTETIX_Place(doc, file) {
    var desc = new ActionDescriptor();
    desc.putPath(charIDToTypeID("null"), file);
    desc.putEnumerated(charIDToTypeID("FTcs"), charIDToTypeID("QCSt"), charIDToTypeID("Qcsa"));
    executeAction(charIDToTypeID("Plc "), desc, DialogModes.NO);
    // With "Always create Smart Objects when placing" off, Place gives a pixel layer.
    if (doc.activeLayer.kind != LayerKind.SMARTOBJECT) executeAction(stringIDToTypeID("newPlacedLayer"), undefined, DialogModes.NO);
    return doc.activeLayer;
}

function SELTETIX_Replace(token, path) {
    var target = SELTETIX_Load("SELTETIX_Replace", token, "目标已失效，请重新读取 Photoshop 当前目标。"), file = new File(path);
    if (!app.documents.length || app.activeDocument.id != target[1]) throw new Error("当前文档不是读取目标时的文档，请切回原文档后重新读取。");
    if (!file.exists) throw new Error("替换字图片不存在：" + path);
    var doc = app.activeDocument;
    SELTETIX_History(doc, "替换字", function () {
        // 先将选框与选中层透明度交叉，再按精确文字选区写入蒙版
        var area = SELTETIX_SelectInk(doc, target), group = null, i;
        SELTETIX_HideInk(doc);
        doc.selection.deselect();
        var layer = SELTETIX_Place(doc, file), b = SELTETIX_Bounds(layer.bounds);
        // The glyph's visible pixels are fitted inside the ink bounds, keeping their aspect, and
        // centred on them.
        var scale = Math.min((area[2] - area[0]) / (b[2] - b[0]), (area[3] - area[1]) / (b[3] - b[1])) * 100;
        layer.resize(scale, scale, AnchorPosition.MIDDLECENTER);
        b = SELTETIX_Bounds(layer.bounds);
        layer.translate((area[0] + area[2] - b[0] - b[2]) / 2, (area[1] + area[3] - b[1] - b[3]) / 2);
        for (i = 0; i < doc.layerSets.length; i++) if (doc.layerSets[i].name == "替换字") group = doc.layerSets[i];
        if (!group) {
            group = doc.layerSets.add();
            group.name = "替换字";
            if (doc.layers[0].id != group.id) group.move(doc.layers[0], ElementPlacement.PLACEBEFORE);
        }
        layer.move(group, ElementPlacement.INSIDE);
        SELTETIX_SelectInk(doc, target);
    });
    return "OK|已替换为「" + file.displayName + "」，可在 Photoshop 中一步撤销。";
}

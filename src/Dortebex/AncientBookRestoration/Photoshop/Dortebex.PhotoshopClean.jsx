// Appended after Dortebex.Photoshop.jsx by PhotoshopBridge.CleanScript, so its helpers are in scope.
function SELTETIX_CleanRun(command, token, path, operation) {
    return SELTETIX_Call(function () {
        if (command == "export") return SELTETIX_Export(path);
        if (command == "import") return SELTETIX_Import(token, path, operation);
        throw new Error("未知命令：" + command);
    });
}

// Saves what the active layer shows, mask applied, as a document-sized PNG through a temporary
// document holding only a copy of it.
function SELTETIX_Export(path) {
    if (!app.documents.length) throw new Error("请先在 Photoshop 中打开文档。");
    var doc = app.activeDocument, layer = doc.activeLayer;
    if (doc.mode != DocumentMode.RGB || doc.bitsPerChannel != BitsPerChannelType.EIGHT || layer.typename != "ArtLayer" || layer.kind != LayerKind.NORMAL)
        throw new Error("请选中 RGB 8 位文档中的像素图层。");
    var token = new Date().getTime().toString(36) + Math.floor(Math.random() * 1e9).toString(36);
    var temp = app.documents.add(doc.width, doc.height, doc.resolution, "SELTETIX_EXPORT", NewDocumentMode.RGB, DocumentFill.TRANSPARENT);
    try {
        app.activeDocument = doc;
        layer.duplicate(temp, ElementPlacement.PLACEATBEGINNING);
        app.activeDocument = temp;
        temp.saveAs(new File(path), new PNGSaveOptions(), true, Extension.LOWERCASE);
    } finally {
        temp.close(SaveOptions.DONOTSAVECHANGES);
        app.activeDocument = doc;
    }
    SELTETIX_Save("SELTETIX_Clean", [token, doc.id, layer.id]);
    return "OK|" + token;
}

// Brings the processed PNG back as a new layer right above the exported one, which is hidden and
// kept, in one history state.
function SELTETIX_Import(token, path, operation) {
    var target = SELTETIX_Load("SELTETIX_Clean", token, "PS 图层记录已失效，请重新读取 PS 图层。"), file = new File(path), doc = null, i;
    for (i = 0; i < app.documents.length; i++) if (app.documents[i].id == target[1]) doc = app.documents[i];
    if (!doc) throw new Error("读取图层的文档已关闭，请重新读取 PS 图层。");
    if (!file.exists) throw new Error("处理结果不存在：" + path);
    app.activeDocument = doc;
    var original = SELTETIX_SelectLayer(target[2]), png = app.open(file);
    try {
        SELTETIX_History(doc, operation, function () {
            app.activeDocument = png;
            // Both documents have the same size, so the copy keeps its pixel position.
            var layer = png.activeLayer.duplicate(original, ElementPlacement.PLACEBEFORE);
            app.activeDocument = doc;
            layer.name = operation;
            original.visible = false;
            doc.activeLayer = layer;
        });
    } finally {
        png.close(SaveOptions.DONOTSAVECHANGES);
        app.activeDocument = doc;
    }
    return "OK|已回传新图层「" + operation + "」，原图层已隐藏保留，可一步撤销。";
}

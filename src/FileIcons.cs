namespace ZipClean;

/// <summary>列表用的小图标: 按类型画矢量图标, 两个列表视图共用一个 ImageList。</summary>
public static class FileIcons
{
    /// <summary>
    /// The order is the index: ByExt values and IndexOf results point into this array and into
    /// List's images. Change them together.
    /// </summary>
    private static readonly (Glyph G, Func<Color> Color)[] Kinds =
    {
        (Glyph.Doc, () => Theme.G_Slate),     // 0 通用文件
        (Glyph.Folder, () => Theme.G_Amber),  // 1 文件夹
        (Glyph.Pack, () => Theme.Accent),     // 2 压缩包
        (Glyph.Image, () => Theme.G_Green),   // 3 图片
        (Glyph.Doc, () => Theme.G_Blue),      // 4 文档
        (Glyph.Gear, () => Theme.G_Indigo),   // 5 程序
    };

    /// <summary>
    /// "" maps to the generic icon (no extension, or null). Extensions not listed get -1, which
    /// means no image.
    /// </summary>
    private static readonly Dictionary<string, int> ByExt = new(StringComparer.OrdinalIgnoreCase)
    {
        [""] = 0,
        [".7z"] = 2, [".zip"] = 2, [".zipx"] = 2, [".rar"] = 2, [".tar"] = 2, [".gz"] = 2, [".tgz"] = 2, [".bz2"] = 2,
        [".tbz"] = 2, [".tbz2"] = 2, [".xz"] = 2, [".txz"] = 2, [".lzma"] = 2, [".z"] = 2, [".cab"] = 2, [".iso"] = 2,
        [".wim"] = 2, [".arj"] = 2, [".lzh"] = 2, [".001"] = 2,
        [".jpg"] = 3, [".jpeg"] = 3, [".png"] = 3, [".gif"] = 3, [".bmp"] = 3, [".webp"] = 3, [".ico"] = 3,
        [".txt"] = 4, [".log"] = 4, [".md"] = 4, [".pdf"] = 4, [".doc"] = 4, [".docx"] = 4, [".xls"] = 4, [".xlsx"] = 4,
        [".csv"] = 4, [".ppt"] = 4, [".pptx"] = 4, [".htm"] = 4, [".html"] = 4, [".json"] = 4, [".xml"] = 4, [".ini"] = 4,
        [".exe"] = 5, [".msi"] = 5, [".dll"] = 5, [".bat"] = 5, [".cmd"] = 5,
    };

    private static ImageList? _list;

    public static ImageList List
    {
        get
        {
            // Built once. Theme colours are read only at that moment.
            if (_list != null) return _list;
            // The size must match the 18 passed to GlyphImage.
            var il = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(18, 18) };
            foreach (var (g, c) in Kinds) il.Images.Add(Ui.GlyphImage(g, c(), 18, false));
            return _list = il;
        }
    }

    /// <summary>图标下标; 没有对应图标时 -1。</summary>
    public static int IndexOf(string? ext, bool isDir)
    {
        // Directories always get the folder icon, whatever ext says.
        if (isDir) return 1;
        return ByExt.TryGetValue(ext ?? "", out int i) ? i : -1;
    }
}

/*
 * Keeps the six global default and selection-highlight symbols, persists them to defaults.json,
 * and shares them between threads. SymbologyDefaultsDocument holds the symbols and validates them.
 * Validation also normalizes each symbol in place, so every Clone, load and setter hands back a
 * normalized document. SymbologyDefaultsStore reads the main file first, then the .bak file, then
 * builds factory values, and it validates every document before writing it. The static
 * SymbologyDefaults class keeps one in-memory document behind a lock and hands out only clones, so
 * callers never share mutable symbols with it.
 */
using System;
using System.IO;
using System.Text.Json;

namespace GdbSchemaParser;

/// <summary>定义设置界面维护的完整全局默认符号集合。</summary>
internal sealed class SymbologyDefaultsDocument
{
    /// <summary>
    /// Validate rejects every other version, older ones included, so any change to the format must
    /// raise this number and stop those files from loading.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;

    /// <summary>获取默认符号配置格式版本。</summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>获取或设置普通点默认符号。</summary>
    public SymbolDefinition DefaultPoint { get; set; }
        = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);

    /// <summary>获取或设置普通线默认符号。</summary>
    public SymbolDefinition DefaultLine { get; set; }
        = SymbolDefinition.CreateDefault(SymbolGeometryKind.Line);

    /// <summary>获取或设置普通面默认符号。</summary>
    public SymbolDefinition DefaultPolygon { get; set; }
        = SymbolDefinition.CreateDefault(SymbolGeometryKind.Polygon);

    /// <summary>获取或设置点选择高亮符号。</summary>
    public SymbolDefinition SelectionPoint { get; set; }
        = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);

    /// <summary>获取或设置线选择高亮符号。</summary>
    public SymbolDefinition SelectionLine { get; set; }
        = SymbolDefinition.CreateDefault(SymbolGeometryKind.Line);

    /// <summary>获取或设置面选择高亮符号。</summary>
    public SymbolDefinition SelectionPolygon { get; set; }
        = SymbolDefinition.CreateDefault(SymbolGeometryKind.Polygon);

    /// <summary>验证全部默认符号与格式版本。</summary>
    internal SymbologyDefaultsDocument Validate()
    {
        if (SchemaVersion != CurrentSchemaVersion)
            throw new InvalidDataException($"不支持的默认符号系统版本：{SchemaVersion}。");
        // The names passed here become part of the error message, which tells the reader which of
        // the six slots failed.
        ValidateSymbol(DefaultPoint, SymbolGeometryKind.Point, nameof(DefaultPoint));
        ValidateSymbol(DefaultLine, SymbolGeometryKind.Line, nameof(DefaultLine));
        ValidateSymbol(DefaultPolygon, SymbolGeometryKind.Polygon, nameof(DefaultPolygon));
        ValidateSymbol(SelectionPoint, SymbolGeometryKind.Point, nameof(SelectionPoint));
        ValidateSymbol(SelectionLine, SymbolGeometryKind.Line, nameof(SelectionLine));
        ValidateSymbol(SelectionPolygon, SymbolGeometryKind.Polygon, nameof(SelectionPolygon));
        return this;
    }

    /// <summary>复制完整默认符号集合，修改副本不会影响原文档。</summary>
    internal SymbologyDefaultsDocument Clone()
    {
        // The clone is a JSON round trip, so it copies only what the serializer writes. Because it
        // ends with Validate, cloning also throws on a bad version or geometry and returns
        // normalized symbols.
        var json = JsonSerializer.SerializeToUtf8Bytes(this, PrestyleSerializer.Options);
        return (JsonSerializer.Deserialize<SymbologyDefaultsDocument>(
            json, PrestyleSerializer.Options) ?? throw new InvalidDataException("默认符号系统设置为空。"))
            .Validate();
    }

    /// <summary>按几何类型返回普通默认符号副本。</summary>
    internal SymbolDefinition Default(SymbolGeometryKind geometry) => geometry switch
    {
        SymbolGeometryKind.Point => DefaultPoint.Clone(),
        SymbolGeometryKind.Line => DefaultLine.Clone(),
        _ => DefaultPolygon.Clone()
    };

    /// <summary>按几何类型返回选择高亮默认符号副本。</summary>
    internal SymbolDefinition Selection(SymbolGeometryKind geometry) => geometry switch
    {
        SymbolGeometryKind.Point => SelectionPoint.Clone(),
        SymbolGeometryKind.Line => SelectionLine.Clone(),
        _ => SelectionPolygon.Clone()
    };

    /// <summary>保存普通默认符号，并按几何类型分流到对应字段。</summary>
    internal void SetDefault(SymbolGeometryKind geometry, SymbolDefinition symbol)
    {
        // ValidateSymbol normalizes the caller's symbol in place before a clone is stored, so
        // later edits by the caller never reach this document.
        ValidateSymbol(symbol, geometry, nameof(symbol));
        if (geometry == SymbolGeometryKind.Point) DefaultPoint = symbol.Clone();
        else if (geometry == SymbolGeometryKind.Line) DefaultLine = symbol.Clone();
        else DefaultPolygon = symbol.Clone();
    }

    /// <summary>保存选择高亮符号，并按几何类型分流到对应字段。</summary>
    internal void SetSelection(SymbolGeometryKind geometry, SymbolDefinition symbol)
    {
        ValidateSymbol(symbol, geometry, nameof(symbol));
        if (geometry == SymbolGeometryKind.Point) SelectionPoint = symbol.Clone();
        else if (geometry == SymbolGeometryKind.Line) SelectionLine = symbol.Clone();
        else SelectionPolygon = symbol.Clone();
    }

    /// <summary>创建本次产品正式出厂默认值。</summary>
    internal static SymbologyDefaultsDocument CreateFactoryDefaults()
    {
        var defaultPoint = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
        defaultPoint.ApplyPrimaryColor("#005A9E");

        var defaultLine = SymbolDefinition.CreateDefault(SymbolGeometryKind.Line);
        defaultLine.ApplyPrimaryColor("#0063D1");

        var defaultPolygon = SymbolDefinition.CreateDefault(SymbolGeometryKind.Polygon);
        defaultPolygon.FillColor = "#0063D1";
        defaultPolygon.FillOpacity = 0.7;
        defaultPolygon.OutlineColor = "#0063D1";

        var selectionPoint = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
        selectionPoint.ApplyPrimaryColor("#0063D1");
        selectionPoint.Size = 10;

        var selectionLine = SymbolDefinition.CreateDefault(SymbolGeometryKind.Line);
        selectionLine.ApplyPrimaryColor("#0063D1");
        selectionLine.Width = 3;

        var selectionPolygon = SymbolDefinition.CreateDefault(SymbolGeometryKind.Polygon);
        selectionPolygon.FillColor = "#0063D1";
        // Opacity is given on a 0–255 scale here: 40/255 is about 0.157, a much lighter fill than
        // the 0.7 of the normal polygon.
        selectionPolygon.FillOpacity = 40d / 255d;
        selectionPolygon.OutlineColor = "#0063D1";
        selectionPolygon.OutlineWidth = 2;

        // Validate runs on the factory set too, so it is normalized the same way as a loaded file.
        return new SymbologyDefaultsDocument
        {
            DefaultPoint = defaultPoint,
            DefaultLine = defaultLine,
            DefaultPolygon = defaultPolygon,
            SelectionPoint = selectionPoint,
            SelectionLine = selectionLine,
            SelectionPolygon = selectionPolygon
        }.Validate();
    }

    /// <summary>
    /// Throws when the symbol is null or its geometry differs from the slot's geometry. Otherwise
    /// it calls Normalize, which changes the symbol itself, not a copy.
    /// </summary>
    private static void ValidateSymbol(
        SymbolDefinition symbol, SymbolGeometryKind expected, string name)
    {
        if (symbol is null || symbol.Geometry != expected)
            throw new InvalidDataException($"{name} 的几何类型无效。");
        symbol.Normalize();
    }
}

/// <summary>以同一默认值路径读写 schema v1 <c>defaults.json</c> 及损坏备份。</summary>
internal sealed class SymbologyDefaultsStore
{
    private readonly string _path;

    /// <summary>绑定一个符号系统存储根目录。</summary>
    internal SymbologyDefaultsStore(string symbologyRoot)
    {
        if (string.IsNullOrWhiteSpace(symbologyRoot))
            throw new ArgumentException("存储根目录不能为空。", nameof(symbologyRoot));
        // A relative root resolves against the current directory at construction time, and the
        // file name is always defaults.json.
        _path = Path.Combine(Path.GetFullPath(symbologyRoot), "defaults.json");
    }

    /// <summary>获取实际主文件路径。</summary>
    internal string FilePath => _path;

    /// <summary>读取有效默认值，主文件缺失或损坏时尝试备份，再退回出厂默认值。</summary>
    internal SymbologyDefaultsDocument Load()
    {
        var current = TryLoad(_path);
        if (current is not null) return current;

        // The backup is only tried when the main file is missing or fails TryLoad, for example
        // when its JSON is bad or its version is wrong.
        var backup = TryLoad(_path + ".bak");
        if (backup is not null)
        {
            // The valid backup is written back as the main file. preserveBackup is false because
            // the unreadable main file is not worth keeping as a backup. Errors from this write
            // are not caught, so Load throws when it fails.
            Save(backup, preserveBackup: false);
            return backup;
        }
        // Factory values are returned without being saved, so the disk stays untouched until
        // something calls Save.
        return SymbologyDefaultsDocument.CreateFactoryDefaults();
    }

    /// <summary>验证后以原子写入并可选保留上一份有效主文件作为 <c>.bak</c>。</summary>
    internal void Save(SymbologyDefaultsDocument document,
        bool preserveBackup = true)
    {
        // Cloning first runs Validate, so a document with a wrong version or geometry throws here
        // and never reaches the file.
        var data = JsonSerializer.SerializeToUtf8Bytes(
            (document ?? throw new ArgumentNullException(nameof(document))).Clone(),
            PrestyleSerializer.Options);
        AtomicFileWriter.Write(_path, data, preserveBackup);
    }

    private static SymbologyDefaultsDocument? TryLoad(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            // A file whose JSON is the literal null deserializes to null. That case becomes
            // InvalidDataException and then a null result, the same as a corrupt file.
            return (JsonSerializer.Deserialize<SymbologyDefaultsDocument>(
                File.ReadAllBytes(path), PrestyleSerializer.Options) ??
                    throw new InvalidDataException("文件内容为空。")).Validate();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException)
        {
            return null;
        }
    }
}

/// <summary>提供默认符号集合的内存快照、持久化保存和线程安全的新建/加载路径读取。</summary>
internal static class SymbologyDefaults
{
    private static readonly object Gate = new();
    /// <summary>
    /// Runs once, on first use of the class. It reads the disk then, so a load that throws surfaces
    /// as a type-initialization failure.
    /// </summary>
    private static SymbologyDefaultsDocument _current = Store.Load();
    /// <summary>
    /// Each access builds a new store, so SymbologyPaths.Root is read again for every load or save.
    /// </summary>
    private static SymbologyDefaultsStore Store => new(SymbologyPaths.Root);

    /// <summary>返回当前生效默认值的深层快照。</summary>
    internal static SymbologyDefaultsDocument Snapshot()
    {
        // Every reader gets its own clone under the lock, so edits by a caller cannot change the
        // shared document.
        lock (Gate) return _current.Clone();
    }

    /// <summary>返回指定几何的默认符号副本。</summary>
    internal static SymbolDefinition Default(SymbolGeometryKind geometry)
    {
        lock (Gate) return _current.Default(geometry);
    }

    /// <summary>返回指定几何的选择高亮符号副本。</summary>
    internal static SymbolDefinition Selection(SymbolGeometryKind geometry)
    {
        lock (Gate) return _current.Selection(geometry);
    }

    /// <summary>验证并持久化一份完整默认集合，成功后再切换内存生效值。</summary>
    internal static void Save(SymbologyDefaultsDocument document)
    {
        // Clone and disk write run outside the lock. If either throws, _current keeps its old
        // value, because the swap only happens after a successful write.
        var cloned = document.Clone();
        Store.Save(cloned);
        lock (Gate) _current = cloned;
    }

    /// <summary>仅替换内存生效值；供已经通过 <see cref="SymbologyDefaultsStore.Save"/>
    /// 完成原子持久化的编排层使用。</summary>
    internal static void ApplyPersisted(SymbologyDefaultsDocument document)
    {
        // Cloning still validates, so a bad document throws here and leaves the in-memory value as
        // it was.
        var cloned = document.Clone();
        lock (Gate) _current = cloned;
    }

    /// <summary>返回本次产品正式出厂默认集合，不修改当前内存或持久化值。</summary>
    internal static SymbologyDefaultsDocument FactoryDefaults() =>
        SymbologyDefaultsDocument.CreateFactoryDefaults();
}

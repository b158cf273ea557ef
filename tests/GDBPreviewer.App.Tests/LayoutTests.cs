/*
 * Exercises print layout storage without WPF. Records are built by hand, documents are saved
 * through the LayoutDocumentStore that LayoutRecordManager opens, and a second manager over the
 * same folders reads them back. Other tests migrate a V1 active-layout.json found on disk, merge a
 * V1 edit into a V2 document without undoing a deletion, and check the layout name rules,
 * including the numbering of duplicate names.
 */
using System.Text.Json;
using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.App.Tests;

/// <summary>
/// Print layout storage and model rules, run through the program's own record manager, document
/// store and migration. LayoutRecordManager.CreateRecord takes a WPF BitmapSource (even when it is
/// null), which cannot load here, so the record is made as CreateRecord makes it (N-format id,
/// bound source) and its metadata is first written by Rename. The source path needs not exist:
/// the store normalizes it to upper case (Windows paths), so on Linux its status reads Missing.
/// </summary>
public sealed class LayoutTests : IDisposable
{
    /// <summary>
    /// A per-instance folder holds the layouts and any legacy directories; Dispose removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("gdbp-app-layout-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Record_saved_renamed_and_reopened_keeps_its_elements()
    {
        var source = Path.Combine(_root, "city.gdb");
        var layouts = Path.Combine(_root, "layouts");
        // The manager is bound to one source path and a layouts folder; its SourceIdentity and
        // SourcePath fill the record below.
        var manager = LayoutRecordManager.ForDataSource(source, layouts);
        // Starting from V1 lets the migration build the built-in elements, including the one with
        // id title that takes the V1 Title.
        var document = LayoutDocumentV2Migration.FromV1(new LayoutDocumentV1
        {
            Title = "城市道路",
            ShowMap = true,
            ShowLegend = true,
            ShowScale = true,
            ShowNorthArrow = true
        });
        document.Elements.Add(new LayoutElementV2
        {
            Id = "custom-note",
            Kind = "Text",
            Name = "说明",
            BoundsMm = new LayoutBoundsMmV2 { X = 12, Y = 250, Width = 80, Height = 14 },
            Text = new LayoutTextPropertiesV2 { Content = "数据截至 2024 年" }
        });
        // Validate runs on the document with the extra text element before anything is saved.
        document.Validate();
        var record = new LayoutRecordInfoV1
        {
            LayoutId = Guid.NewGuid().ToString("N"),
            Name = "草稿",
            SourceReferenceId = manager.SourceIdentity,
            SourceIdentity = manager.SourceIdentity,
            SourcePath = manager.SourcePath
        };

        // Save writes the document through the store the manager opens for this record.
        manager.OpenStore(record).Save(document);
        // Rename trims the spaces around the new name and returns the updated record.
        var renamed = manager.Rename(record, "  道路现状图 ");

        // A second manager over the same folders sees only what was persisted, not state held by
        // the first.
        var reopenedManager = LayoutRecordManager.ForDataSource(source, layouts);
        var listed = Assert.Single(reopenedManager.ListCurrentSourceRecords());
        Assert.Equal("道路现状图", renamed.Name);
        Assert.Equal(record.LayoutId, listed.LayoutId);
        Assert.Equal("道路现状图", listed.Name);
        var store = reopenedManager.OpenStore(listed);
        store.Load();
        var reopened = store.GetActiveV2();
        Assert.NotNull(reopened);
        // Id, kind, visibility and deleted flag of every element are compared in order, so the
        // round trip keeps the built-in elements and the custom note.
        Assert.Equal(
            document.Elements.Select(element => (element.Id, element.Kind, element.Visible, element.Deleted)),
            reopened!.Elements.Select(element => (element.Id, element.Kind, element.Visible, element.Deleted)));
        var note = reopened.Elements.Single(element => element.Id == "custom-note");
        Assert.Equal("数据截至 2024 年", note.Text!.Content);
        // Bounds are in millimetres and come back exactly as set: 12, 250, 80 and 14.
        Assert.Equal((12d, 250d, 80d, 14d), (note.BoundsMm.X, note.BoundsMm.Y, note.BoundsMm.Width, note.BoundsMm.Height));
        Assert.Equal("城市道路", reopened.Elements.Single(element => element.Id == "title").Text!.Content);
    }

    [Fact]
    public void V1_document_migrates_to_V2_with_title_legend_scale_bar_and_north_arrow()
    {
        var directory = Directory.CreateDirectory(Path.Combine(_root, "legacy")).FullName;
        // The store receives this identity, and the V1 document carries the same one.
        const string identity = "5f2c0d9a4b7e4c11a3b2c8d7e6f50412a9b8c7d6e5f4a3b2c1d0e9f8a7b6c5d4";
        var sourcePath = Path.Combine(_root, "city.gdb");
        var legacy = new LayoutDocumentV1
        {
            SchemaVersion = 1,
            SourceIdentity = identity,
            SourcePath = sourcePath,
            Title = "道路现状图",
            ShowMap = true,
            ShowLegend = true,
            ShowScale = true,
            ShowNorthArrow = true,
            ScaleDenominator = 25000,
            LegendTitle = "图例说明",
            NorthLabel = "北",
            LegendItems = [new LayoutLegendItemV1 { Name = "主干道", Color = "#D92D20" }]
        };
        // The legacy document is written as plain JSON under the file name the store migrates
        // from.
        File.WriteAllText(Path.Combine(directory, "active-layout.json"), JsonSerializer.Serialize(legacy));

        // Load migrates the V1 file, publishes a V2 file at V2DocumentPath, and returns a view
        // whose Title is the V1 title.
        var store = new LayoutDocumentStore(directory, identity, sourcePath);
        var view = store.Load();
        var migrated = store.GetActiveV2();

        Assert.NotNull(migrated);
        Assert.True(File.Exists(store.V2DocumentPath));
        Assert.Equal(2, migrated!.SchemaVersion);
        Assert.Equal("道路现状图", view.Title);
        var title = migrated.Elements.Single(element => element.Id == "title");
        Assert.Equal(("Title", "道路现状图"), (title.Kind, title.Text!.Content));
        var legend = migrated.Elements.Single(element => element.Id == "legend");
        Assert.True(legend.Visible);
        Assert.Equal("图例说明", legend.Legend!.Title);
        var item = Assert.Single(legend.Legend.Items);
        Assert.Equal(("主干道", "#D92D20", true), (item.CachedName, item.CachedColor, item.Visible));
        var scale = migrated.Elements.Single(element => element.Id == "scale");
        Assert.Equal("ScaleBar", scale.Kind);
        Assert.True(scale.Visible);
        // Only a positive length is required here; the exact bar length is left to the migration.
        Assert.True(scale.ScaleBar!.TotalLengthMm > 0);
        // The combined V1 scale (bar + ratio text) is split: the bar stops drawing the ratio and a
        // separate numeric scale text element carries "1 : 25,000".
        Assert.False(scale.ScaleBar.ShowRatioText);
        Assert.Contains(migrated.Elements, element => element.Id == "scale-text" && element.Text is not null);
        var north = migrated.Elements.Single(element => element.Id == "north");
        Assert.Equal(("NorthArrow", "北"), (north.Kind, north.NorthArrow!.Label));
        // The north arrow's symbol must be larger than 1 mm.
        Assert.True(north.NorthArrow.SymbolSizeMm > 1);
        Assert.Equal(1d, migrated.Elements.Single(element => element.Id == "map").Map!.ContentOpacity);
        // The map content and every migrated element start fully opaque.
        Assert.All(migrated.Elements, element => Assert.Equal(1d, element.Opacity));

        // A second store reads the published V2 file as it is.
        var again = new LayoutDocumentStore(directory, identity, sourcePath);
        // Serializing both documents gives a member-by-member comparison without relying on
        // equality of the model types.
        again.Load();
        Assert.Equal(JsonSerializer.Serialize(migrated), JsonSerializer.Serialize(again.GetActiveV2()));
    }

    [Fact]
    public void Merging_a_V1_edit_keeps_a_deleted_built_in_element_deleted()
    {
        // Legend and north arrow are shown, so both built-in elements exist; north is then marked
        // deleted in the V2 document only.
        var current = LayoutDocumentV2Migration.FromV1(new LayoutDocumentV1 { ShowLegend = true, ShowNorthArrow = true });
        current.Elements.Single(element => element.Id == "north").Deleted = true;
        // The document goes to V1 and only its title is changed.
        var edited = LayoutDocumentV2Migration.ToV1(current);
        edited.Title = "改后的标题";

        // The merge takes the new title but keeps north deleted, and the legend stays undeleted.
        var merged = LayoutDocumentV2Migration.MergeLegacyEdits(current, edited);

        Assert.True(merged.Elements.Single(element => element.Id == "north").Deleted);
        Assert.False(merged.Elements.Single(element => element.Id == "legend").Deleted);
        Assert.Equal("改后的标题", merged.Elements.Single(element => element.Id == "title").Text!.Content);
    }

    [Fact]
    public void Layout_names_refuse_blank_and_reserved_names_and_a_duplicate_name_is_made_unique()
    {
        // Blank, whitespace-only and null names are refused, as are the two reserved names (even
        // when padded) and a name one character over MaximumLength.
        Assert.False(LayoutNameRules.TryNormalize("", out _));
        Assert.False(LayoutNameRules.TryNormalize("   ", out _));
        Assert.False(LayoutNameRules.TryNormalize(null!, out _));
        Assert.False(LayoutNameRules.TryNormalize("新布局", out _));
        Assert.False(LayoutNameRules.TryNormalize(" 未保存布局 ", out _));
        Assert.False(LayoutNameRules.TryNormalize(new string('图', LayoutNameRules.MaximumLength + 1), out _));
        // An accepted name comes back trimmed.
        Assert.True(LayoutNameRules.TryNormalize("  道路图 ", out var normalized));
        Assert.Equal("道路图", normalized);

        var manager = LayoutRecordManager.ForDataSource(Path.Combine(_root, "roads.gdb"), Path.Combine(_root, "layouts"));
        // Three new records asking for the same name get it plain, then with " (2)", then with "
        // (3)". Renaming the first record to its own name keeps it as is, so a record's own name
        // does not count as a duplicate.
        var first = manager.Rename(NewRecord(manager), "道路图");
        var second = manager.Rename(NewRecord(manager), "道路图");
        var third = manager.Rename(NewRecord(manager), "道路图");
        var renamedInPlace = manager.Rename(first, "道路图");

        Assert.Equal("道路图", first.Name);
        Assert.Equal("道路图 (2)", second.Name);
        Assert.Equal("道路图 (3)", third.Name);
        Assert.Equal("道路图", renamedInPlace.Name);
    }

    /// <summary>
    /// A record as CreateRecord makes it: a fresh N-format id, the manager's source fields and no
    /// name until Rename.
    /// </summary>
    private static LayoutRecordInfoV1 NewRecord(LayoutRecordManager manager) => new()
    {
        LayoutId = Guid.NewGuid().ToString("N"),
        SourceReferenceId = manager.SourceIdentity,
        SourceIdentity = manager.SourceIdentity,
        SourcePath = manager.SourcePath
    };
}

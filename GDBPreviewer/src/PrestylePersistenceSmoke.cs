/*
 * Runs an end-to-end persistence check for layer styling under a caller-supplied temporary
 * directory and reports each outcome as one flag in Result. Run builds nine Point documents, one
 * per renderer kind, and passes them through separate subfolders: per-layer assignment save and
 * reload, migration of hand-written older assignment files, recovery from a corrupted file, and
 * library save, dedupe, corrupt isolation, delete, rename and replace. It then checks default
 * library seeding, symbol extraction, and preview rendering with a bounded cache. Each check
 * writes into its own folder, so stores never read another check's files. CloneDocument
 * round-trips through the serializer to build new objects, so checks can change symbols without
 * touching the shared documents.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GdbSchemaParser;

/// <summary>assignment restart、legacy migration、backup recovery、library 持久化（九種 renderer）、initial library seed、single symbol extraction、preview cache 全部通過時 Passed 為 true。</summary>
internal static class PrestylePersistenceSmoke
{
    /// <summary>
    /// Returns one Result whose Passed is the AND of fourteen flags; a failed check does not stop
    /// the later ones, but any exception thrown by a store or renderer escapes, since nothing here
    /// catches it. A null, empty or whitespace-only tempRoot throws ArgumentException before
    /// anything is written.
    /// </summary>
    internal static Result Run(string tempRoot)
    {
        if (string.IsNullOrWhiteSpace(tempRoot))
            throw new ArgumentException("临时目录不能为空。", nameof(tempRoot));
        // CreateDirectory leaves an existing folder and its files in place, and the counts below
        // expect each subfolder to start empty: for example, nine saves must give exactly nine
        // ready library entries.
        var root = Path.GetFullPath(tempRoot);
        Directory.CreateDirectory(root);
        // Order matters: index 0 is the single-symbol document and index 1 the unique-value one,
        // and the casts below rely on that.
        var documents = CreateDocuments();
        var restart = TestAssignmentRestart(Path.Combine(root, "assignments-restart"), documents);
        var legacy = TestLegacyMigration(Path.Combine(root, "legacy"), documents[0]);
        var backup = TestBackupRecovery(Path.Combine(root, "backup"), documents[0]);

        var store = new PrestyleLibraryStore(Path.Combine(root, "library-store"));
        foreach (var document in documents)
            store.Save(document);
        var entries = store.Enumerate();
        // Passes only when every saved document shows up as ready and the ready entries carry nine
        // distinct renderer type strings.
        var libraryNineRenderers = entries.Count(entry => entry.IsReady) == documents.Count &&
            entries.Where(entry => entry.IsReady).Select(entry => entry.RendererType).Distinct(StringComparer.Ordinal).Count() == documents.Count;
        // Saving document 0 again must report AlreadyExisted and leave the ready count at nine;
        // its entry path is reused later for rename and replace.
        var duplicate = store.Save(documents[0]);
        var dedupe = duplicate.AlreadyExisted && store.Enumerate().Count(entry => entry.IsReady) == documents.Count;

        // Same name, different colour: this save must not count as a duplicate, so two ready
        // entries named "single" must exist at two paths that differ even when case is ignored.
        var sameNameColor = CloneDocument(documents[0]);
        ((SingleSymbolRendererDefinition)sameNameColor.Renderer).Symbol.Color = "#EB5757";
        var sameName = store.Save(sameNameColor);
        var sameNameEntries = store.Enumerate();
        var sameNameReady = !sameName.AlreadyExisted &&
            sameNameEntries.Count(entry => entry.IsReady && string.Equals(entry.Name, documents[0].Name, StringComparison.Ordinal)) == 2 &&
            sameNameEntries.Where(entry => entry.IsReady && string.Equals(entry.Name, documents[0].Name, StringComparison.Ordinal))
                .Select(entry => entry.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 2;

        // Unparsable JSON is written straight into the library folder; Enumerate must still list
        // it as one non-ready Corrupt entry beside the ten ready ones (nine documents plus the
        // same-name copy).
        Directory.CreateDirectory(store.LibraryRoot);
        File.WriteAllText(Path.Combine(store.LibraryRoot, "broken.prestyle"), "{broken");
        var corruptEntries = store.Enumerate();
        var corruptIsolated = corruptEntries.Count(entry => entry.IsReady) == documents.Count + 1 &&
            corruptEntries.Count(entry => !entry.IsReady) == 1 &&
            corruptEntries.Any(entry => entry.Status == PrestyleLibraryEntryStatus.Corrupt);

        // The same-name copy is deleted; its file must be gone and no enumerated path may match
        // it, compared case-insensitively as in the same-name check.
        var deletedPath = sameName.Entry.Path;
        store.Delete(deletedPath);
        var deleted = !File.Exists(deletedPath) && store.Enumerate().All(entry => !string.Equals(entry.Path, deletedPath, StringComparison.OrdinalIgnoreCase));

        var renamePath = duplicate.Entry.Path;
        // Rename must keep the file path and change only the name, both in the returned entry and
        // in a fresh Get.
        var renamed = store.Rename(renamePath, "renamed-single");
        var renameOk = renamed.Path == renamePath && renamed.Name == "renamed-single" && store.Get(renamePath).Name == "renamed-single";
        // The replacement is a clone of the renamed document with a new primary colour; Replace
        // must keep the path, change the fingerprint, and match what Get reads back.
        var replacementDocument = CloneDocument(renamed.Document);
        ((SingleSymbolRendererDefinition)replacementDocument.Renderer).Symbol.ApplyPrimaryColor("#123456");
        var beforeReplaceFingerprint = renamed.Fingerprint;
        var replaced = store.Replace(renamePath, replacementDocument);
        var replaceOk = replaced.Path == renamePath && replaced.Fingerprint != beforeReplaceFingerprint && store.Get(renamePath).Fingerprint == replaced.Fingerprint;

        var initialStore = new PrestyleLibraryStore(Path.Combine(root, "initial-library"));
        // Seeding an empty store must give exactly 16 ready entries, and the second Ensure must
        // add nothing, so seeding can run again without making duplicates.
        SymbologyInitialLibrary.Ensure(initialStore, SymbolGeometryKind.Point);
        var initialBefore = initialStore.Enumerate().Where(entry => entry.IsReady).ToArray();
        SymbologyInitialLibrary.Ensure(initialStore, SymbolGeometryKind.Point);
        var initialAfter = initialStore.Enumerate().Where(entry => entry.IsReady).ToArray();
        // After one seeded entry is deleted, the third Ensure must leave 15 entries, so a removed
        // default is not brought back.
        initialStore.Delete(initialAfter[0].Path);
        SymbologyInitialLibrary.Ensure(initialStore, SymbolGeometryKind.Point);
        var initialRepaired = initialStore.Enumerate().Where(entry => entry.IsReady).ToArray();
        // Besides the counts, exactly three seeds must be unique-value renderers, one named A must
        // have four items, and no seed may be a chart or dictionary renderer.
        var initialLibrarySeed = initialBefore.Length == 16 && initialAfter.Length == initialBefore.Length && initialRepaired.Length == initialBefore.Length - 1 &&
            initialAfter.Count(entry => entry.Document?.Renderer is UniqueValueRendererDefinition) == 3 &&
            initialAfter.Any(entry => entry.Name == "A" && entry.Document?.Renderer is UniqueValueRendererDefinition unique && unique.Items.Count == 4) &&
            initialAfter.All(entry => entry.Document?.Renderer is not (ChartRendererDefinition or DictionaryRendererDefinition));

        // The symbol of the first unique-value class is applied to a clone of the single-symbol
        // document. The result must be single-symbol with the same symbol fingerprint, and the
        // clone's own fingerprint must be unchanged, so the input is left as it was.
        var singleDocument = CloneDocument(documents[0]);
        var singleBefore = singleDocument.RenderFingerprint();
        var uniqueSource = ((UniqueValueRendererDefinition)documents[1].Renderer).Items[0];
        var extractionTarget = uniqueSource.Symbol;
        var extractedDocument = SymbologyLibraryWindow.ApplyExtractedSymbol(singleDocument, extractionTarget);
        // ApplyExtractedSymbol must also return null for a unique-value document, and for a line
        // symbol applied to the point document.
        var extractionApplied = extractedDocument?.Renderer is SingleSymbolRendererDefinition extractedSingle &&
            extractedSingle.Symbol.RenderFingerprint() == extractionTarget.RenderFingerprint() &&
            singleDocument.RenderFingerprint() == singleBefore &&
            SymbologyLibraryWindow.ApplyExtractedSymbol(documents[1], extractionTarget) is null &&
            SymbologyLibraryWindow.ApplyExtractedSymbol(singleDocument, SymbolDefinition.CreateDefault(SymbolGeometryKind.Line)) is null;

        var previewRenderer = new PrestylePreviewRenderer();
        // Each of the nine documents must render at exactly 180 by 104 pixels at 96 DPI and come
        // back frozen, which in WPF makes the bitmap read-only and usable from other threads.
        var previewsFrozen = documents.All(document =>
        {
            var image = previewRenderer.Render(document, 180, 104, 96d);
            return image.PixelWidth == 180 && image.PixelHeight == 104 && image.IsFrozen;
        });
        // Fills the cache with 160 widths from 48 to 207 and then five 2048-pixel squares at DPI
        // 96 to 100, so every call uses a new size or DPI.
        for (var i = 0; i < 160; i++)
            previewRenderer.Render(documents[0], 48 + i, 48, 96d);
        for (var i = 0; i < 5; i++)
            previewRenderer.Render(documents[0], 2048, 2048, 96 + i);
        // After those renders the cache may hold at most 128 entries and 67108864 bytes.
        var previewCacheBounded = previewRenderer.CacheEntryCountForSmoke <= 128 &&
            previewRenderer.CacheBytesForSmoke <= 67108864L;

        // The flags are passed in the same order as Result's fields, so the output shows which
        // check failed.
        return new Result(
            restart && legacy && backup && libraryNineRenderers && dedupe && sameNameReady && corruptIsolated && deleted && previewsFrozen && renameOk && replaceOk
            && initialLibrarySeed && extractionApplied && previewCacheBounded,
            restart, legacy, backup, libraryNineRenderers, dedupe, sameNameReady, corruptIsolated, deleted, previewsFrozen, renameOk, replaceOk,
            initialLibrarySeed, extractionApplied, previewCacheBounded);
    }

    /// <summary>
    /// Saves one assignment per document under identities smoke|restart|0 to smoke|restart|8, using
    /// cloned renderers, then reads them back through a second store on the same folder. Each load
    /// must report Loaded, keep the renderer's runtime type, and match the original document's
    /// fingerprint; the first mismatch returns false.
    /// </summary>
    private static bool TestAssignmentRestart(string root, IReadOnlyList<PrestyleDocument> documents)
    {
        var store = new SymbologyAssignmentStoreV2(root);
        for (var index = 0; index < documents.Count; index++)
        {
            var document = documents[index];
            store.Save(new LayerSymbologyAssignmentV2
            {
                LayerIdentity = $"smoke|restart|{index}",
                LayerName = document.Name,
                Geometry = document.Geometry,
                Renderer = CloneDocument(document).Renderer
            });
        }
        var reloadedStore = new SymbologyAssignmentStoreV2(root);
        for (var index = 0; index < documents.Count; index++)
        {
            var loaded = reloadedStore.Load($"smoke|restart|{index}", documents[index].Geometry, false);
            if (loaded.Status != SymbologyAssignmentLoadStatus.Loaded ||
                loaded.Assignment is null ||
                loaded.Assignment.Renderer.GetType() != documents[index].Renderer.GetType() ||
                loaded.Assignment.RendererFingerprint() != documents[index].Fingerprint())
                return false;
        }
        return true;
    }

    /// <summary>
    /// Writes three hand-built files with top-level schemaVersion 1, 2 and 3 at the paths the store
    /// reads, and loads each one, expecting Migrated. The rewritten files must have a layers
    /// property and a .bak copy beside them.
    /// </summary>
    private static bool TestLegacyMigration(string root, PrestyleDocument singleDocument)
    {
        var store = new SymbologyAssignmentStoreV2(root);
        // Nothing has been saved for this identity yet, so the folder of the path Load will read
        // is created by hand.
        var legacyPath = store.GetAssignmentPath("smoke|legacy|1");
        Directory.CreateDirectory(Path.GetDirectoryName(legacyPath)!);
        var symbol = ((SingleSymbolRendererDefinition)singleDocument.Renderer).Symbol;
        // The flat version-1 symbol shape; it is serialized with PrestyleSerializer.Options so the
        // JSON follows the same settings the store reads with.
        var legacySymbol = new
        {
            schemaVersion = 1,
            geometry = symbol.Geometry,
            color = symbol.Color,
            opacity = symbol.Opacity,
            size = symbol.Size,
            width = symbol.Width,
            fillVisible = symbol.FillVisible,
            fillColor = symbol.FillColor,
            fillOpacity = symbol.FillOpacity,
            outlineVisible = symbol.OutlineVisible,
            outlineColor = symbol.OutlineColor,
            outlineOpacity = symbol.OutlineOpacity,
            outlineWidth = symbol.OutlineWidth
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            layerIdentity = "smoke|legacy|1",
            layerName = "legacy",
            updatedAt = DateTimeOffset.UtcNow,
            symbol = legacySymbol
        }, PrestyleSerializer.Options);
        File.WriteAllBytes(legacyPath, bytes);
        // A version-1 file keeps its one symbol at the top level and must load as a single-symbol
        // renderer.
        var loadedFrom1 = store.Load("smoke|legacy|1", SymbolGeometryKind.Point, true);
        if (loadedFrom1.Status != SymbologyAssignmentLoadStatus.Migrated || loadedFrom1.Assignment?.Renderer is not SingleSymbolRendererDefinition)
            return false;
        using var legacyAnchor = JsonDocument.Parse(File.ReadAllBytes(legacyPath));
        // After loading, the file must read schemaVersion 1 at its root and a .bak copy must
        // exist.
        var v1ToV2Migrated = legacyAnchor.RootElement.GetProperty("schemaVersion").GetInt32() == 1 &&
            File.Exists(legacyPath + ".bak");
        var legacyV2Path = store.GetAssignmentPath("smoke|legacy|2");
        // Version 2 wraps the same symbol in a renderer object tagged singleSymbol and stores
        // geometry next to it.
        var legacyV2Bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 2,
            layerIdentity = "smoke|legacy|2",
            layerName = "legacy-v2",
            updatedAt = DateTimeOffset.UtcNow,
            geometry = SymbolGeometryKind.Point,
            renderer = new { rendererType = "singleSymbol", symbol = legacySymbol }
        }, PrestyleSerializer.Options);
        File.WriteAllBytes(legacyV2Path, legacyV2Bytes);
        var loadedV2 = store.Load("smoke|legacy|2", SymbolGeometryKind.Point, true);
        using var migratedAnchor = JsonDocument.Parse(File.ReadAllBytes(legacyV2Path));
        // Every symbol PrestyleSymbolTraversal reaches in the loaded renderer must carry
        // SchemaVersion 1.
        var v2ToV3 = loadedV2.Assignment is not null &&
            PrestyleSymbolTraversal.Enumerate(loadedV2.Assignment.Renderer).All(value => value.SchemaVersion == 1);
        var migratedV2Text = File.ReadAllText(legacyV2Path);
        var legacyV3Path = store.GetAssignmentPath("smoke|legacy|3");
        // Version 3 uses the same layout as version 2 but a higher schemaVersion, so it follows
        // its own migration path.
        var legacyV3Bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 3,
            layerIdentity = "smoke|legacy|3",
            layerName = "legacy-v3",
            updatedAt = DateTimeOffset.UtcNow,
            geometry = SymbolGeometryKind.Point,
            renderer = new { rendererType = "singleSymbol", symbol = legacySymbol }
        }, PrestyleSerializer.Options);
        File.WriteAllBytes(legacyV3Path, legacyV3Bytes);
        var loadedV3 = store.Load("smoke|legacy|3", SymbolGeometryKind.Point, true);
        var migratedV3Text = File.ReadAllText(legacyV3Path);
        // The version-3 load must report Migrated, return an assignment with SchemaVersion 1,
        // rewrite the file so it contains a layers property, and leave a .bak copy.
        var v3Migrated = loadedV3.Status == SymbologyAssignmentLoadStatus.Migrated &&
            loadedV3.Assignment?.SchemaVersion == 1 &&
            migratedV3Text.Contains("\"layers\"", StringComparison.Ordinal) &&
            File.Exists(legacyV3Path + ".bak");
        // For the version-2 file, the rewritten root must have schemaVersion 1 and the expected
        // format string, must contain a layers property, and must have a .bak copy.
        return v1ToV2Migrated && loadedV2.Status == SymbologyAssignmentLoadStatus.Migrated && v2ToV3 && v3Migrated &&
            migratedAnchor.RootElement.GetProperty("schemaVersion").GetInt32() == 1 &&
            migratedAnchor.RootElement.GetProperty("format").GetString() == "gdbpreviewer.symbology.assignment" &&
            migratedV2Text.Contains("\"layers\"", StringComparison.Ordinal) &&
            File.Exists(legacyV2Path + ".bak");
    }

    /// <summary>
    /// Saves the same layer twice in two colours, overwrites the live file with unparsable text,
    /// and loads it through a new store. The load must report Recovered and return the first save's
    /// renderer, not the last one written. Then the recovered renderer must keep that fingerprint
    /// through a serialize and deserialize round trip.
    /// </summary>
    private static bool TestBackupRecovery(string root, PrestyleDocument singleDocument)
    {
        // Builds the assignment from a clone, so the shared single-symbol document keeps its own
        // colour.
        LayerSymbologyAssignmentV2 First(string color)
        {
            var document = CloneDocument(singleDocument);
            ((SingleSymbolRendererDefinition)document.Renderer).Symbol.Color = color;
            return new LayerSymbologyAssignmentV2
            {
                LayerIdentity = "smoke|backup|1",
                LayerName = "backup",
                Geometry = SymbolGeometryKind.Point,
                Renderer = document.Renderer
            };
        }
        var store = new SymbologyAssignmentStoreV2(root);
        var first = store.Save(First("#2F80ED"));
        store.Save(First("#EB5757"));
        var assignmentPath = store.GetAssignmentPath("smoke|backup|1");
        File.WriteAllText(assignmentPath, "{broken");
        var reloaded = new SymbologyAssignmentStoreV2(root);
        var recovered = reloaded.Load("smoke|backup|1", SymbolGeometryKind.Point, false);
        if (recovered.Status != SymbologyAssignmentLoadStatus.Recovered ||
            recovered.Assignment?.RendererFingerprint() != first.RendererFingerprint())
            return false;
        // Recovery 之後仍可 round-trip deserialize。
        var roundTrip = PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(new PrestyleDocument
        {
            Geometry = recovered.Assignment.Geometry,
            Renderer = recovered.Assignment.Renderer
        }));
        // The recovered renderer is wrapped in a new document and round-tripped through text, and
        // its fingerprint must still match the first save.
        return roundTrip.Fingerprint() == first.RendererFingerprint();
    }

    /// <summary>
    /// The copy is rebuilt from serialized text, so it has no object references in common with the
    /// input, and only state the serializer writes is carried over.
    /// </summary>
    private static PrestyleDocument CloneDocument(PrestyleDocument document) =>
        PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(document));

    /// <summary>
    /// Nine uniquely named Point documents, one per renderer kind; the bivariate one gets two
    /// breaks on each axis and nine symbols that alternate two colours by index parity.
    /// </summary>
    private static List<PrestyleDocument> CreateDocuments()
    {
        static PrestyleDocument Doc(string name, PrestyleRendererDefinition renderer) => new()
        {
            Name = name,
            Geometry = SymbolGeometryKind.Point,
            Renderer = renderer
        };
        return new List<PrestyleDocument>
        {
            Doc("single", new SingleSymbolRendererDefinition { Symbol = Symbol("#2F80ED", 8) }),
            Doc("unique", new UniqueValueRendererDefinition
            {
                Fields = [Field("kind", PrestyleFieldType.Text)],
                Items =
                [
                    new UniqueValueItem
                    {
                        // This class matches the text value A, and its symbol is the one the
                        // extraction check copies.
                        Values = ["A"],
                        Label = "A",
                        Symbol = Symbol("#E41A1C", 8)
                    }
                ],
                OtherSymbol = Symbol("#BDBDBD", 8)
            }),
            Doc("graduated-color", new GraduatedColorRendererDefinition { Field = Field("value"), Classes = Classes() }),
            Doc("bivariate", new BivariateColorRendererDefinition
            {
                XField = Field("x"), YField = Field("y"),
                XBreaks = [10, 20], YBreaks = [10, 20],
                Symbols = Enumerable.Range(0, 9).Select(i => Symbol(i % 2 == 0 ? "#6BAED6" : "#FD8D3C", 8)).ToList()
            }),
            Doc("unclassed", new UnclassedColorRendererDefinition
            {
                Field = Field("value"), Minimum = 0, Maximum = 100, Colors = ["#FFF5EB", "#A63603"], BaseSymbol = Symbol("#2F80ED", 8)
            }),
            Doc("graduated-symbol", new GraduatedSymbolRendererDefinition
            {
                Field = Field("value"), Method = ClassificationMethod.Quantile, Classes = Classes(sized: true)
            }),
            Doc("proportional", new ProportionalSymbolRendererDefinition
            {
                Field = Field("value"), MinimumValue = 0, MaximumValue = 100, MinimumSize = 4, MaximumSize = 20, BaseSymbol = Symbol("#2F80ED", 8)
            }),
            Doc("chart", new ChartRendererDefinition
            {
                Fields = [Field("a"), Field("b")], Colors = ["#4E79A7", "#F28E2B"], Size = 24
            }),
            Doc("dictionary", new DictionaryRendererDefinition
            {
                Fields = [Field("kind", PrestyleFieldType.Text)],
                Rules = [new DictionaryRuleDefinition { Id = "kind-a", Label = "A", Conditions = [new DictionaryConditionDefinition { Field = "kind", Operator = DictionaryOperator.Equals, Values = ["A"] }], Symbol = Symbol("#59A14F", 8) }],
                DefaultSymbol = Symbol("#BDBDBD", 8)
            })
        };
    }

    /// <summary>
    /// Starts from the Point defaults and changes only colour and size, so every other property
    /// keeps its default value.
    /// </summary>
    internal static SymbolDefinition Symbol(string color = "#2F80ED", double size = 8)
    {
        var symbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
        symbol.Color = color;
        symbol.Size = size;
        return symbol;
    }

    /// <summary>
    /// Fields default to Number; only the unique-value and dictionary documents pass Text for their
    /// kind field.
    /// </summary>
    internal static PrestyleFieldReference Field(string name, PrestyleFieldType type = PrestyleFieldType.Number) => new()
    {
        Name = name,
        ExpectedType = type
    };

    /// <summary>
    /// Two adjacent classes meet at 10: the first includes its upper bound and the second excludes
    /// its lower bound, so a value of exactly 10 falls only in the first class. With sized set, the
    /// class sizes become 6 and 16; otherwise both are 8.
    /// </summary>
    internal static List<NumericClassItem> Classes(bool sized = false) => new()
    {
        new NumericClassItem { LowerBound = 0, UpperBound = 10, IncludeUpperBound = true, Label = "0–10", Symbol = Symbol("#C6DBEF", sized ? 6 : 8) },
        new NumericClassItem { LowerBound = 10, UpperBound = 20, IncludeLowerBound = false, IncludeUpperBound = true, Label = "10–20", Symbol = Symbol("#2171B5", sized ? 16 : 8) }
    };

    /// <summary>
    /// Passed is true only when every flag after it is true; each other field reports one check.
    /// </summary>
    internal readonly record struct Result(
        bool Passed,
        bool NineAssignmentRestart,
        bool LegacyMigrated,
        bool BackupRecovered,
        bool LibraryNineRenderers,
        bool LibraryFingerprintDedupe,
        bool LibrarySameNamePreserved,
        bool LibraryCorruptIsolated,
        bool LibraryDelete,
        bool NinePreviewsFrozen,
        bool LibraryRename,
        bool LibraryReplace,
        bool InitialLibrarySeed,
        bool SingleSymbolExtraction,
        bool PreviewCacheBounded);
}

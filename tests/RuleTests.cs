/*
 * Tests the helpers the import jobs rest on, called directly instead of through the importer.
 * These include XML queries and Table.Update inside a transaction from Db.Begin, binary storage
 * and copying, the matching of keys to standard items, cell conversion and deletion markers,
 * header parsing, binary multi-value resolution, culture-aware converters and key containers.
 * SupplierItems adds supplier items 10 and 11 for supplier 1 and item 12 for supplier 2, with
 * keys, names and a language-less item-dependent feature 14.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Pims.Api;
using Pims.Api.Queries;
using Pims.Dal;
using Pims.Dal.Stats;
using Pims.Dal.Update;
using Renraro.CommonImportExport;
using Renraro.CommonSuplierItemsImporterExporter;
using Renraro.Data;
using Renraro.ImporterCommon;
using Renraro.ImporterSupplierItems;
using Renraro.Model;
using Renraro.Model.Binaries;
using Renraro.Model.ImporterCommon;
using Renraro.Model.ImporterExporterCommon;
using Renraro.Model.ImporterSupplierCatalog.Internal.SupplierItems;
using Renraro.Model.ImporterSupplierItems;
using Renraro.Model.SupplierPortal;
using Renraro.SupplierItemCommand;
using Xunit;

namespace Tests
{
    // The rules the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// Items 10 and 12 share the key K-1 but belong to different suppliers, so queries filtered
        /// by supplier can be told apart. Only item 10 has names and an Internal value.
        /// </summary>
        private const string SupplierItems = "INSERT INTO Feature (Id, Name, DataType) VALUES (14, 'Internal', 'Text');" +
            "INSERT INTO ConfigChoice VALUES (1, 14, 'ItemDependent'), (1, 4, 'ItemDependent');" +
            "INSERT INTO Item (Id, BaseFeatureId, SupplierId) VALUES (10, 1, 1), (11, 1, 1), (12, 1, 2);" +
            "INSERT INTO ItemValue (ItemId, FeatureId, Language, Position, Text) VALUES (10, 3, NULL, 0, 'K-1'), (11, 3, NULL, 0, 'K-2'), " +
            "(12, 3, NULL, 0, 'K-1'), (10, 4, 'en', 0, 'Saw'), (10, 4, 'de', 0, 'Säge'), (10, 14, NULL, 0, 'internal');";
        /// <summary>
        /// Shared de-DE converter: comma as the decimal separator and day.month.year dates.
        /// </summary>
        private static readonly SupplierItemsTypesConverter German = new SupplierItemsTypesConverter(new ImportSupplierItemsSettings { DataCulture = new CultureInfo("de-DE") });

        /// <summary>
        /// Runs the query inside the caller's transaction, with security bypassed.
        /// </summary>
        private static IPTable query(Table table, IDbTransaction trans, XDocument query) => table.ExecuteQuery(new PXmlQuery(query), SecurityHandling.Bypassed, trans);

        /// <summary>
        /// Uses base feature 1 and feature 3 as the key feature, with the requested languages and
        /// item ids.
        /// </summary>
        private static XDocument itemsQuery(Table table, string[] languages, int[] itemIds) => ImportQueryUtil.GetExposedAndItemDependentFeaturesForSupplierItems(
            table.SesInfo.Cache, table.SesInfo.Cache.Features.GetByID(1), table.SesInfo.Cache.Features.GetByID(3), languages, itemIds);

        [Fact]
        public void QueriesSelectItemsByClauseAndValuesByFeatureAndLanguage()
        {
            using var db = new Db(SupplierItems);
            var (table, trans) = db.Begin();
            // Supplier 1 with keys K-1 and K-3 gives only item 10. Item 12 also has K-1 but
            // belongs to supplier 2, and no item has K-3.
            Assert.Equal(new[] { 10 }, query(table, trans, ImportQueryUtil.GetQueryToGetItemIdsFromSupplierIdAndKeys(1, "Product", "SupplierKey", new[] { "K-1", "K-3" }))
                .Rows.Select(r => r.ItemID));
            var items = query(table, trans, itemsQuery(table, new[] { "de" }, new[] { 12, 10 }));
            // Rows come back ordered by id even though the ids were requested as 12, 10.
            Assert.Equal(new[] { 10, 12 }, items.Rows.Select(r => r.ItemID));
            Assert.Equal(14, items.Columns.Count);
            // Only German was requested, so the English name is null. The language-less Internal
            // value is still returned.
            Assert.Equal(new[] { "Säge", null, "internal" }, new[] { ("Name", "de"), ("Name", "en"), ("Internal", null) }
                .Select(c => items.FindByID(10).GetValue(items.Columns.GetFeature(c.Item1), false, c.Item2)?.AsValueSingle.String));
            Assert.Empty(query(table, trans, itemsQuery(table, null, null)).Rows);
        }

        /// <summary>
        /// Runs as user 2 so that ModifiedBy shows who last wrote an updated item.
        /// </summary>
        [Fact]
        public void UpdateInsertsAddedRowsRewritesChangedValuesAndLeavesANullTable()
        {
            using var db = new Db(SupplierItems);
            var (table, trans) = db.Begin(2);
            var items = query(table, trans, itemsQuery(table, new[] { "en", "de" }, new[] { 10, 11 }));
            var name = items.Columns.GetFeature("Name");
            items.FindByID(10).GetValue(name, false, "de").AsValueSingle.String = "Neu";
            items.FindByID(10).SetModified();
            // The negative id -1 stands for the new row until Update resolves it. The trailing 7,
            // 7 arguments end up as the new item's ModifiedBy of 7.
            items.AddNewRow(-1, 0, 2, SupplierItemStatus.Submitted, 11, items.BaseFeature, null, default, 0, 7, 7).GetValue(name, true, "en").AddNew().String = "New";

            // The stats show one item inserted and one updated. There are two values inserted (the
            // new English name and the rewritten German one) and one deleted, so a changed value
            // is deleted and inserted again. A null table yields an empty id list and zero counts.
            table.Update(items, out ItemIdMap ids, out TableQueryStats stats, trans);
            table.Update(null, out List<int> none, out TableQueryStats noStats, trans);
            trans.Commit();

            int id = ids.GetResolvedId(-1).Value;
            Assert.Equal(new[] { id }, ids.GetResolvedIds());
            Assert.Equal((1, 1, 2, 1), (stats.ItemsInserted, stats.ItemsUpdated, stats.ValuesInserted, stats.ValuesDeleted));
            Assert.Equal((0, 0), (none.Count, noStats.ItemsInserted + noStats.ValuesInserted));
            Assert.Equal(new[] { "10|de|Neu", "10|en|Saw", $"{id}|en|New" }, db.Query("SELECT ItemId, Language, Text FROM ItemValue WHERE FeatureId = 4 AND ItemId > 6 ORDER BY ItemId, Language"));
            // Item 10 keeps status 0 and no link, and gets ModifiedBy 2 from the session user. The
            // new item has supplier 2, Submitted status, link 11 and ModifiedBy 7.
            Assert.Equal(new[] { "10|1|0||2", $"{id}|2|1|11|7" }, db.Query($"SELECT Id, SupplierId, Status, LinkItemId, ModifiedBy FROM Item WHERE Id IN (10, {id})"));
        }

        [Fact]
        public async Task BinariesAreStoredAndCopiedInTheTransactionAndSupplierItemsCounted()
        {
            using var db = new Db(SupplierItems);
            var (table, trans) = db.Begin();
            // Items 10, 11 and 12 are the only supplier items, so the count is 3, returned as a
            // long.
            Assert.Equal(3L, table.SesInfo.DAL.Table.DBU.ExecuteScalar(SqlForSupplierItems.GetSqlForCountingSupplierItems()));
            var binaries = new Binaries(table.SesInfo);
            Guid source = Guid.NewGuid(), copy = Guid.NewGuid();
            binaries.Store(source, BinaryVariantState.Main, new byte[] { 1, 2 }, trans);
            // The store and the copy run in the same uncommitted transaction. Copying from a
            // source that was never stored throws InvalidOperationException, and after the commit
            // the copy holds the same bytes.
            await BinaryUtil.CopyBinaryToAsync(binaries, source, BinaryVariantState.Main, copy, trans, 30, CancellationToken.None);
            await Assert.ThrowsAsync<InvalidOperationException>(() => BinaryUtil.CopyBinaryToAsync(binaries, Guid.NewGuid(), BinaryVariantState.Main, copy, trans, 30, default));
            trans.Commit();
            Assert.Equal(new byte[] { 1, 2 }, binaries.Get(copy, BinaryVariantState.Main));
        }

        [Fact]
        public void MatchingPairsAKeyWithItsStandardItemUnlessThatIsLinkedAlready()
        {
            using var db = new Db();
            var sesInfo = db.Session();
            var features = new[] { 1, 2, 3 }.Select(id => new Feature(sesInfo.Cache.Features.GetByID(id), new List<string>())).ToList();
            var table = new PTable(sesInfo, features[0], features, new List<string>());
            // Builds a row with the identifier "ACME" and the given key, owned by supplierId and
            // linked to link.
            PRow row(int id, int supplierId, int? link, string key)
            {
                var r = table.AddNewRow(id, 0, supplierId, SupplierItemStatus.Submitted, link, features[0], null, default, 0, 1, 1);
                r.GetValue(features[1], true, null).AddNew().String = "ACME";
                r.GetValue(features[2], true, null).AddNew().String = key;
                return r;
            }
            // The imported row -1 carries the key "acme"/K-1, which differs in case from the
            // stored "ACME". The only standard item is 10, with key K-1.
            var keys = new OrganizationsKeysContainer { (row(-1, 1, null, "K-1"), null, new SupplierCompoundKey("acme", "K-1")) };
            void match(List<PRow> linked, out ChangeIdPairContainer pairs) => MatchItemsHelper.ConstructContainerClasses(sesInfo.Cache.SupplierPortal.Get(),
                sesInfo.Cache.SupplierPortalExposedBaseFeatures.GetByBaseFeatureId(1), table, keys, new MatchingStandardItems(new List<PRow> { row(10, 0, null, "K-1") }, linked), out pairs, out _);

            // With no linked rows, the key matches item 10, and the pair maps -1 to 10.
            match(new List<PRow>(), out var matched);
            Assert.Equal(new ChangeIdPair(ItemIdPairKind.OnKeyMatchedItem, -1, 10), matched.Single());
            // If supplier item 50, of another supplier and with key K-9, is already linked to item
            // 10, matching refuses the pair. The error carries 10, 50 and K-9.
            var e = Assert.Throws<SupplierFoundMatchingStandardItemLinkedToAnotherSupplierItem>(() => match(new List<PRow> { row(50, 2, 10, "K-9") }, out _));
            Assert.Equal((10, 50, "K-9"), (e.MatchingLinkedStandardItemId, e.AlreadyLinkedSupplierItemId, e.SupplierCompoundKeyOnLinkedSupplierItem.Key));
        }

        [Fact]
        public void CellsAreSplitReadOrRefusedAndMarkedForDeletion()
        {
            // Converts one cell with the German converter and returns the last value produced, for
            // a multi-value cell the last part.
            ImportValue read(object cell, DataType type, MultiValueHierarchyKind kind = 0, string header = "F") =>
                TypeConversionUtil.GetCellValueAsImportValues(cell, new FeatureNameLanguageExt(header), type, kind, German, new Cell(1, 1), out _).Last();

            // "1.234,5" is refused because its thousands separator is not accepted, and a TimeSpan
            // cell is unsupported for every type.
            Assert.Equal(new[] { "'1.234,5' is not a number", "'maybe' is not a boolean", "A cell of type TimeSpan is not supported." },
                new[] { read("1.234,5", DataType.Number), read("maybe", DataType.Boolean), read(TimeSpan.Zero, DataType.Text) }.Select(v => v.Error));
            // A multi-value cell splits on ";", trims the parts and drops empty ones, so " a ; ;
            // b" ends with "b". A single-value cell keeps "a; b" whole. A hierarchical item splits
            // on the backslash and trims each level. An "#id" header reads 5.0 as item id 5.
            Assert.Equal(("b", "a; b", "Tools|Hammers", 5), (read(" a ; ; b", DataType.Text, MultiValueHierarchyKind.Multi).String, read("a; b", DataType.Text).String,
                string.Join("|", read("Tools \\ Hammers", DataType.Item, MultiValueHierarchyKind.Hierarchical).Hierarchy), read(5.0, DataType.Item, header: "Category#id").Item));
            // " #delete " still counts as a delete marker after trimming and ignoring case. DBNull
            // deletes only under DeleteValues. A blank cell is empty under KeepValues, and "0" and
            // 0.0 count as false while true does not.
            Assert.Equal(new[] { true, true, false, true, false, true, false, true },
                new[] { TypeConversionUtil.IsCurrentValueToBeDeleted(" #delete ", EmptyCellHandling.KeepValues), TypeConversionUtil.IsCurrentValueToBeDeleted(DBNull.Value, EmptyCellHandling.DeleteValues),
                    TypeConversionUtil.IsCurrentValueToBeDeleted(" ", EmptyCellHandling.KeepValues), TypeConversionUtil.IsImportValueIsEmptyAndEmptyCellHandlingIsKeepValues(" ", EmptyCellHandling.KeepValues),
                    TypeConversionUtil.IsImportValueIsEmptyAndEmptyCellHandlingIsKeepValues(null, EmptyCellHandling.DeleteValues), TypeConversionUtil.IsFalse("0", null), TypeConversionUtil.IsFalse(true, null),
                    TypeConversionUtil.IsFalse(0.0, null) });
        }

        [Fact]
        public void HeadersNameAFeatureALanguageAndIds()
        {
            using var db = new Db();
            // Surrounding spaces are trimmed. The language follows the colon, and the "#ID" suffix
            // is recognised in upper case too.
            var header = new FeatureNameLanguageExt(" Category:de#ID ");
            Assert.Equal(("Category", "de", true), (header.Name, header.Language, header.HasIdDesignator));
            var table = new DataTable();
            foreach (string column in new[] { "SupplierId", "!Notes", "Nope", "name:en" })
                table.Columns.Add(column);
            var mapping = new SupplierColumnMappingContainer(table, db.Session().Cache.Features, "Product");
            // Only known features are mapped: "!Notes" and the unknown "Nope" are dropped, and
            // "name:en" keeps its spelling as typed.
            Assert.Equal(new[] { "SupplierId|", "name|en" }, mapping.GetAllFeatureNameLanguageExts().Select(f => $"{f.Name}|{f.Language}"));
            Assert.Throws<KeyNotFoundException>(() => mapping.GetFeatureNameLanguageExtFromColumnName("Nope", BehaviorIfNotFound.ThrowError));
        }

        [Fact]
        public void MultiValueBinariesAreAssignedAppendedReplacedAndRemovedByFileName()
        {
            using var db = new Db();
            var (table, trans) = db.Begin();
            var binaries = new Binaries(table.SesInfo);
            var value = new ValueMultiple(null, null);
            // b.png is stored with the content "B.png", which equals the zip entry's content,
            // while a.png's stored "old" differs from its entry's.
            foreach (var (file, content) in new[] { ("a.png", "old"), ("b.png", "B.png"), ("c.png", "c") })
            {
                var single = value.AddNew();
                (single.FileName, single.BinaryID) = (file, Guid.NewGuid());
                binaries.Store(single.BinaryID.Value, BinaryVariantState.Main, Encoding.UTF8.GetBytes(content), trans);
            }
            trans.Commit();
            var zip = ZipBinaryContainer.CreateBinaryContainer(Repository.PMD, Sheets.Zip("a.png", "B.png", "d.png"));
            var operations = ImageUpdateResolver.ResolveBinaryMultiValueOperations(new ValueModifiedChecker(binaries), value,
                new[] { "A.PNG", "b.png", "d.png", "e.png" }.Select(f => new ImportValue(f)).ToList(), zip);
            // A.PNG finds a.png regardless of case but its content changed, so it gets AssignNew.
            // b.png is unchanged and gets Assign. d.png is new in the zip and is appended. e.png
            // has no entry and gets NA. c.png, which is no longer named in the cell, is removed
            // and comes last.
            Assert.Equal(new[] { "A.PNG AssignNew", "b.png Assign", "d.png AppendNew", "e.png NA", "c.png Remove" }, operations.Select(o => $"{o.FileName} {o.OperationKind}"));
        }

        [Fact]
        public void PublicHelpers()
        {
            // " 2,5 " is trimmed and parsed as 2.5, and 2.50 formats as "2,5". StringToDate keeps
            // only the date of "15.04.2026 13:30", and DateToToString prints the date without the
            // time.
            Assert.Equal((2.5, "2,5", new DateTime(2026, 4, 15), "15.04.2026"), (German.StringToDouble(" 2,5 "), German.DoubleToString(2.50),
                German.StringToDate("15.04.2026 13:30"), German.DateToToString(new DateTime(2026, 4, 15, 9, 0, 0))));
            var culture = CultureInfo.CurrentCulture;
            // With the current culture set to de-DE, an en-US converter still prints "4/15/2026",
            // because it follows its own DataCulture. The finally block restores the culture for
            // the other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("4/15/2026", new SupplierItemsTypesConverter(new ImportSupplierItemsSettings { DataCulture = new CultureInfo("en-US") })
                    .DateToToString(new DateTime(2026, 4, 15)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            var key = new SupplierCompoundKey("BOLT", "1");
            // Identifiers are grouped regardless of case, so "ACME" and "acme" count as one
            // supplier, giving 2 suppliers and 3 keys. A key's row index is its 1-based position,
            // so bolt/1 is at 3. An unknown key throws, and adding the same key twice throws
            // ArgumentException.
            var keys = new SupplierIdentifierKeysContainer(new[] { new SupplierCompoundKey("ACME", "1"), new SupplierCompoundKey("acme", "2"), key });
            Assert.Equal((2, 3, 3, "1|2"), (keys.NoOfSuppliers, keys.NoOfSupplierCompoundKeys, keys.GetRowIndexForSupplierCompoundKey(new SupplierCompoundKey("bolt", "1")),
                string.Join("|", keys.GetSupplierKeysForIdentifier("Acme"))));
            Assert.Throws<PImportInternalCellException>(() => keys.GetRowIndexForSupplierCompoundKey(new SupplierCompoundKey("ACME", "3")));
            Assert.Throws<ArgumentException>(() => new SupplierIdentifierKeysContainer(new[] { key, key }));

            var table = new DataTable();
            table.Columns.Add("a", typeof(object));
            table.Columns.Add("b", typeof(object));
            table.Rows.Add(" ACME ", 7.0);
            table.Rows.Add("ACME", TimeSpan.FromHours(1));
            // " ACME " is trimmed and 7.0 becomes "7". A TimeSpan in the second column of the row
            // passed as 2 is reported at Cell(2, 2).
            Assert.Equal(new SupplierCompoundKey("ACME", "7"), SupplierCompoundKeyHelper.GetSupplierCompoundKeyFromDataRow(table.Rows[0], German, 1));
            Assert.Equal(new Cell(2, 2), Assert.Throws<PImportTypeFoundInDataTableNotSupported>(() =>
                SupplierCompoundKeyHelper.GetSupplierCompoundKeyFromDataRow(table.Rows[1], German, 2)).Cell);

            // The message is the given text, a CRLF, then both cells and the key.
            Assert.Equal("Twice.\r\nCells [column 2, row 1] and [column 2, row 3]. Supplier Compound Key (Supplier Identifier 'BOLT', Supplier Key '1').",
                new PImportSupplierCompoundKeysAreNotUnique("Twice.", new Cell(2, 1), new Cell(2, 3), key).Message);
            var languages = new List<string> { "en" };
            // The exception keeps its own copy of the languages, so adding "de" afterwards does
            // not show. With a null key, the message is the text followed by a space.
            var missing = new PImportMandatoryValueIsMissing("Missing.", "Name", languages, 1, null);
            languages.Add("de");
            Assert.Equal(("Missing. ", "en"), (missing.Message, missing.Languages.Single()));
        }
    }
}

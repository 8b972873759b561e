/*
 * Drives the supplier-item importer end to end: each test builds a fresh Db, imports a sheet (and
 * maybe a zip) or a DataTable, and then reads the tables back with Db.Query. Sample.sql leaves six
 * items, so "Id > 6" selects only the items an import adds, and a count of 6 shows that nothing
 * was written. Feature ids seen in the queries are 2 for the supplier identifier, 3 for the key, 4
 * for Name, 5 for Weight, 6 for ReleaseDate, 7 for Category and 8 for Picture, with 9 to 13 added
 * by the fixture. User 2 gets the organization-user checks and messages, while user 1 does not.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Renraro.ImporterCommon;
using Renraro.ImporterSupplierItems;
using Renraro.ImporterSupplierItems.Statistics;
using Renraro.Model.ImporterCommon;
using Renraro.Model.ImporterSupplierItems;
using Renraro.Model.SupplierPortal;
using Xunit;
using static Tests.Sheets;

namespace Tests
{
    /// <summary>
    /// One test per job of the importer, each through ImporterSupplierItems on a fresh database.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Shared settings change that asks for new items to get the Submitted status.
        /// </summary>
        private static readonly Action<ImportSupplierItemsSettings> Submitted = s => s.WantedNewItemStatus = SupplierItemStatus.Submitted;
        /// <summary>
        /// The smallest sheet that imports: the four fixed headers and a single row, ACME / K-1.
        /// </summary>
        private static readonly object[][] Sheet = { Headers, Row("ACME", "K-1", "a", "a") };

        [Fact]
        public async Task ImportsNewItemsWithTheirValues()
        {
            using var db = new Db();
            // With the de-DE DataCulture, the text "1,5" is read as 1.5 and "15.04.2026" as a
            // date. Both are stored in invariant form, as "1.5" and "2026-04-15". The second row's
            // "acme" resolves to the same supplier (SupplierId 1), so identifiers match regardless
            // of case. Eco false leaves no value on the first item, whereas Organic, which allows
            // the third state, stores "false". "red; blue" becomes two Colors values, ordered by
            // Position.
            var result = await Import(db, new[] {
                Header("Weight", "ReleaseDate", "InStock", "Organic", "Eco", "Colors"),
                Row("ACME", "K-1", "Saw", "Säge", "1,5", "15.04.2026", "yes", "no", false, "red; blue"),
                Row("acme", "K-2", "Nail", "Nagel", 2.25, new DateTime(2026, 5, 1), true, true, true, "green") },
                settings: s => s.DataCulture = new CultureInfo("de-DE"));

            Assert.Equal("Supplier Items inserted: 2, Standard Items inserted: 0", result.ToDisplayString());
            // Each new item is stored with SupplierId 1 and Status 0 under the default settings,
            // and the ids are listed in the same order as the rows.
            Assert.Equal(result.SupplierItemIdsInserted.Select(id => $"{id}|1|0"), db.Query("SELECT Id, SupplierId, Status FROM Item WHERE Id > 6"));
            // FeatureId > 3 skips the identifier and key values, so the list starts with the two
            // names.
            Assert.Equal(new[] { "4|de|Säge", "4|en|Saw", "5||1.5", "6||2026-04-15", "9||true", "10||false", "12||red", "12||blue" },
                db.Query($"SELECT FeatureId, Language, Text FROM ItemValue WHERE ItemId = {result.SupplierItemIdsInserted[0]} AND FeatureId > 3 ORDER BY FeatureId, Language, Position"));
            Assert.Equal(new[] { "5|2.25", "6|2026-05-01", "9|true", "10|true", "11|true", "12|green" },
                db.Query($"SELECT FeatureId, Text FROM ItemValue WHERE ItemId = {result.SupplierItemIdsInserted[1]} AND FeatureId > 4 ORDER BY FeatureId"));
        }

        /// <summary>
        /// The DataTable entry point takes typed cells directly. The integer key 42 is stored as
        /// the text "42", and the weight 0.5 as "0.5".
        /// </summary>
        [Fact]
        public async Task ImportsACallersDataTable()
        {
            using var db = new Db();
            var table = new DataTable();
            foreach (string column in new[] { "SupplierId", "SupplierKey", "Name:en", "Name:de", "Weight" })
                table.Columns.Add(column, typeof(object));
            table.Rows.Add("ACME", 42, "Nail", "Nagel", 0.5);
            var statistics = new SupplierItemsStatistics();

            var result = await ImporterSupplierItems.ImportDataTableWithBinaries(db.Session(), table, null, Settings(), Invoker.Web, statistics);

            Assert.Single(result.SupplierItemIdsInserted);
            Assert.Equal(new[] { "3|42", "5|0.5" }, db.Query("SELECT FeatureId, Text FROM ItemValue WHERE ItemId > 6 AND FeatureId IN (3, 5) ORDER BY FeatureId"));
            // The statistics record how many items the apply step inserted.
            Assert.Contains("ApplyImportedDataToPTable: items inserted 1,", statistics.ToString());
        }

        [Fact]
        public async Task StoresTheZippedFilesTheCellsName()
        {
            // The cell "Pics/Saw.PNG" finds the entry "pics/saw.png" whatever the case. FileName
            // keeps the cell's spelling, while Content shows which entry was stored. "missing.pdf"
            // has no entry, so it adds neither a value nor an error.
            var rows = new[] { Header("Picture", "Docs"), Row("ACME", "K-1", "Saw", "Säge", "Pics/Saw.PNG", "a.pdf; b.pdf; missing.pdf") };
            using var db = new Db();
            await Import(db, rows, zip: Zip("pics/saw.png", "a.pdf", "b.pdf"));
            Assert.Equal(new[] { "8|Pics/Saw.PNG|pics/saw.png", "13|a.pdf|a.pdf", "13|b.pdf|b.pdf" },
                db.Query("SELECT v.FeatureId, v.FileName, b.Content FROM ItemValue v JOIN Binaries b ON b.Id = v.BinaryId ORDER BY v.FeatureId, v.Position"));

            // Without a zip, file cells import nothing: no Picture or Docs values and no binaries,
            // and the import still succeeds.
            using var withoutZip = new Db();
            await Import(withoutZip, rows);
            Assert.Equal(new[] { "0|0" }, withoutZip.Query("SELECT (SELECT COUNT(*) FROM ItemValue WHERE FeatureId IN (8, 13)), COUNT(*) FROM Binaries"));
        }

        [Fact]
        public async Task ResolvesCategoriesByNameOrId()
        {
            using var db = new Db();
            // The category name "hammers" matches regardless of case and is stored as ItemRef 4 on
            // feature 7.
            await Import(db, new[] { Header("Category"), Row("ACME", "K-1", "Saw", "Säge", "hammers") });
            Assert.Equal(new[] { "4" }, db.Query("SELECT ItemRef FROM ItemValue WHERE FeatureId = 7 AND ItemId > 6"));

            using var byId = new Db();
            // The "#id" suffix on the header makes the cell a category item id, so 5 is stored as
            // is.
            await Import(byId, new[] { Header("Category#id"), Row("ACME", "K-1", "Saw", "Säge", 5) });
            Assert.Equal(new[] { "5" }, byId.Query("SELECT ItemRef FROM ItemValue WHERE FeatureId = 7 AND ItemId > 6"));

            // One database serves all three refusals because each import throws. They are, in
            // turn: a backslash path where a name is expected, an unknown name, and a category
            // that supplier BOLT is refused access to.
            using var refused = new Db();
            object[][] sheet(string identifier, string category) => new[] { Header("Category"), Row(identifier, "K-1", "Saw", "Säge", category) };
            await Assert.ThrowsAsync<PSupplierImportPathMayNotBeSpecified>(() => Import(refused, sheet("ACME", "Tools\\Hammers")));
            await Assert.ThrowsAsync<PImportSelectableValueNotFound>(() => Import(refused, sheet("ACME", "Drills")));
            await Assert.ThrowsAsync<PImportCantImportToCategoryUserHasNoAccessTo>(() => Import(refused, sheet("BOLT", "Hammers")));
        }

        /// <summary>
        /// Each case holds the rows, the SQL run when the database is built, the settings change,
        /// the user and the exact exception expected. The tuples are flattened into object arrays
        /// for MemberData. Duplicate keys are caught even when the identifiers differ only in case
        /// ("ACME" and "acme"), and the last four cases remove parts of the portal configuration
        /// through SQL.
        /// </summary>
        public static IEnumerable<object[]> RefusedSheets() => new (object[][] Rows, string Sql, Action<ImportSupplierItemsSettings> Settings, int User, Type Error)[]
        {
            (new[] { Row("SupplierId"), Row("ACME") }, "", null, 1, typeof(PImportTooFewColumnHeaders)),
            (new[] { Row("SupplierKey", "SupplierId"), Row("K-1", "ACME") }, "", null, 1, typeof(PImportFirstColumnMustBeTheSupplierIdentifierFeature)),
            (new[] { Row("SupplierId", "Name:en"), Row("ACME", "K-1") }, "", null, 1, typeof(PImportSecondColumnMustBeTheSupplierKeyFeature)),
            (new[] { Header("Price"), Row("ACME", "K-1", "a", "a", 1) }, "", null, 1, typeof(PImportFeatureNotExposedToSuppliers)),
            (new[] { Header("Name"), Row("ACME", "K-1", "a", "a", "a") }, "", null, 1, typeof(PImportCantImportDataToBaseValue)),
            (new[] { Headers, Row(null, "K-1", "a", "a") }, "", null, 1, typeof(PImportSupplierIdentifierEmpty)),
            (new[] { Headers, Row("ACME", " ", "a", "a") }, "", null, 1, typeof(PImportSupplierKeyEmpty)),
            (new[] { Headers, Row("#DELETE", "K-1", "a", "a") }, "", null, 1, typeof(PImportSupplierIdentifierMayNotHoldDeleteValues)),
            (new[] { Headers, Row("ACME", "#delete", "a", "a") }, "", null, 1, typeof(PImportSupplierKeyMayNotHoldDeleteValues)),
            (new[] { Headers, Row("ACME", "K-1", "a", "a"), Row("acme", "K-1", "b", "b") }, "", null, 1, typeof(PImportSupplierCompoundKeysAreNotUnique)),
            (new[] { Headers, Row("NOPE", "K-1", "a", "a") }, "", null, 1, typeof(PImportUnknownSupplierIdentifier)),
            (new[] { Header("Name:fr"), Row("ACME", "K-1", "a", "a", "a") }, "", null, 2, typeof(PImportUserCantImportToLanguageUserHasNoAccessTo)),
            (Sheet, "", s => s.WantedNewItemStatus = SupplierItemStatus.Locked, 1, typeof(PImportNotAllowedWantedStatus)),
            (Sheet, "", s => (s.WantedNewItemStatus, s.MandatoryValuesHandling) =
                (SupplierItemStatus.Submitted, MandatoryValuesHandling.Ignore), 2, typeof(PImportOrganizationUsersMayNotIgnoreMandatoryValuesCheckWhenImportingAndSubmitting)),
            (Sheet, "DELETE FROM ExposedBaseFeature", null, 1, typeof(PImportProductFeatureNotSet)),
            (Sheet, "UPDATE SupplierPortal SET SupplierIdentifierFeatureId = NULL", null, 1, typeof(PImportSupplierIdentifierFeatureNotSet)),
            (Sheet, "UPDATE ExposedBaseFeature SET KeyFeatureId = NULL", null, 1, typeof(PImportSupplierKeyFeatureNotSet)),
            (Sheet, "UPDATE ExposedBaseFeature SET CategoryFeatureId = NULL", null, 1, typeof(PImportCategoryFeatureNotSet)),
        }.Select(c => new object[] { c.Rows, c.Sql, c.Settings, c.User, c.Error });

        /// <summary>
        /// ThrowsAnyAsync accepts any subclass of the base exception, and IsType then demands the
        /// exact type. The item count staying at 6 shows that the sheet was refused before anything
        /// was written.
        /// </summary>
        [Theory]
        [MemberData(nameof(RefusedSheets))]
        public async Task PreValidationRefusesABadSheetBeforeWriting(object[][] rows, string sql, Action<ImportSupplierItemsSettings> settings, int user, Type error)
        {
            using var db = new Db(sql);
            var e = await Assert.ThrowsAnyAsync<PCommonBaseException>(() => Import(db, rows, user, settings: settings));
            Assert.IsType(error, e);
            Assert.Equal(new[] { "6" }, db.Query("SELECT COUNT(*) FROM Item"));
        }

        [Fact]
        public async Task NewItemsNeedTheirMandatoryValuesInTheOrganizationsLanguages()
        {
            using var db = new Db();
            // Both rows lack a German name, yet only the ACME row (row 2, key K-2) is reported.
            // The check therefore follows the languages of each row's supplier organization and
            // does not require every language for every row.
            var rows = new[] { Headers, Row("BOLT", "K-1", "Bolt", null), Row("ACME", "K-2", "Nut", null) };
            var e = await Assert.ThrowsAsync<PImportMandatoryValueIsMissing>(() => Import(db, rows));
            Assert.Equal(("Name", "de", 2, "K-2"), (e.FeatureName, e.Languages.Single(), e.RowIndex, e.Key.Key));

            // With Ignore, the same two rows import, and the only supplier items in the database
            // are the two new ones.
            await Import(db, rows, settings: s => s.MandatoryValuesHandling = MandatoryValuesHandling.Ignore);
            Assert.Equal(new[] { "2" }, db.Query("SELECT COUNT(*) FROM Item WHERE SupplierId IS NOT NULL"));
        }

        [Fact]
        public async Task NewItemsWantedAsSubmittedAreSubmitted()
        {
            // With AutoAcceptItems off, a Submitted item stays Submitted and is not accepted onto
            // a standard item.
            using var db = new Db("UPDATE ExposedBaseFeature SET AutoAcceptItems = 0");
            var result = await Import(db, new[] { Headers, Row("ACME", "K-1", "Saw", "Säge") }, settings: Submitted);
            Assert.Equal(new[] { $"{(int)SupplierItemStatus.Submitted}" }, db.Query($"SELECT Status FROM Item WHERE Id = {result.SupplierItemIdsInserted.Single()}"));
        }

        [Fact]
        public async Task UpdatingItemsStopsAtTheStandInLicence()
        {
            // The licence allows 0 supplier items. With none in the database, the first import
            // succeeds. Once one exists, an update that would delete its English name with
            // "#DELETE" is refused, and the names stay unchanged.
            using var db = new Db();
            await Import(db, new[] { Headers, Row("ACME", "K-1", "Saw", "Säge") });
            await Assert.ThrowsAsync<PImportNumberOfSupplierItemsInLicenseExceeded>(() => Import(db, new[] { Headers, Row("ACME", "K-1", "#DELETE", "Säge 2") }));
            Assert.Equal(new[] { "de|Säge", "en|Saw" }, db.Query("SELECT Language, Text FROM ItemValue WHERE ItemId > 6 AND FeatureId = 4 ORDER BY Language"));

            using var empty = new Db();
            var session = empty.Session();
            // The session is built from the empty database but points at the one that already
            // holds a supplier item. Adding K-2 is still refused, so the limit is checked against
            // the data behind the connection.
            session.ConnectionStringSettings.ConnectionString = db.Settings.ConnectionString;
            await Assert.ThrowsAsync<PImportNumberOfSupplierItemsInLicenseExceeded>(() =>
                ImporterSupplierItems.ImportFromExcelFileWithBinaries(session, Xlsx(new[] { Headers, Row("ACME", "K-2", "Nail", "Nagel") }), null, Settings(), Invoker.Api));
        }

        [Fact]
        public async Task NewSubmittedItemsAreAcceptedOntoStandardItems()
        {
            using var db = new Db();
            // Under the sample's settings, a Submitted item is accepted onto a standard item. K-1
            // matches none, so a new standard item is created and linked. K-2 matches sample item
            // 6, so it is linked there and item 6's German name is overwritten. The picture is
            // copied, which gives two binaries with the same content.
            var result = await Import(db, new[] { Header("Picture"), Row("acme", "K-1", "Saw", "Säge", "saw.png"), Row("acme", "K-2", "Claw hammer", "Klauenhammer", null) },
                zip: Zip("saw.png"), settings: Submitted);

            int standardItem = result.StandardItemIdsInserted.Single();
            Assert.Equal(new[] { $"{standardItem}", "6" }, db.Query("SELECT LinkItemId FROM Item WHERE SupplierId = 1 ORDER BY Id"));
            Assert.Equal(new[] { "acme", "K-1", "Säge", "Saw", "saw.png" }, db.Query($"SELECT Text FROM ItemValue WHERE ItemId = {standardItem} ORDER BY FeatureId, Language"));
            Assert.Equal(new[] { "Klauenhammer" }, db.Query("SELECT Text FROM ItemValue WHERE ItemId = 6 AND Language = 'de'"));
            Assert.Equal(new[] { "saw.png|2" }, db.Query("SELECT Content, COUNT(*) FROM Binaries GROUP BY Content"));
            Assert.Equal(new[] { $"{(int)SupplierSpecStatus.Accepted}" }, db.Query("SELECT DISTINCT Status FROM ItemValue WHERE ItemId > 7"));

            // Item 7 carries the same compound key, ACME / K-2, as item 6. K-2 therefore matches
            // two standard items, and the error reports row 2.
            using var ambiguous = new Db("INSERT INTO Item (Id, BaseFeatureId) VALUES (7, 1); INSERT INTO ItemValue (ItemId, FeatureId, Position, Text) VALUES (7, 2, 0, 'ACME'), (7, 3, 0, 'K-2');");
            var e = await Assert.ThrowsAsync<PImportSupplierCompoundKeyFoundOnMultipleStandardItems>(() =>
                Import(ambiguous, new[] { Headers, Row("ACME", "K-1", "a", "a"), Row("ACME", "K-2", "b", "b") }, settings: Submitted));
            Assert.Equal(2, e.RowIndex);
        }

        [Theory]
        [InlineData(1, "The maximum number of items allowed which is 0.")]
        [InlineData(2, "Please contact Renraro Demo.")]
        public async Task TheLicenceLimitNamesTheCompanyToOrganizationUsers(int user, string end)
        {
            // The inserted supplier item already fills the limit of 0. User 1's message ends with
            // the limit, while an organization user's message ends with whom to contact.
            using var db = new Db("INSERT INTO Item (BaseFeatureId, SupplierId) VALUES (1, 1);");
            var e = await Assert.ThrowsAsync<PImportNumberOfSupplierItemsInLicenseExceeded>(() => Import(db, Sheet, user));
            Assert.EndsWith(end, e.Message);
        }

        [Fact]
        public async Task OrganizationUsersCreateItemsOnlyForTheirOrganizationWhereAllowed()
        {
            using var db = new Db();
            // Organization user 2 may import ACME rows but not BOLT rows.
            await Assert.ThrowsAsync<PImportCantImportToOtherOrganizationThanUsersOwn>(() => Import(db, new[] { Headers, Row("BOLT", "K-1", "a", "a") }, 2));
            await Import(db, Sheet, 2);

            // With SupplierOptions set to 0, the same user may not create new items at all.
            using var notAllowed = new Db("UPDATE OrganizationExposure SET SupplierOptions = 0");
            await Assert.ThrowsAsync<PImportOrganizationUserNotAllowedToCreateNewItems>(() => Import(notAllowed, Sheet, 2));
        }

        [Fact]
        public async Task AFailureRollsBackEverythingWrittenAndIsRecorded()
        {
            // The trigger aborts the insert of the value 'fail' on the second row, after the first
            // row's item, values and picture have been processed. The counts afterwards still
            // match the sample (6 items, 8 values, no binaries), so the whole import is rolled
            // back.
            using var db = new Db("CREATE TRIGGER Fail BEFORE INSERT ON ItemValue WHEN NEW.Text = 'fail' BEGIN SELECT RAISE(ABORT, 'fail'); END;");
            var statistics = new SupplierItemsStatistics();
            await Assert.ThrowsAsync<SqliteException>(() => Import(db, new[] { Header("Picture"), Row("ACME", "K-1", "a", "a", "a.png"), Row("ACME", "K-2", "fail", "b", null) },
                zip: Zip("a.png"), settings: Submitted, statistics: statistics));
            Assert.Equal(new[] { "6|8|0" }, db.Query("SELECT COUNT(*), (SELECT COUNT(*) FROM ItemValue), (SELECT COUNT(*) FROM Binaries) FROM Item"));
            // Even on failure, the last statistics line records the completion as failed.
            Assert.StartsWith("Completed: Import, failed in ", statistics.ToString().Split(Environment.NewLine).Last());
        }

        [Fact]
        public async Task StatisticsRecordEachCheckpointAndTheSkippedCells()
        {
            using var db = new Db();
            var statistics = new SupplierItemsStatistics();
            // The checkpoint names must appear in this order, and "Log" appears twice. The
            // non-numeric "heavy" does not stop the import: only that cell is skipped, and the
            // skip is recorded with its column (5) and data row (1) and the row's compound key.
            await Import(db, new[] { Header("Weight"), Row("ACME", "K-1", "a", "a", "heavy") }, zip: Zip("x"), statistics: statistics);
            Assert.Equal(new[] { "LoadAndConvertExcelToDataTable", "UnzipBinaries", "Log", "ReadItemsForSupplierCompoundKeys", "ReadCurrentItemsIntoPTable", "Log",
                    "ApplyImportedDataToPTable", "ValidateDataInSupplierPTable", "UpdateSpecStatusForModifiedSpecs", "SetLinkItemIdOnSupplierItems",
                    "WriteAutoAcceptedItems", "WriteSupplierItems", "CopyAutoAcceptedBinaries", "Completed" },
                statistics.ToString().Split(Environment.NewLine).Select(l => l.Split(':')[0]));
            Assert.Contains("[column 5, row 1] Supplier Compound Key (Supplier Identifier 'ACME', Supplier Key 'K-1'). was not imported: 'heavy' is not a number.",
                statistics.ToString());
        }
    }
}

// Test helpers: a fresh database made from the schema and the example's configuration (plus a few features), and sheets and zips in memory.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Pims;
using Pims.Dal;
using Renraro.ImporterCommon;
using Renraro.ImporterSupplierItems;
using Renraro.ImporterSupplierItems.Statistics;
using Renraro.Model.ImporterSupplierItems;

namespace Tests
{
    /// <summary>
    /// Each instance owns its own SQLite file, built in the constructor and deleted in Dispose, so
    /// tests never share data. Begin is the only place that sets _dbu; every other helper opens and
    /// closes its own connection.
    /// </summary>
    public sealed class Db : IDisposable
    {
        /// <summary>
        /// Adds features 9 to 13, one per data type and flag combination the importer tests need,
        /// such as multi-value Text and FileReference, and two TriStateBoolean features that differ
        /// in AllowTriState. Each also gets an 'Exposed' ConfigChoice row, so sheets can name these
        /// features in their headers.
        /// </summary>
        private const string Features = "INSERT INTO Feature (Id, Name, DataType, MultiValue, AllowTriState) VALUES (9, 'InStock', 'Boolean', 0, 0), " +
            "(10, 'Organic', 'TriStateBoolean', 0, 1), (11, 'Eco', 'TriStateBoolean', 0, 0), (12, 'Colors', 'Text', 1, 0), (13, 'Docs', 'FileReference', 1, 0);" +
            "INSERT INTO ConfigChoice VALUES (1, 9, 'Exposed'), (1, 10, 'Exposed'), (1, 11, 'Exposed'), (1, 12, 'Exposed'), (1, 13, 'Exposed');";
        /// <summary>
        /// A new GUID per instance gives every test a distinct file in the temp directory, even
        /// when tests run in parallel.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private DbUtils _dbu;

        public Db(string sql = "")
        {
            // Schema.sql and Sample.sql are read from the output directory and run as one batch,
            // followed by Features and then the caller's sql. Because the caller's sql runs last,
            // it can update or delete rows made by the scripts before them, as the refused-sheet
            // cases do. The default empty string adds nothing.
            Execute(string.Concat(new[] { "Schema.sql", "Sample.sql" }.Select(f => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, f)))) + Features + sql);
        }

        /// <summary>
        /// A new settings object is built on each access. A test that edits the connection string
        /// on a session's settings therefore leaves this Db's own string unchanged.
        /// </summary>
        public ConnectionStringSettings Settings => new ConnectionStringSettings("pims", "Data Source=" + _file);

        public SesInfo Session(int userId = 1) => new SesInfo(Settings, userId);

        /// <summary>
        /// The caller owns the returned transaction and must commit it for the changes to be
        /// visible to Query. The Table and the transaction share the same DbUtils.
        /// </summary>
        public (Table Table, IDbTransaction Trans) Begin(int userId = 1)
        {
            _dbu = new DbUtils(Settings, 30);
            return (new Table(Session(userId), _dbu), _dbu.OpenConnection(IsolationLevel.ReadCommitted, userId));
        }

        /// <summary>
        /// Runs a whole multi-statement script on a connection of its own, outside any transaction
        /// opened by Begin.
        /// </summary>
        public void Execute(string sql)
        {
            using var connection = new SqliteConnection(Settings.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Each row's columns joined by "|"; blobs as UTF-8 text.
        /// </summary>
        public List<string> Query(string sql)
        {
            using var connection = new SqliteConnection(Settings.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var rows = new List<string>();
            // DBNull formats as an empty string, so a row whose fourth column is null reads like
            // "10|1|0||2". Other non-blob values are formatted with the current culture.
            while (reader.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) is byte[] b ? Encoding.UTF8.GetString(b) : $"{reader.GetValue(i)}")));
            return rows;
        }

        /// <summary>
        /// Clearing the pools closes connections that a pool may still hold open on the file, so
        /// that File.Delete can remove it.
        /// </summary>
        public void Dispose()
        {
            _dbu?.Dispose();
            SqliteConnection.ClearAllPools();
            File.Delete(_file);
        }
    }

    public static class Sheets
    {
        /// <summary>
        /// Tests show that the first column must hold the supplier identifier and the second the
        /// supplier key. The two name columns let one row carry both the English and the German
        /// name.
        /// </summary>
        public static readonly object[] Headers = { "SupplierId", "SupplierKey", "Name:en", "Name:de" };

        public static object[] Row(params object[] cells) => cells;

        /// <summary>
        /// Extra feature headers come after the four fixed ones. For example, Header("Weight")
        /// gives five columns, and Weight is column 5.
        /// </summary>
        public static object[] Header(params object[] more) => Headers.Concat(more).ToArray();

        /// <summary>
        /// Row i, column j goes to cell (i+1, j+1) of the sheet "Items". Values are passed through
        /// FromObject, so numbers, dates and booleans keep their cell types and are not turned into
        /// text. The stream is rewound so the importer can read it from the start.
        /// </summary>
        public static MemoryStream Xlsx(object[][] rows)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Items");
            for (int row = 0; row < rows.Length; row++)
                for (int column = 0; column < rows[row].Length; column++)
                    sheet.Cell(row + 1, column + 1).Value = XLCellValue.FromObject(rows[row][column]);
            var stream = new MemoryStream();
            workbook.SaveAs(stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// A zip whose files hold their own names.
        /// </summary>
        public static MemoryStream Zip(params string[] files)
        {
            var stream = new MemoryStream();
            // leaveOpen is true because disposing the archive is what writes it out, and the
            // MemoryStream must stay usable after that. Since each entry's content is its own
            // name, tests can tell from the stored content which entry was used.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach (string file in files)
                {
                    using var entry = zip.CreateEntry(file).Open();
                    entry.Write(Encoding.UTF8.GetBytes(file));
                }
            stream.Position = 0;
            return stream;
        }

        public static ImportSupplierItemsSettings Settings(Action<ImportSupplierItemsSettings> change = null)
        {
            // Every import uses "Product" as the base feature. The change runs afterwards, so it
            // can override that or any other setting.
            var settings = new ImportSupplierItemsSettings { BaseFeatureName = "Product" };
            change?.Invoke(settings);
            return settings;
        }

        /// <summary>
        /// Imports a sheet built from rows through the API invoker, acting as the given user. The
        /// zip, the settings change and the statistics are all optional.
        /// </summary>
        public static Task<ImporterSupplierItemsResult> Import(Db db, object[][] rows, int user = 1, Stream zip = null,
            Action<ImportSupplierItemsSettings> settings = null, SupplierItemsStatistics statistics = null)
        {
            return ImporterSupplierItems.ImportFromExcelFileWithBinaries(db.Session(user), Xlsx(rows), zip, Settings(settings), Invoker.Api, statistics);
        }
    }
}

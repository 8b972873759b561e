using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;

using ClosedXML.Excel;
using Renraro.CommonImportExport;
using Renraro.Model.Binaries;
using Renraro.Model.ImporterSupplierCatalog.Internal.SupplierItems;

namespace Renraro.ImporterCommon
{
    // Who started an import: a user in the web application, or a program through the API.
    public enum Invoker { Web, Api }

    public enum ZipFileKind { BinaryAndOrStructure }

    // The sheet row number of each DataTable row.
    public class ExcelRowLookup : List<int>;

    public static class ExcelToDataTable
    {
        // The first sheet: its first row names the columns (an empty header becomes "!Column n", no feature), each
        // further row up to the last one used becomes a row of text, number, date, boolean, time or DBNull cells.
        public static DataTable LoadDataTableFromStream(Stream excelStream, out ExcelRowLookup rowLookup)
        {
            rowLookup = new ExcelRowLookup();
            using (var workbook = new XLWorkbook(excelStream))
            {
                var sheet = workbook.Worksheets.First();
                var dataTable = new DataTable(sheet.Name);
                int lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0, lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
                for (int column = 1; column <= lastColumn; column++)
                {
                    string name = sheet.Cell(1, column).GetString().Trim();
                    dataTable.Columns.Add(name.Length > 0 ? name : $"{CommonImportExportUtil.NotAFeaturePrefix}Column {column}", typeof(object));
                }
                for (int row = 2; row <= lastRow; row++)
                {
                    dataTable.Rows.Add(Enumerable.Range(1, lastColumn).Select(column => sheet.Cell(row, column).Value).Select(v =>
                        v.IsBlank ? DBNull.Value : v.IsNumber ? v.GetNumber() : v.IsBoolean ? v.GetBoolean() : v.IsDateTime ? v.GetDateTime()
                            : v.IsTimeSpan ? v.GetTimeSpan() : (object)v.ToString()).ToArray());
                    rowLookup.Add(row);
                }
                return dataTable;
            }
        }
    }

    // The files of a zip by name (their path in the zip, compared case-insensitively), and the new binary ids given to them.
    public class ZipBinaryContainer
    {
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(string, BinaryDataType), Guid> _newIds = new Dictionary<(string, BinaryDataType), Guid>();

        public long ZipFileSize { get; private init; }

        public static ZipBinaryContainer CreateBinaryContainer(Repository repository, Stream zipStream)
        {
            var zip = new MemoryStream();
            zipStream.CopyTo(zip);
            var container = new ZipBinaryContainer { ZipFileSize = zip.Length };
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
                {
                    using (var content = new MemoryStream())
                    using (var entryStream = entry.Open())
                    {
                        entryStream.CopyTo(content);
                        container._files[entry.FullName] = content.ToArray();
                    }
                }
            }
            return container;
        }

        public int NoOfFiles(ZipFileKind kind) => _files.Count;

        public long NoOfBytes(ZipFileKind kind) => _files.Values.Sum(f => (long)f.Length);

        public bool DoesFileExists(string fileName) => _files.ContainsKey(fileName);

        public Stream GetStream(string fileName) => new MemoryStream(_files[fileName], false);

        // The binary id of the file as a binary of the type: the same for the same file and type.
        public Guid GetNewGuid(string fileName, BinaryDataType type)
        {
            var key = (fileName.ToUpperInvariant(), type);
            if (!_newIds.TryGetValue(key, out Guid id))
                _newIds[key] = id = Guid.NewGuid();
            return id;
        }

        // The files given ids, with their ids.
        public IEnumerable<(Guid Id, byte[] Content)> GetNewBinaries() => _newIds.Select(n => (n.Value, _files[n.Key.Item1]));
    }
}

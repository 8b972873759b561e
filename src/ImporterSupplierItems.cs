/*
 * Entry points for importing supplier items from an Excel stream or a ready DataTable, optionally
 * together with a zip of binaries. Both paths meet in importDataTableWithBinaries, which opens the
 * zip if one is given and hands everything to SupplierItemsDataTableToPTable.ImportDataTable. When
 * the caller passes no statistics object, one is created, and it receives checkpoints after the
 * Excel load and after unzipping. The result lists the ids of the inserted supplier and standard
 * items.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading.Tasks;

using Pims;
using Pims.Api.Queries;

using Renraro.ImporterCommon;
using Renraro.ImporterSupplierItems;
using Renraro.Model.ImporterSupplierCatalog.Internal.SupplierItems;
using Renraro.ImporterSupplierItems.Statistics;
using Renraro.Model.ImporterSupplierItems;

namespace Renraro.ImporterSupplierItems
{
    /// <summary>
    /// Holds copies of the id lists, so its counts are fixed at construction; passing null for
    /// either list throws from the List constructor.
    /// </summary>
    public class ImporterSupplierItemsResult : CommonImporterResult
    {
        public readonly List<int> SupplierItemIdsInserted;
        public readonly List<int> StandardItemIdsInserted;
        public int SupplierItemsInserted { get { return SupplierItemIdsInserted.Count; } }
        public int StandardItemsInserted { get { return StandardItemIdsInserted.Count; } }

        public ImporterSupplierItemsResult(List<int> supplierItemIdsInserted, List<int> standardItemIdsInserted)
        {
            SupplierItemIdsInserted = new List<int>(supplierItemIdsInserted);
            StandardItemIdsInserted = new List<int>(standardItemIdsInserted);
        }

        public override string ToDisplayString()
        {
            return string.Format("Supplier Items inserted: {0}, Standard Items inserted: {1}", SupplierItemsInserted, StandardItemsInserted);
        }
    }

    // The importer part of the library
    public static class ImporterSupplierItems
    {
        public static Task<ImporterSupplierItemsResult> ImportFromExcelFileWithBinaries(
            ISesInfo sesInfo, Stream excelFileStream, Stream zippedBinariesFileStream, ImportSupplierItemsSettings settings, Invoker invoker,
            SupplierItemsStatistics statistics = null)
        {
            return importFromExcelFileWithBinaries(sesInfo, excelFileStream,
                zippedBinariesFileStream, settings, invoker, statistics ?? new SupplierItemsStatistics());
        }

        /// <summary>
        /// Loads the whole workbook into a DataTable before any Task exists. Neither this method
        /// nor its public wrapper is async, so load errors throw to the caller directly rather than
        /// through the returned Task.
        /// </summary>
        private static Task<ImporterSupplierItemsResult> importFromExcelFileWithBinaries(ISesInfo sesInfo, Stream excelFileStream, Stream zippedBinariesFileStream, 
            ImportSupplierItemsSettings settings, Invoker invoker, SupplierItemsStatistics statistics)
        {
            ExcelRowLookup excelRowLookup;
            DataTable dataTable = ExcelToDataTable.LoadDataTableFromStream(excelFileStream, out excelRowLookup);
            statistics.CheckPoint_LoadAndConvertExcelToDataTable(dataTable.Columns.Count, dataTable.Rows.Count);

            return importDataTableWithBinaries(sesInfo, dataTable, zippedBinariesFileStream, settings, invoker, statistics);
        }

        public static Task<ImporterSupplierItemsResult> ImportDataTableWithBinaries(ISesInfo sesInfo,
            DataTable dataTable, Stream zippedBinariesFileStream,
            ImportSupplierItemsSettings settings, Invoker invoker, SupplierItemsStatistics statistics = null)
        {
            statistics = statistics ?? new SupplierItemsStatistics();
            return importDataTableWithBinaries(sesInfo, dataTable, zippedBinariesFileStream, settings, invoker, statistics);
        }

        private static async Task<ImporterSupplierItemsResult> importDataTableWithBinaries(
            ISesInfo sesInfo, DataTable dataTable, Stream zippedBinariesFileStream,
            ImportSupplierItemsSettings importSettings, Invoker invoker, SupplierItemsStatistics statistics)
        {
            // Without a binaries stream the container stays null and no unzip checkpoint is
            // recorded; the null container is still passed on to the importer.
            ZipBinaryContainer container = zippedBinariesFileStream != null
                ? ZipBinaryContainer.CreateBinaryContainer(Repository.PMD, zippedBinariesFileStream) : null;
            if (container != null)
                statistics.CheckPoint_UnzipBinaries(container.NoOfFiles(ZipFileKind.BinaryAndOrStructure),
                    container.ZipFileSize, container.NoOfBytes(ZipFileKind.BinaryAndOrStructure));

            // A new converter is created for each import, bound to the given session.
            SupplierItemsDataTableToPTable supplierItemsDataTableToPTable = 
                new SupplierItemsDataTableToPTable(sesInfo);
            return await supplierItemsDataTableToPTable.ImportDataTable(dataTable, container, importSettings, invoker, statistics);
        }
    }
}

/*
 * Keeps a readable trace of one supplier items import. ISupplierItemsStatistics adds the
 * supplier-items checkpoints to the common import statistics. SupplierItemsStatistics turns each
 * checkpoint call into one text line, appended in call order and interleaved with logged lines.
 * Each checkpoint formats its figures and passes them to record, which labels the line with the
 * calling method's name. ToString joins all lines with newlines. Nothing is summed or merged:
 * calling a checkpoint twice gives two lines.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Renraro.ImporterCommon;
using Renraro.ImporterCommon.Statistics;

namespace Renraro.ImporterSupplierItems.Statistics
{
    /// <summary>
    /// Each checkpoint takes the figures of one import step; implementations decide what to keep.
    /// </summary>
    public interface ISupplierItemsStatistics : IImportStatistics
    {
        void CheckPoint_CopyAutoAcceptedBinaries(int noOfCopied);
        void CheckPoint_SetLinkItemIdOnSupplierItems(int itemsUpdated);
        void CheckPoint_FetchMatchingStandardItemsMatchingItemIds(int standardItemIds);
        void CheckPoint_AutoAcceptValuesKeyMatchingStandardItems(int standardItems, int valueSinglesCopied, int valuesDeleted);
        void CheckPoint_FetchMatchingStandardItemsMatchingSupplierIdentifierAndKey(int organizations, int supplierCompoundKeys, int standardItemRows);
        void CheckPoint_CreatePTableWithStandardItemsNotMatched(int itemsCreated, int valueSinglesCopied);
        void CheckPoint_FetchLinkedStandardItems(int standardItemIds);
        void CheckPoint_AutoAcceptValuesAlreadyLinkedItems(int valueSinglesCopied, int valuesDeleted);
        void CheckPoint_ReadItemsForSupplierCompoundKeys(int suppliers, int supplierCompoundKeys, int items);
        void CheckPoint_ReadCurrentItemsIntoPTable(int itemIds, int rows, int valueSingles);
        void CheckPoint_ApplyImportedDataToPTable(int itemsInserted, int itemsUpdated, int specsInserted, int specsUpdated, int specsDeleted);
        void CheckPoint_ValidateDataInSupplierPTable(int rows, int columns);
        void CheckPoint_SetItemStatusOnNewItemsInSupplierPTable(int rows);
        void CheckPoint_UpdateSpecStatusForModifiedSpecs(int modifiedSpecs);
        void CheckPoint_WriteAutoAcceptedItems(TableQueryStatsSummary stats);
        void CheckPoint_WriteAutoAcceptedValues(TableQueryStatsSummary stats);
        void CheckPoint_WriteSupplierItems(TableQueryStatsSummary stats);
    }

    // A line per checkpoint passed, with its figures, and the lines logged; ToString() gives them in order.
    public class SupplierItemsStatistics : ISupplierItemsStatistics
    {
        /// <summary>
        /// Lines in the order they were added; this list only grows.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        /// <summary>
        /// Yields "LoadAndConvertExcelToDataTable: columns 5, rows 120" for 5 columns and 120 rows.
        /// </summary>
        public void CheckPoint_LoadAndConvertExcelToDataTable(int columns, int rows) => record($"columns {columns}, rows {rows}");

        public void CheckPoint_UnzipBinaries(int noOfFiles, long zipFileSize, long noOfBytes) =>
            record($"files {noOfFiles}, zip size {zipFileSize}, bytes {noOfBytes}");

        public void CheckPoint_ReadItemsForSupplierCompoundKeys(int suppliers, int supplierCompoundKeys, int items) =>
            record($"suppliers {suppliers}, supplier compound keys {supplierCompoundKeys}, items {items}");

        public void CheckPoint_ReadCurrentItemsIntoPTable(int itemIds, int rows, int valueSingles) =>
            record($"item ids {itemIds}, rows {rows}, value singles {valueSingles}");

        public void CheckPoint_ApplyImportedDataToPTable(int itemsInserted, int itemsUpdated, int specsInserted, int specsUpdated, int specsDeleted) =>
            record($"items inserted {itemsInserted}, items updated {itemsUpdated}, specs inserted {specsInserted}, " +
                   $"specs updated {specsUpdated}, specs deleted {specsDeleted}");

        public void CheckPoint_ValidateDataInSupplierPTable(int rows, int columns) => record($"rows {rows}, columns {columns}");

        public void CheckPoint_SetItemStatusOnNewItemsInSupplierPTable(int rows) => record($"rows {rows}");

        public void CheckPoint_UpdateSpecStatusForModifiedSpecs(int modifiedSpecs) => record($"modified specs {modifiedSpecs}");

        public void CheckPoint_FetchLinkedStandardItems(int standardItemIds) => record($"standard item ids {standardItemIds}");

        public void CheckPoint_AutoAcceptValuesAlreadyLinkedItems(int valueSinglesCopied, int valuesDeleted) =>
            record($"value singles copied {valueSinglesCopied}, values deleted {valuesDeleted}");

        public void CheckPoint_FetchMatchingStandardItemsMatchingSupplierIdentifierAndKey(int organizations, int supplierCompoundKeys, int standardItemRows) =>
            record($"organizations {organizations}, supplier compound keys {supplierCompoundKeys}, standard item rows {standardItemRows}");

        public void CheckPoint_CreatePTableWithStandardItemsNotMatched(int itemsCreated, int valueSinglesCopied) =>
            record($"items created {itemsCreated}, value singles copied {valueSinglesCopied}");

        public void CheckPoint_SetLinkItemIdOnSupplierItems(int itemsUpdated) => record($"items updated {itemsUpdated}");

        public void CheckPoint_FetchMatchingStandardItemsMatchingItemIds(int standardItemIds) => record($"standard item ids {standardItemIds}");

        public void CheckPoint_AutoAcceptValuesKeyMatchingStandardItems(int standardItems, int valueSinglesCopied, int valuesDeleted) =>
            record($"standard items {standardItems}, value singles copied {valueSinglesCopied}, values deleted {valuesDeleted}");

        /// <summary>
        /// The line holds whatever TableQueryStatsSummary.ToString returns, after the
        /// "WriteAutoAcceptedItems: " label.
        /// </summary>
        public void CheckPoint_WriteAutoAcceptedItems(TableQueryStatsSummary stats) => record(stats.ToString());

        public void CheckPoint_WriteAutoAcceptedValues(TableQueryStatsSummary stats) => record(stats.ToString());

        public void CheckPoint_WriteSupplierItems(TableQueryStatsSummary stats) => record(stats.ToString());

        public void CheckPoint_CopyAutoAcceptedBinaries(int noOfCopied) => record($"copied {noOfCopied}");

        /// <summary>
        /// On success (exception null) the line shows result.ToDisplayString(), so result must be
        /// non-null then. On failure result is not read. A failure in a phase named Validate with
        /// an InvalidOperationException "x" gives "Completed: &lt;mode&gt;, failed in Validate:
        /// InvalidOperationException: x".
        /// </summary>
        public void CheckPoint_Completed(OperatingMode mode, CommonImporterResult result, Exception exception, ImportPhase importPhase) =>
            record($"{mode}, " + (exception == null ? result.ToDisplayString() : $"failed in {importPhase}: {exception.GetType().Name}: {exception.Message}"));

        /// <summary>
        /// The "Log: " prefix sets logged lines apart from checkpoint lines, which start with the
        /// checkpoint name.
        /// </summary>
        public void AddToLog(string line) => _lines.Add("Log: " + line);

        /// <summary>
        /// Environment.NewLine is used, so the separator depends on the platform.
        /// </summary>
        public override string ToString() => string.Join(Environment.NewLine, _lines);

        /// <summary>
        /// The compiler fills checkPoint with the caller's name, e.g.
        /// "CheckPoint_UpdateSpecStatusForModifiedSpecs" becomes the label
        /// "UpdateSpecStatusForModifiedSpecs". Renaming a checkpoint method therefore changes its
        /// label, and a call from any other member would be labelled with that member's name.
        /// </summary>
        private void record(string figures, [CallerMemberName] string checkPoint = null) => _lines.Add($"{checkPoint.Replace("CheckPoint_", "")}: {figures}");
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using Pims.Api;
using Pims.Dal;
using Renraro.Api;
using Renraro.CommonImportExport;
using Renraro.Model;
using Renraro.Model.Binaries;
using Renraro.Model.ImporterCommon;
using Renraro.Model.ImporterExporterCommon;
using Renraro.Model.ImporterStandardItems;

namespace Renraro.ImporterCommon
{
    public abstract class CommonImporterResult
    {
        public abstract string ToDisplayString();
    }

    public class KeyItemIdContainer<TKey> : Dictionary<TKey, int>
    {
        public KeyItemIdContainer(IEqualityComparer<TKey> comparer) : base(comparer)
        {
        }

        public int NoOfItems => Count;

        public IEnumerable<int> GetItemIds() => Values.ToList();

        public int? GetItemId(TKey key) => TryGetValue(key, out int itemId) ? itemId : null;
    }

    // Gives new rows the temporary ids -1, -2, ... and keeps each one's key.
    public class NegativeItemIdsToKeyContainer<TKey> : Dictionary<int, TKey>
    {
        public int GetNextNegativeIdAndStoreKey(TKey key)
        {
            Add(-(Count + 1), key);
            return -Count;
        }

        public TKey GetSupplierCompoundKey(int negativeItemId) => this[negativeItemId];
    }

    public record ValueSingleStageCell(ValueSingle ValueSingle, ImportStage Stage, Cell Cell);

    // The value singles an import changed in an item, by the column they came from.
    public class ModifiedValueSinglesContainer : Dictionary<FeatureNameLanguageExt, List<ValueSingleStageCell>>, IEnumerable<FeatureNameLanguageExt>
    {
        public IEnumerable<ValueSingleStageCell> GetValueSingleStageCells(FeatureNameLanguageExt featureNameLanguage) => this[featureNameLanguage];

        public new IEnumerator<FeatureNameLanguageExt> GetEnumerator() => Keys.GetEnumerator();
    }

    // The items an import changed, with their changed singles; those of a deleted value are the removed ones.
    public class ModifiedItemsContainer : Dictionary<int, ModifiedValueSinglesContainer>
    {
        public void AddModifiedValueSinglesToItem(int itemId, ImportStage stage, FeatureNameLanguageExt featureNameLanguage,
            List<ValueSingle> valueSingles, Cell cell)
        {
            if (valueSingles.Count == 0)
                return;
            if (!TryGetValue(itemId, out var item))
                this[itemId] = item = new ModifiedValueSinglesContainer();
            if (!item.TryGetValue(featureNameLanguage, out var cells))
                item[featureNameLanguage] = cells = new List<ValueSingleStageCell>();
            cells.AddRange(valueSingles.Select(vs => new ValueSingleStageCell(vs, stage, cell)));
        }

        public ModifiedValueSinglesContainer GetModifiedValueSinglesContainer(int itemId) => this[itemId];
    }

    // Counts, per column, the cells with values to import (neither empty nor delete markers).
    public class ItemCountEvaluater : Dictionary<string, int>
    {
        public ItemCountEvaluater(DataTable importDataTable) : base(StringComparer.OrdinalIgnoreCase)
        {
            foreach (DataColumn column in importDataTable.Columns)
                this[column.ColumnName] = importDataTable.Rows.Cast<DataRow>().Count(r =>
                    !TypeConversionUtil.IsImportValueIsEmptyAndEmptyCellHandlingIsKeepValues(r[column], EmptyCellHandling.KeepValues)
                    && !TypeConversionUtil.IsCurrentValueToBeDeleted(r[column], EmptyCellHandling.KeepValues));
        }
    }

    // The items of item features that cells name, per feature and language.
    public class SelectableFeatureContainer : Dictionary<(int, string), SelectableImportValueContainer>
    {
        public SelectableImportValueContainer GetImportValueContainerForFeature(ICFeature feature, string language) => this[(feature.ID, language)];
    }

    // The items of an item feature by their names in a language and in no language.
    public class SelectableImportValueContainer
    {
        private readonly ICFeature _feature;
        private readonly ILookup<string, int> _itemIds;

        public SelectableImportValueContainer(ICFeature feature, string language, IPTable items)
        {
            _feature = feature;
            var column = items.Columns.GetFeature(feature.Name);
            _itemIds = items.Rows.SelectMany(r => new[] { null, language }.Distinct()
                    .SelectMany(l => r.GetValue(column, false, l)?.Singles ?? new List<ValueSingle>()).Select(vs => (vs.String, r.ItemID)))
                .Distinct().ToLookup(n => n.String ?? "", n => n.ItemID, StringComparer.OrdinalIgnoreCase);
        }

        public ImportValue ConvertNonHierarchicalToHierarchicalImportValue(string name, Cell cell)
        {
            var itemIds = _itemIds[name].ToList();
            if (itemIds.Count != 1)
                throw new PImportSelectableValueNotFound(itemIds.Count == 0 ? $"There is no {_feature.Name} named '{name}'."
                    : $"There are {itemIds.Count} of {_feature.Name} named '{name}'. Please import it by id.", cell);
            return new ImportValue(null, itemIds[0], new List<string> { name });
        }
    }

    public class ValueModifiedChecker
    {
        private readonly IBinaries _binaries;

        public ValueModifiedChecker(IBinaries binaries)
        {
            _binaries = binaries;
        }

        // Whether the content differs from the value single's binary (true when it has none).
        public bool IsModifiedBinaryValueSingle(ValueSingle valueSingle, Stream newContent)
        {
            var stored = valueSingle.BinaryID == null ? null : _binaries.Get(valueSingle.BinaryID.Value, BinaryVariantState.Main);
            if (stored == null)
                return true;
            var content = new MemoryStream();
            newContent.CopyTo(content);
            return !content.ToArray().AsSpan().SequenceEqual(stored);
        }
    }

    // Assign: the value holds the file with the same content. AppendNew: it does not hold it. AssignNew: it holds it with
    // other content. Remove: it holds a file the cell does not name. NA: the zip lacks the file the cell names.
    public enum OperationKind { Assign, AppendNew, AssignNew, Remove, NA }

    public record BinaryOperation(string FileName, OperationKind OperationKind);

    public class BinaryOperationContainer : List<BinaryOperation>;

    public static class ImageUpdateResolver
    {
        // What to do with each file so that a multi-value binary holds the files the cell names.
        public static BinaryOperationContainer ResolveBinaryMultiValueOperations(ValueModifiedChecker checker, ValueMultiple valueMultiple,
            List<ImportValue> importValues, ZipBinaryContainer zip)
        {
            var fileNames = importValues.Select(iv => iv.String).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var operations = new BinaryOperationContainer();
            operations.AddRange(fileNames.Select(fileName =>
            {
                var current = valueMultiple.Singles.FirstOrDefault(vs => string.Equals(vs.FileName, fileName, StringComparison.OrdinalIgnoreCase));
                return new BinaryOperation(fileName, !zip.DoesFileExists(fileName) ? OperationKind.NA : current == null ? OperationKind.AppendNew
                    : checker.IsModifiedBinaryValueSingle(current, zip.GetStream(fileName)) ? OperationKind.AssignNew : OperationKind.Assign);
            }));
            operations.AddRange(valueMultiple.Singles.Where(vs => !fileNames.Contains(vs.FileName, StringComparer.OrdinalIgnoreCase))
                .Select(vs => new BinaryOperation(vs.FileName, OperationKind.Remove)));
            return operations;
        }
    }

    public static class FeatureUtil
    {
        public static MultiValueHierarchyKind GetMultiValueHierarchyKind(IFeature feature)
        {
            return (feature.MultiValue ? MultiValueHierarchyKind.Multi : 0) | (feature.AllowHierarchy ? MultiValueHierarchyKind.Hierarchical : 0);
        }
    }

    // The feature, language and id designator of each column that names a known feature.
    public class ColumnMappingContainer
    {
        private readonly List<FeatureNameLanguageExt> _featureNameLanguageExts;
        private readonly string _contextName;

        public ColumnMappingContainer(DataTable importDataTable, Features featureCache, string contextName)
        {
            _contextName = contextName;
            _featureNameLanguageExts = importDataTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
                .Where(CommonImportExportUtil.IsColumnNameReferringAFeature).Select(c => new FeatureNameLanguageExt(c))
                .Where(f => featureCache.FindByNameOrId(f.Name) != null).ToList();
        }

        public List<FeatureNameLanguageExt> GetAllFeatureNameLanguageExts() => _featureNameLanguageExts;

        public FeatureNameLanguageExt GetFeatureNameLanguageExtFromColumnName(string columnName, BehaviorIfNotFound behavior)
        {
            return _featureNameLanguageExts.Find(f => string.Equals(f.ColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException($"Column '{columnName}' names no feature of {_contextName}.");
        }
    }
}

/*
 * Base for importers that write sheet rows into PTables, with helpers in the second namespace that
 * hold statistics types. Fields hold the session, cache, feature cache, statistics, converter and
 * cancellation token. _importPhase records the step last begun so log lines and the completion
 * checkpoint can name it. doImport must run first because later steps read _featureCache. The
 * value methods compare or replace a row's ValueMultiple singles and report Updated plus the
 * changed singles, which the counter methods add into ItemsAndSpecsCounters. Binary values go to
 * three abstract hooks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Pims;
using Pims.Api;
using Pims.Api.Queries;
using Pims.Dal;
using Renraro.Api;
using Renraro.CommonImportExport;
using Renraro.ImporterCommon.Statistics;
using Renraro.Model;
using Renraro.Model.Binaries;
using Renraro.Model.ImporterCommon;
using Renraro.Model.ImporterExporterCommon;
using Renraro.Model.ImporterSupplierCatalog.Internal.SupplierItems;
using Renraro.Model.ImporterSupplierItems;
using Renraro.Security;

namespace Renraro.ImporterCommon
{
    // What imports of sheets into PTables share: cells to values, assigning and deleting them, counting, logging
    // refused cells, storing the zip's binaries.
    public abstract class CommonDataTableToPTable
    {
        protected readonly ISesInfo _sesInfo;
        protected readonly ICache _cache;
        protected object _settings;
        protected IImportStatistics _statistics;
        protected ICommonTypesConverter _converter;
        protected Invoker _invoker;
        protected CancellationToken _cancellationToken;
        protected ICommonUserInfo _commonUserInfo;
        protected Features _featureCache;
        protected ColumnMappingContainer _commonColumnMapping;
        /// <summary>
        /// Each step method sets this on entry; addToLogCurrentPhase reads it.
        /// </summary>
        protected ImportPhase _importPhase = ImportPhase.NotStarted;
        private readonly ImportKind _importKind;

        protected CommonDataTableToPTable(ImportKind kind, ISesInfo sesInfo)
        {
            _importKind = kind;
            _sesInfo = sesInfo;
            _cache = sesInfo.Cache;
        }

        /// <summary>
        /// Fills _featureCache, which getSelectableFeatureContainer and
        /// assignImportedValueToNonBase use, so it must come before them.
        /// </summary>
        protected void doImport()
        {
            _importPhase = ImportPhase.Prepare;
            _commonUserInfo = _sesInfo.CommonUserInfo;
            _featureCache = _cache.Features;
        }

        protected ItemCountEvaluater getItemCountEvaluater(IDbTransaction trans, ITable tableDal, DataTable importDataTable)
        {
            _importPhase = ImportPhase.Analyze;
            return new ItemCountEvaluater(importDataTable);
        }

        // The items of each item feature whose column names items by name, in the column's language.
        protected SelectableFeatureContainer getSelectableFeatureContainer(ItemCountEvaluater evaluater, DataTable importDataTable,
            List<FeatureNameLanguageExt> featureNameLanguageExts, ICFeature baseFeature, IDbTransaction trans, ITable tableDal)
        {
            _importPhase = ImportPhase.ResolveSelectables;
            var container = new SelectableFeatureContainer();
            // Keeps only columns that name items by name, that are Item features, and for which
            // the evaluator gives a count above zero.
            var columns = featureNameLanguageExts
                .Where(f => !f.HasIdDesignator && evaluater.GetValueOrDefault(f.ColumnName) > 0)
                .Select(f => (Feature: _featureCache.GetCFeatureByNameOrId(f.Name), f.Language))
                .Where(f => f.Feature.DataType == DataType.Item);
            // One query runs per feature across all its languages. Two columns of one feature in
            // en and de give languages="en,de" and two container entries. Null languages leave the
            // attribute but still get an entry; with only null languages the query uses
            // "NoLanguage".
            foreach (var feature in columns.GroupBy(f => f.Feature.ID))
            {
                var cFeature = feature.First().Feature;
                var languages = feature.Select(f => f.Language).Distinct().ToList();
                var query = new XDocument(new XElement("Query",
                    new XElement("Select",
                        new XAttribute("languages", string.Join(",", languages.Where(l => l != null).DefaultIfEmpty("NoLanguage"))),
                        new XElement("Feature", new XAttribute("id", cFeature.Name))),
                    new XElement("From",
                        new XAttribute("id", cFeature.Name),
                        new XAttribute("repository", Repository.PMD),
                        new XAttribute("InContextOf", baseFeature.Name))));
                var items = tableDal.ExecuteQuery(new PXmlQuery(query), SecurityHandling.Bypassed, trans);
                foreach (string language in languages)
                    container[(cFeature.ID, language)] = new SelectableImportValueContainer(cFeature, language, items);
            }
            return container;
        }

        // Stores the zip's files that values got ids for.
        protected void uploadBinaries(ZipBinaryContainer container, IBinaries binaries, IDbTransaction trans)
        {
            _importPhase = ImportPhase.UploadBinaries;
            // The phase is set even when there is no zip container.
            if (container == null)
                return;
            foreach (var binary in container.GetNewBinaries())
            {
                // Cancellation is checked before each store, so a cancel stops between files.
                _cancellationToken.ThrowIfCancellationRequested();
                binaries.Store(binary.Id, BinaryVariantState.Main, binary.Content, trans);
            }
        }

        protected int getValueSingleCount(ValueMultiple value, string language)
        {
            return value.Singles.Count(vs => vs.Language == language);
        }

        protected Updated deleteValue(ValueMultiple value, PRow row, IFeature feature, string language, out List<ValueSingle> modifiedValueSingles)
        {
            // The singles are listed before RemoveAll empties the value, so the caller gets what
            // was removed. An already empty value gives Updated.No.
            modifiedValueSingles = value.Singles.ToList();
            value.RemoveAll(vs => true);
            return modifiedValueSingles.Count > 0 ? Updated.Yes : Updated.No;
        }

        protected void updateSpecDeleteCounters(ItemsAndSpecsCounters counters, int valueSinglesDeleted, Updated modified)
        {
            if (modified == Updated.Yes)
                counters.SpecsDeleted += valueSinglesDeleted;
        }

        // Refuses, logs and skips a cell with a text that is no value of the feature, with no value, or with several
        // for a feature that takes one.
        protected bool doesExplicitValidate(List<ImportValue> importValues, IFeature feature, BaseKind baseKind, IsKeyFeature isKeyFeature,
            Action<string> log, Cell cell, SupplierCompoundKey key)
        {
            // Conversion errors and count problems are reported together. Two values for a
            // single-value feature, one unreadable, give both messages joined by "; ".
            var errors = importValues.Where(iv => iv.Error != null).Select(iv => iv.Error).ToList();
            if (importValues.Count == 0)
                errors.Add("it holds no value");
            else if (importValues.Count > 1 && !feature.MultiValue)
                errors.Add($"{feature.Name} takes one value, it holds {importValues.Count}");
            if (errors.Count == 0)
                return true;
            log($"Cell {cell} {CellOutputHelper.OutputStringIfKeyNotNull(key)} was not imported: {string.Join("; ", errors)}.");
            return false;
        }

        protected void addToLogCurrentPhase(string message)
        {
            // Prefixes each log line with the import kind and current phase, e.g. "<kind>
            // ApplyValues: ...".
            _statistics.AddToLog($"{_importKind} {_importPhase}: {message}");
        }

        // Makes the value hold the import values: binaries through the two hooks unless they are ignored, items given
        // by name looked up first.
        protected Updated assignImportedValueToNonBase(PRow row, FeatureNameLanguageExt featureNameLanguage, ValueModifiedChecker checker,
            ValueMultiple value, IFeature feature, string language, List<ImportValue> importValues,
            SelectableFeatureContainer selectableFeatureContainer, Cell cell, SupplierCompoundKey key,
            out List<ValueSingle> modifiedValueSingles, out BinaryOperationContainer binaryOperationContainer)
        {
            _importPhase = ImportPhase.ApplyValues;
            modifiedValueSingles = new List<ValueSingle>();
            binaryOperationContainer = null;
            if (feature.IsBinary)
            {
                if (shouldBinaryFeaturesBeIgnored())
                    return Updated.No;
                if (feature.MultiValue)
                    return assignExplicitBinaryValueMultipleForSupplierItems(checker, value, feature, importValues, cell, modifiedValueSingles,
                        out binaryOperationContainer);
                // Single() needs exactly one import value, as doesExplicitValidate requires for a
                // single-value feature. An unchanged single that has no binary is removed so no
                // empty single stays behind.
                var single = value.AsValueSingle ?? value.AddNew();
                var modified = assignExplicitBinaryValueSingle(checker, feature, importValues.Single(), single);
                if (modified == Updated.Yes)
                    modifiedValueSingles.Add(single);
                else if (single.BinaryID == null)
                    value.RemoveAll(vs => vs == single);
                return modified;
            }

            // Items given by name are resolved through the container for the feature and language,
            // which turns the display text into a value with an Item.
            if (feature.DataType == DataType.Item)
                importValues = importValues.Select(iv => iv.Item != null ? iv : selectableFeatureContainer
                    .GetImportValueContainerForFeature(_featureCache.GetByID(feature.ID), language)
                    .ConvertNonHierarchicalToHierarchicalImportValue(iv.ToDisplay(Quotes.Default), cell)).ToList();
            // Item features store only the item, never text.
            string text(ImportValue iv) => feature.DataType == DataType.Item ? null : iv.String;
            // The comparison is in order, so the same values in another order count as a change
            // and are rewritten.
            if (value.Singles.Select(vs => (vs.String, vs.Item)).SequenceEqual(importValues.Select(iv => (text(iv), iv.Item))))
                return Updated.No;
            // Every single is replaced, and each new one counts as modified.
            value.RemoveAll(vs => true);
            foreach (var importValue in importValues)
            {
                var single = value.AddNew();
                single.String = text(importValue);
                single.Item = importValue.Item;
                modifiedValueSingles.Add(single);
            }
            return Updated.Yes;
        }

        /// <summary>
        /// Binary changes are counted by operation kind. Otherwise all modified singles count as
        /// inserts if the value was empty before, else as updates. For example, a value with 2
        /// singles replaced by 3 adds 3 to SpecsUpdated.
        /// </summary>
        protected void updateSpecCounters(ItemsAndSpecsCounters counters, IFeature feature, int currentValueSingleCount, Updated modified,
            int modifiedValueSinglesCount, BinaryOperationContainer binaryOperationContainer)
        {
            if (modified != Updated.Yes)
                return;
            if (binaryOperationContainer != null)
            {
                counters.SpecsInserted += binaryOperationContainer.Count(o => o.OperationKind == OperationKind.AppendNew);
                counters.SpecsUpdated += binaryOperationContainer.Count(o => o.OperationKind == OperationKind.AssignNew);
                counters.SpecsDeleted += binaryOperationContainer.Count(o => o.OperationKind == OperationKind.Remove);
            }
            else if (currentValueSingleCount == 0)
            {
                counters.SpecsInserted += modifiedValueSinglesCount;
            }
            else
            {
                counters.SpecsUpdated += modifiedValueSinglesCount;
            }
        }

        protected void assignBinaryIdAndFileNameToValueSingle(ValueSingle valueSingle, string fileName, Guid binaryId)
        {
            valueSingle.BinaryID = binaryId;
            valueSingle.FileName = fileName;
            // String also takes the file name, so the value shows a text.
            valueSingle.String = fileName;
        }

        protected ValueSingle getFirstValueSingleForFeatureAndLanguageInRow(PRow row, IFeature feature, string language = null)
        {
            // Null when the row holds no value for the feature in that language.
            return row.GetValue(feature, false, language)?.AsValueSingle;
        }

        /// <summary>
        /// When true, binary features are skipped and report Updated.No.
        /// </summary>
        protected abstract bool shouldBinaryFeaturesBeIgnored();

        /// <summary>
        /// Must fill modifiedValueSingles and set binaryOperationContainer, whose operation kinds
        /// updateSpecCounters counts.
        /// </summary>
        protected abstract Updated assignExplicitBinaryValueMultipleForSupplierItems(ValueModifiedChecker valueModifiedChecker,
            ValueMultiple valueMultiple, IFeature feature, List<ImportValue> importValueList, Cell cell, List<ValueSingle> modifiedValueSingles,
            out BinaryOperationContainer binaryOperationContainer);

        protected abstract Updated assignExplicitBinaryValueSingle(ValueModifiedChecker valueModifiedChecker, IFeature feature,
            ImportValue importValue, ValueSingle valueSingle);
    }
}

namespace Renraro.ImporterCommon.Statistics
{
    using Pims.Dal.Stats;

    public enum OperatingMode { Import }

    // The step of an import the common importer last began.
    public enum ImportPhase { NotStarted, Prepare, Analyze, ResolveSelectables, ApplyValues, UploadBinaries }

    public interface IImportStatistics
    {
        void AddToLog(string line);
        void CheckPoint_Completed(OperatingMode mode, CommonImporterResult result, Exception exception, ImportPhase importPhase);
    }

    /// <summary>
    /// Counts from one TableQueryStats. Add sums field by field into a new record.
    /// </summary>
    public record TableQueryStatsSummary(int ItemsInserted, int ItemsUpdated, int ValuesInserted, int ValuesDeleted)
    {
        public TableQueryStatsSummary(TableQueryStats stats) : this(stats.ItemsInserted, stats.ItemsUpdated, stats.ValuesInserted, stats.ValuesDeleted)
        {
        }

        public TableQueryStatsSummary Add(TableQueryStatsSummary other) => new TableQueryStatsSummary(ItemsInserted + other.ItemsInserted,
            ItemsUpdated + other.ItemsUpdated, ValuesInserted + other.ValuesInserted, ValuesDeleted + other.ValuesDeleted);

        public bool IsAnythingChanged() => ItemsInserted + ItemsUpdated + ValuesInserted + ValuesDeleted > 0;

        public override string ToString() =>
            $"items inserted {ItemsInserted}, items updated {ItemsUpdated}, values inserted {ValuesInserted}, values deleted {ValuesDeleted}";
    }

    public class ItemsAndSpecsCounters
    {
        public int ItemsInserted { get; private set; }
        public int ItemsUpdated { get; private set; }
        /// <summary>
        /// Public fields so callers can add to them directly; item counts are only set as a pair.
        /// </summary>
        public int SpecsInserted, SpecsUpdated, SpecsDeleted;

        public void SetItemsCounters(int itemsInserted, int itemsUpdated) => (ItemsInserted, ItemsUpdated) = (itemsInserted, itemsUpdated);

        public bool AnythingIsDone() => ItemsInserted + ItemsUpdated + SpecsInserted + SpecsUpdated + SpecsDeleted > 0;
    }
}

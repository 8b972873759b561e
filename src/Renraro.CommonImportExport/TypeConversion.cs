/*
 * Turns spreadsheet cells into texts and into lists of ImportValue for a feature's data type, and
 * leaves date and number text to an ICommonTypesConverter. GetCellValueAsImportValues splits a
 * text cell into parts. toImportValue passes each part through ConvertCellValueToString and then
 * parses it by data type; a part that does not fit gives a value carrying an Error instead of
 * throwing. Two predicates combine an empty cell with the EmptyCellHandling setting to decide
 * whether current values are kept or deleted. CommonTypesConverter, in the second namespace, is an
 * abstract base that implements the converter interface.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Renraro.Model;
using Renraro.Model.ImporterCommon;
using Renraro.Model.ImporterExporterCommon;

namespace Renraro.CommonImportExport
{
    public interface ICommonTypesConverter
    {
        DateTime StringToDate(string s);
        string DateToToString(DateTime d);
        double StringToDouble(string s);
        string DoubleToString(double d);
    }

    // Whether a cell holds several values, and whether a value is a path of names.
    [Flags]
    public enum MultiValueHierarchyKind { Single = 0, Multi = 1, Hierarchical = 2, MultiHierarchical = 3 }

    public enum LookupKind { None, ById, ByName }

    public static class CommonImportExportUtil
    {
        // Empty headers and headers that start with this name no feature.
        public const string NotAFeaturePrefix = "!";

        public static bool IsColumnNameReferringAFeature(string columnName)
        {
            // A null, empty or whitespace header gives false, and so does a header such as
            // "!Notes".
            return !string.IsNullOrWhiteSpace(columnName) && !columnName.StartsWith(NotAFeaturePrefix);
        }
    }

    // Reads cells: several values share a cell separated by ";", path levels are separated by "\", and
    // "#DELETE" deletes the value.
    public static class TypeConversionUtil
    {
        public const string DeleteMarker = "#DELETE";

        /// <summary>
        /// Null and DBNull give "", and text is trimmed. All six numeric types are widened to
        /// double and formatted by the converter, so int 3 and double 3.0 give the same text. Any
        /// other type throws NotSupportedException, which toImportValue turns into an error value.
        /// </summary>
        public static string ConvertCellValueToString(object cellValue, ICommonTypesConverter converter)
        {
            switch (cellValue)
            {
                case null:
                case DBNull _:
                    return "";
                case string s:
                    return s.Trim();
                case DateTime d:
                    return converter.DateToToString(d);
                case bool b:
                    return b ? "true" : "false";
                case double _: case float _: case decimal _: case int _: case long _: case short _:
                    return converter.DoubleToString(Convert.ToDouble(cellValue, CultureInfo.InvariantCulture));
                default:
                    throw new NotSupportedException($"A cell of type {cellValue.GetType().Name} is not supported.");
            }
        }

        /// <summary>
        /// The cell counts as empty when it is null, DBNull or whitespace text.
        /// </summary>
        public static bool IsImportValueIsEmptyAndEmptyCellHandlingIsKeepValues(object cellValue, EmptyCellHandling emptyCellHandling)
        {
            return isEmpty(cellValue) && emptyCellHandling == EmptyCellHandling.KeepValues;
        }

        /// <summary>
        /// The delete marker is matched after trimming and ignoring case, so " #delete " deletes
        /// under any setting. An empty cell deletes only under DeleteValues.
        /// </summary>
        public static bool IsCurrentValueToBeDeleted(object cellValue, EmptyCellHandling emptyCellHandling)
        {
            return cellValue is string s && s.Trim().Equals(DeleteMarker, StringComparison.OrdinalIgnoreCase)
                || isEmpty(cellValue) && emptyCellHandling == EmptyCellHandling.DeleteValues;
        }

        // As the cell is read as a boolean: a bool, a text, or a number in DoubleToString's format ("0" is false).
        public static bool IsFalse(object cellValue, Cell cell) => parseBoolean(string.Format(CultureInfo.InvariantCulture, "{0:0.###############}", cellValue)) == false;

        // The values of a cell for a feature of the data type; a text that is no value of the type gives a value with an Error.
        public static List<ImportValue> GetCellValueAsImportValues(object cellValue, FeatureNameLanguageExt featureNameLanguage, DataType dataType,
            MultiValueHierarchyKind multiValueHierarchyKind, ICommonTypesConverter converter, Cell cell, out LookupKind lookupKind)
        {
            // Only Item features are looked up: by id when the column's name has an id designator,
            // otherwise by name. The result also goes into a local because the lambda below cannot
            // capture an out parameter.
            var kind = lookupKind = dataType != DataType.Item ? LookupKind.None : featureNameLanguage.HasIdDesignator ? LookupKind.ById : LookupKind.ByName;
            bool hierarchical = multiValueHierarchyKind.HasFlag(MultiValueHierarchyKind.Hierarchical);
            // A non-text cell, such as a DateTime or a number, stays one part. Text is split on
            // ";" only for Multi kinds, and its parts are trimmed with empty ones dropped, so "a;
            // ;b;" gives "a" and "b". A whitespace-only cell gives no parts at all.
            var parts = !(cellValue is string s) ? new[] { cellValue }
                : (multiValueHierarchyKind.HasFlag(MultiValueHierarchyKind.Multi) ? s.Split(';') : new[] { s })
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray<object>();
            return parts.Select(p => toImportValue(p, dataType, kind, hierarchical, converter)).ToList();
        }

        /// <summary>
        /// The text conversion runs first so that an unsupported cell type becomes an error value
        /// for every data type.
        /// </summary>
        private static ImportValue toImportValue(object part, DataType dataType, LookupKind lookupKind, bool hierarchical, ICommonTypesConverter converter)
        {
            string text;
            try
            {
                text = ConvertCellValueToString(part, converter);
            }
            catch (NotSupportedException e)
            {
                return new ImportValue(null, Error: e.Message);
            }
            switch (dataType)
            {
                case DataType.Number:
                    // Text goes through the converter's parser, DateTime and bool parts are no
                    // number, and other parts are numeric and convert directly. The "R" invariant
                    // format keeps a value such as 0.1 as "0.1" in any culture.
                    double? number = part is string ? convert(() => converter.StringToDouble(text))
                        : part is DateTime || part is bool ? null : Convert.ToDouble(part, CultureInfo.InvariantCulture);
                    return number == null ? error(text, "a number") : new ImportValue(number.Value.ToString("R", CultureInfo.InvariantCulture));
                case DataType.Date:
                    // Only DateTime parts and parseable texts are dates, and the time of day is
                    // dropped by the yyyy-MM-dd format.
                    DateTime? date = part is DateTime d ? d : part is string ? convert(() => converter.StringToDate(text)) : null;
                    return date == null ? error(text, "a date") : new ImportValue(date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                case DataType.Boolean:
                case DataType.TriStateBoolean:
                    // The converted text is parsed, so a bool cell gives "true" or "false". A
                    // number cell counts as a boolean only if the converter renders it as "1" or
                    // "0".
                    bool? boolean = parseBoolean(text);
                    return boolean == null ? error(text, "a boolean") : new ImportValue(boolean.Value ? "true" : "false");
                case DataType.Item when lookupKind == LookupKind.ById:
                    // An id must be an invariant integer; the resulting value carries the id and
                    // no text.
                    return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? new ImportValue(null, id) : error(text, "an item id");
                case DataType.Item:
                    // A by-name item keeps its text plus a list of trimmed levels. A hierarchical
                    // part is split on ImportValue.PathSeparator; otherwise the whole text is the
                    // only level.
                    return new ImportValue(text, null, (hierarchical ? text.Split(ImportValue.PathSeparator) : new[] { text }).Select(l => l.Trim()).ToList());
                default:
                    return new ImportValue(text);
            }
        }

        private static ImportValue error(string text, string what) => new ImportValue(text, Error: $"'{text}' is not {what}");

        /// <summary>
        /// Only a FormatException becomes null; any other exception from the converter propagates.
        /// </summary>
        private static T? convert<T>(Func<T> convert) where T : struct
        {
            try
            {
                return convert();
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static bool? parseBoolean(string s)
        {
            // After trimming and lower-casing, only true/yes/1 and false/no/0 are accepted, so "Y"
            // or "" gives null.
            switch (s.Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "1":
                    return true;
                case "false": case "no": case "0":
                    return false;
                default:
                    return null;
            }
        }

        private static bool isEmpty(object cellValue) => cellValue == null || cellValue is DBNull || cellValue is string s && s.Trim().Length == 0;
    }
}

namespace Renraro.PTableImporterExporterCommon
{
    using Renraro.CommonImportExport;

    public abstract class CommonTypesConverter : ICommonTypesConverter
    {
        public abstract DateTime StringToDate(string s);
        public abstract string DateToToString(DateTime d);
        public abstract double StringToDouble(string s);
        public abstract string DoubleToString(double d);
    }
}

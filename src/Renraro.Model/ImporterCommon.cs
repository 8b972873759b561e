using System;
using System.Collections.Generic;
using System.Linq;

namespace Renraro.Model.ImporterCommon
{
    public enum CellKind { Any }

    public enum ImportKind { SupplierItems }

    public enum BaseKind { Supplier }

    public enum IsKeyFeature { No }

    public enum Updated { No, Yes }

    public enum MandatoryValuesHandling { FailInStory, Ignore }

    public enum BehaviorIfNotFound { ThrowError }

    public enum EmptyCellHandling { KeepValues, DeleteValues }

    // A sheet cell: 1-based column, and 1-based row counted from the first row under the headers.
    public record Cell(int ColumnIndex, int RowIndex, CellKind Kind = CellKind.Any)
    {
        public override string ToString() => $"[column {ColumnIndex}, row {RowIndex}]";
    }

    // A value read from a cell. String: text, file name, or the invariant form of a number (round-trip),
    // date (yyyy-MM-dd) or boolean (true/false). Item: the referenced item. Hierarchy: the names of a value
    // given by name on an item feature. Error: why the text is no value of the feature.
    public record ImportValue(string String, int? Item = null, List<string> Hierarchy = null, string Error = null)
    {
        public const string PathSeparator = "\\";

        public string ToDisplay(Quotes quotes) => Hierarchy != null ? string.Join(PathSeparator, Hierarchy) : String ?? Item?.ToString();

        public override string ToString() => ToDisplay(Quotes.Default);
    }
}

namespace Renraro.Model.ImporterExporterCommon
{
    // What a column header says: "Feature" or "Feature:language", followed by "#id" when the cells hold item ids.
    public class FeatureNameLanguageExt
    {
        public const string IdDesignator = "#id";

        public FeatureNameLanguageExt(string columnName)
        {
            ColumnName = columnName;
            string name = columnName.Trim();
            HasIdDesignator = name.EndsWith(IdDesignator, StringComparison.OrdinalIgnoreCase);
            if (HasIdDesignator)
                name = name.Substring(0, name.Length - IdDesignator.Length);
            int colon = name.LastIndexOf(':');
            Name = (colon < 0 ? name : name.Substring(0, colon)).Trim();
            Language = colon < 0 ? null : name.Substring(colon + 1).Trim();
        }

        public string ColumnName { get; }
        public string Name { get; }
        public string Language { get; }
        public bool HasIdDesignator { get; }
    }

    public static class FeatureNameLanguageUtil
    {
        public static IEnumerable<string> GetDistinctLanguagesFromFeatureNameLanguages(IEnumerable<FeatureNameLanguageExt> featureNameLanguageExts)
        {
            return featureNameLanguageExts.Where(f => f.Language != null).Select(f => f.Language).Distinct().ToList();
        }
    }
}

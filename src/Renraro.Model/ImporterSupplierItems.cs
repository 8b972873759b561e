/*
 * Defines a supplier item's compound key, an equality comparer for it, and the settings a
 * supplier-items import reads. The comparer makes key sets and lookups treat identifiers that
 * differ only in letter case as the same, while keys must match exactly. The import reads the
 * settings through the interface, and the settings class supplies the defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Renraro.Model.ImporterCommon;
using Renraro.Model.SupplierPortal;

namespace Renraro.Model.ImporterSupplierItems
{
    /// <summary>
    /// Chooses what the import does with a row whose item is Locked; the settings class defaults it
    /// to NotAllowed.
    /// </summary>
    public enum LockedItemHandling { IgnoreRow, UpdateItem, NotAllowed }

    // A supplier item's key: its supplier identifier (first column) and supplier key (second column).
    public record SupplierCompoundKey(string Identifier, string Key)
    {
        public override string ToString() => $"(Supplier Identifier '{Identifier}', Supplier Key '{Key}')";
    }

    // Identifiers compare case-insensitively, keys exactly.
    public class SupplierCompoundKeyEqualityComparer : IEqualityComparer<SupplierCompoundKey>
    {
        public bool Equals(SupplierCompoundKey x, SupplierCompoundKey y)
        {
            return string.Equals(x?.Identifier, y?.Identifier, StringComparison.OrdinalIgnoreCase) && x?.Key == y?.Key;
        }

        public int GetHashCode(SupplierCompoundKey obj)
        {
            // Hashing the identifier with the same case-insensitive comparer keeps the hash
            // consistent with Equals, so ("ABC", "k1") and ("abc", "k1") are equal and hash alike.
            // A null identifier hashes like an empty one.
            return HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Identifier ?? ""), obj.Key);
        }
    }

    public interface IImportSupplierItemsSettings
    {
        CultureInfo DataCulture { get; }
        int CommandTimeout { get; }
        MandatoryValuesHandling MandatoryValuesHandling { get; }
        SupplierItemStatus WantedNewItemStatus { get; }
        LockedItemHandling LockedItemHandling { get; }
        EmptyCellHandling EmptyCellHandling { get; }
    }

    public class ImportSupplierItemsSettings : IImportSupplierItemsSettings
    {
        // Name or id of the base feature of the supplier items.
        public string BaseFeatureName { get; set; }
        /// <summary>
        /// The defaults are a timeout of 30, the invariant culture for reading data and NotAllowed
        /// for locked rows. The remaining enum settings start at their first member: FailInStory,
        /// Draft and KeepValues.
        /// </summary>
        public int CommandTimeout { get; set; } = 30;
        public CultureInfo DataCulture { get; set; } = CultureInfo.InvariantCulture;
        public MandatoryValuesHandling MandatoryValuesHandling { get; set; }
        public SupplierItemStatus WantedNewItemStatus { get; set; }
        public LockedItemHandling LockedItemHandling { get; set; } = LockedItemHandling.NotAllowed;
        public EmptyCellHandling EmptyCellHandling { get; set; }
    }
}

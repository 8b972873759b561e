using System;
using System.Collections.Generic;
using System.Linq;

using Pims.Api;
using Pims.Dal.Update;
using Renraro.Model.ImporterExporterCommon;
using Renraro.Model.ImporterSupplierItems;
using Renraro.Model.SupplierPortal;

namespace Renraro.SupplierItemCommand
{
    public enum ItemIdPairKind { OnKeyMatchedItem }

    public enum InitiateKind { Import }

    // Story: the rows of this import that are new and wanted as Submitted.
    public enum SupplierRowsToMatch { Story }

    // Supplier items of an exposed base feature to accept onto standard items; for values, with the columns changed
    // in each item (for items: null).
    public class SupplierItemCommand
    {
        private readonly Dictionary<int, List<FeatureNameLanguageExt>> _changedColumns;

        internal SupplierItemCommand(ISupplierPortalExposedBaseFeature exposedBaseFeature, IPTable supplierItems,
            Dictionary<int, List<FeatureNameLanguageExt>> changedColumns)
        {
            (ExposedBaseFeature, SupplierItems, _changedColumns) = (exposedBaseFeature, supplierItems, changedColumns);
        }

        public ISupplierPortalExposedBaseFeature ExposedBaseFeature { get; }
        public IPTable SupplierItems { get; }
        internal IEnumerable<int> ItemIds => _changedColumns.Keys;

        public bool IsItemIdInvolved(int itemId) => _changedColumns.ContainsKey(itemId);

        internal List<FeatureNameLanguageExt> GetChangedColumns(int itemId) => _changedColumns[itemId];
    }

    public record ChangeIdPair(ItemIdPairKind ItemIdPairKind, int SupplierItemId, int? StandardItemId);

    public class ChangeIdPairContainer : List<ChangeIdPair>;

    // The supplier items that matched a standard item.
    public class ItemsMatchedContainer : HashSet<int>;

    // The temporary id of the standard item created for each supplier item.
    public class SupplierToStandardItemIdMap : Dictionary<int, int>;

    public class AcceptItemsCounters
    {
        public int ItemsCreated { get; internal set; }
        public int ValueSinglesCopied { get; internal set; }
    }

    public class AcceptValuesCounters
    {
        public int ValueSinglesCopied { get; internal set; }
        public int ValuesDeleted { get; internal set; }
    }

    // The supplier rows to match, with their organizations and compound keys.
    public class OrganizationsKeysContainer : List<(PRow Row, IOrganization Organization, SupplierCompoundKey Key)>
    {
        public int OrganizationCount => this.Select(r => r.Organization.Id).Distinct().Count();
        public int SupplierCompoundKeyCount => Count;
    }

    // Standard items that hold the compound keys of supplier rows, and the supplier items linked to them.
    public record MatchingStandardItems(List<PRow> Rows, List<PRow> LinkedSupplierItems);

    public class SupplierCompoundKeyFoundOnMultipleStandardItems : Exception
    {
        public SupplierCompoundKeyFoundOnMultipleStandardItems(SupplierCompoundKey supplierCompoundKey, IEnumerable<int> standardItemIds)
            : base($"{supplierCompoundKey} is held by several standard items ({string.Join(", ", standardItemIds)}).")
        {
            SupplierCompoundKey = supplierCompoundKey;
        }

        public SupplierCompoundKey SupplierCompoundKey { get; }
    }

    public class SupplierFoundMatchingStandardItemLinkedToAnotherSupplierItem : Exception
    {
        public SupplierFoundMatchingStandardItemLinkedToAnotherSupplierItem(SupplierCompoundKey supplierCompoundKeyMatching,
            int matchingLinkedStandardItemId, string matchingStandarItemValue, int alreadyLinkedSupplierItemId,
            SupplierCompoundKey supplierCompoundKeyOnLinkedSupplierItem)
            : base($"The standard item {matchingLinkedStandardItemId} ('{matchingStandarItemValue}') matching {supplierCompoundKeyMatching} " +
                   $"is linked to supplier item {alreadyLinkedSupplierItemId} {supplierCompoundKeyOnLinkedSupplierItem}.")
        {
            SupplierCompoundKeyMatching = supplierCompoundKeyMatching;
            MatchingLinkedStandardItemId = matchingLinkedStandardItemId;
            MatchingStandarItemValue = matchingStandarItemValue;
            AlreadyLinkedSupplierItemId = alreadyLinkedSupplierItemId;
            SupplierCompoundKeyOnLinkedSupplierItem = supplierCompoundKeyOnLinkedSupplierItem;
        }

        public SupplierCompoundKey SupplierCompoundKeyMatching { get; }
        public int MatchingLinkedStandardItemId { get; }
        public string MatchingStandarItemValue { get; }
        public int AlreadyLinkedSupplierItemId { get; }
        public SupplierCompoundKey SupplierCompoundKeyOnLinkedSupplierItem { get; }
    }

    public static class NegativeStandardItemIdResolver
    {
        // The database id of the standard item created for the supplier item; null when none was.
        public static int? GetResolvedStandardItemIdFromSupplierItemId(int supplierItemId, SupplierToStandardItemIdMap map, ItemIdMap standardItemIds)
        {
            return map.TryGetValue(supplierItemId, out int standardItemId) ? standardItemIds.GetResolvedId(standardItemId) : null;
        }
    }
}

namespace Renraro.Api.PTableCopy
{
    public record BinaryIdPair(Guid SourceBinaryID, Guid DestinationBinaryID);

    // Binaries to copy: each copied value single got a new binary id.
    public class BinaryIdPairContainer : List<BinaryIdPair>;
}

/*
 * Carries out the steps of accepting supplier items onto standard items. The factory builds a
 * SupplierItemCommand when the exposed base feature auto-accepts, either for new Submitted rows or
 * for rows the import changed. Matching reads each new row's organization and compound key,
 * queries standard items by key, pairs each row with at most one standard item, and refuses
 * ambiguous or already-linked matches. Matched rows are then linked, unmatched ones become new
 * standard rows, differing specs are flagged, and values and binaries are copied. Matching has to
 * come before creation, because unmatched rows are those missing from ItemsMatchedContainer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

using Pims;
using Pims.Api;
using Pims.Api.Queries;
using Pims.Dal;
using Renraro.Api;
using Renraro.Api.PTableCopy;
using Renraro.Data;
using Renraro.ImporterCommon;
using Renraro.ImporterSupplierItems;
using Renraro.Model;
using Renraro.Model.ImporterExporterCommon;
using Renraro.Model.ImporterSupplierCatalog.Internal.SupplierItems;
using Renraro.Model.ImporterSupplierItems;
using Renraro.Model.SupplierPortal;

namespace Renraro.SupplierItemCommand
{
    public static class SupplierCommandAutoAcceptFactory
    {
        // A command for the new Submitted items when their exposure accepts new items automatically; else null.
        public static SupplierItemCommand GetAutoAcceptItemSupplierItemCommandFromSupplierPTable(ICache cache, IPTable supplierItems)
        {
            var exposedBaseFeature = cache.SupplierPortalExposedBaseFeatures.GetByBaseFeatureId(supplierItems.BaseFeature.ID);
            var rows = OrganizationHelper.GetStoryRows(supplierItems);
            // Yields null when the exposure is null, when AutoAcceptItems is false or when there
            // are no story rows. Each item's changed columns are null, since item acceptance only
            // asks IsItemIdInvolved.
            return exposedBaseFeature?.AutoAcceptItems == true && rows.Any()
                ? new SupplierItemCommand(exposedBaseFeature, supplierItems, rows.ToDictionary(r => r.ItemID, r => (List<FeatureNameLanguageExt>)null))
                : null;
        }

        // A command for the rows the import changed when their exposure accepts changed values automatically; else null.
        // A locked row takes part only when locked rows are updated.
        public static SupplierItemCommand GetAutoAcceptValuesSupplierItemCommandFromUpdatedItems(ICache cache, List<PRow> rows,
            ModifiedItemsContainer modified, LockedItemHandling lockedItemHandling)
        {
            // A row counts as changed when modified has an entry for its item id. A Locked row is
            // left out unless LockedItemHandling is UpdateItem, so under IgnoreRow or NotAllowed
            // it never reaches acceptance.
            var changedRows = rows.Where(r => modified.ContainsKey(r.ItemID)
                && (r.Status != SupplierItemStatus.Locked || lockedItemHandling == LockedItemHandling.UpdateItem)).ToList();
            // The exposure and the table come from the first changed row only, so the rows passed
            // in are expected to share one table. With no changed rows the exposure stays null and
            // no command is built.
            var exposedBaseFeature = changedRows.Any() ? cache.SupplierPortalExposedBaseFeatures.GetByBaseFeatureId(changedRows[0].Table.BaseFeature.ID) : null;
            return exposedBaseFeature?.AutoAcceptValues == true
                ? new SupplierItemCommand(exposedBaseFeature, changedRows[0].Table, changedRows.ToDictionary(r => r.ItemID, r => modified[r.ItemID].Keys.ToList()))
                : null;
        }
    }

    public static class OrganizationHelper
    {
        public static OrganizationsKeysContainer GetOrganizationKeysContainer(ISupplierPortalExposedBaseFeature exposedBaseFeature,
            IPTable supplierItems, IOrganizationsDb organizationsDb, SupplierRowsToMatch rowsToMatch)
        {
            // Each story row's SupplierId must match exactly one organization, or Single throws.
            var organizations = organizationsDb.GetOrganizations();
            var container = new OrganizationsKeysContainer();
            container.AddRange(GetStoryRows(supplierItems).Select(r => (r, (IOrganization)organizations.Single(o => o.Id == r.SupplierId),
                MatchItemsHelper.GetSupplierCompoundKey(r, supplierItems.SesInfo.Cache.SupplierPortal.Get(), exposedBaseFeature))));
            return container;
        }

        // The rows of SupplierRowsToMatch.Story.
        internal static List<PRow> GetStoryRows(IPTable supplierItems)
        {
            // Story rows have a negative item id, the form that new rows take in AddNewRow below,
            // and the status Submitted. A Draft row, or a row with a positive id, is never
            // matched.
            return supplierItems.Rows.Where(r => r.ItemID < 0 && r.Status == SupplierItemStatus.Submitted).ToList();
        }
    }

    public static class MatchItemsHelper
    {
        // The standard items with the ids, with the features of supplier items, in the command's languages.
        public static PTable FetchStandardItemsMatchingItemIds(ITable tableDal, IDbTransaction trans,
            ISupplierPortalExposedBaseFeature exposedBaseFeature, SupplierItemCommand command, List<int> standardItemIds)
        {
            var cache = tableDal.SesInfo.Cache;
            // The exposure must have a KeyFeatureId, because .Value throws otherwise.
            var query = ImportQueryUtil.GetExposedAndItemDependentFeaturesForSupplierItems(cache, cache.Features.GetByID(exposedBaseFeature.BaseFeatureId),
                cache.Features.GetByID(exposedBaseFeature.KeyFeatureId.Value), command.SupplierItems.Languages, standardItemIds);
            return (PTable)tableDal.ExecuteQuery(new PXmlQuery(query), SecurityHandling.Bypassed, trans);
        }

        // The standard items (without supplier) holding the compound key of a row to match, and the supplier items linked to them.
        public static MatchingStandardItems FetchStandardItemsMatchingSupplierIdentifierAndKey(ITable tableDal, IDbTransaction trans,
            ISupplierPortalGeneralSettings supplierPortal, ISupplierPortalExposedBaseFeature exposedBaseFeature, OrganizationsKeysContainer organizationsKeys)
        {
            // The set merges keys that differ only in identifier case, so (ABC, k1) and (abc, k1)
            // count once.
            var keys = new HashSet<SupplierCompoundKey>(organizationsKeys.Select(r => r.Key), new SupplierCompoundKeyEqualityComparer());
            // Keys compare exactly, identifiers case-insensitively: only the key is compared in the query.
            var standardItems = fetchKeys(tableDal, trans, supplierPortal, exposedBaseFeature, clause(exposedBaseFeature.KeyFeatureId, keys.Select(k => k.Key)))
                .Where(r => r.SupplierId == null && keys.Contains(GetSupplierCompoundKey(r, supplierPortal, exposedBaseFeature))).ToList();
            // The key-only query can return too much, so the result is filtered in memory to
            // standard items without a supplier whose full compound key is in the set. The second
            // query fetches the supplier items whose _LinkItemId points at one of those standard
            // items.
            return new MatchingStandardItems(standardItems,
                fetchKeys(tableDal, trans, supplierPortal, exposedBaseFeature, clause("_LinkItemId", standardItems.Select(r => r.ItemID))).ToList());
        }

        // Pairs each row to match with the standard item holding its key; a key on several standard items, or on one
        // linked to a supplier item already, stops the import.
        public static void ConstructContainerClasses(ISupplierPortalGeneralSettings supplierPortal, ISupplierPortalExposedBaseFeature exposedBaseFeature,
            IPTable supplierItems, OrganizationsKeysContainer organizationsKeys, MatchingStandardItems standardItems,
            out ChangeIdPairContainer changeIdPairContainer, out ItemsMatchedContainer itemsMatchedContainer)
        {
            (changeIdPairContainer, itemsMatchedContainer) = (new ChangeIdPairContainer(), new ItemsMatchedContainer());
            // The lookup uses the same comparer as the key set, so a row keyed (abc, k1) finds a
            // standard item keyed (ABC, k1).
            var standardItemsByKey = standardItems.Rows.ToLookup(r => GetSupplierCompoundKey(r, supplierPortal, exposedBaseFeature),
                new SupplierCompoundKeyEqualityComparer());
            // A row whose key is on no standard item enters neither container, so
            // CreatePTableWithStandardItemsNotMatched later treats it as unmatched.
            foreach (var row in organizationsKeys.Where(r => standardItemsByKey.Contains(r.Key)))
            {
                var matches = standardItemsByKey[row.Key].ToList();
                if (matches.Count > 1)
                    throw new SupplierCompoundKeyFoundOnMultipleStandardItems(row.Key, matches.Select(m => m.ItemID));
                // Any supplier item already linked to the matched standard item stops the import;
                // the first one found is named.
                var linked = standardItems.LinkedSupplierItems.Find(s => s.LinkItemId == matches[0].ItemID);
                if (linked != null)
                    throw new SupplierFoundMatchingStandardItemLinkedToAnotherSupplierItem(row.Key, matches[0].ItemID, row.Key.Key,
                        linked.ItemID, GetSupplierCompoundKey(linked, supplierPortal, exposedBaseFeature));
                // The pair drives linking and spec comparison, and the matched set keeps the row
                // out of item creation.
                changeIdPairContainer.Add(new ChangeIdPair(ItemIdPairKind.OnKeyMatchedItem, row.Row.ItemID, matches[0].ItemID));
                itemsMatchedContainer.Add(row.Row.ItemID);
            }
        }

        internal static SupplierCompoundKey GetSupplierCompoundKey(PRow row, ISupplierPortalGeneralSettings supplierPortal,
            ISupplierPortalExposedBaseFeature exposedBaseFeature)
        {
            // Only the language-independent value counts. A missing value gives a null part, so
            // two rows that lack both parts produce equal keys.
            string text(int? featureId) => row.Values.FirstOrDefault(v => v.Feature.ID == featureId && v.Language == null)?.AsValueSingle?.String;
            return new SupplierCompoundKey(text(supplierPortal.SupplierIdentifierFeatureId), text(exposedBaseFeature.KeyFeatureId));
        }

        private static IReadOnlyList<PRow> fetchKeys(ITable tableDal, IDbTransaction trans, ISupplierPortalGeneralSettings supplierPortal,
            ISupplierPortalExposedBaseFeature exposedBaseFeature, params XElement[] clauses)
        {
            // Selects only the identifier and key features, with no languages, from the PMD
            // repository of the base feature; the clauses form the Where.
            var query = new XDocument(new XElement("Query",
                new XElement("Select", new XAttribute("languages", "NoLanguage"), new XElement("Feature", new XAttribute("id", supplierPortal.SupplierIdentifierFeatureId)),
                    new XElement("Feature", new XAttribute("id", exposedBaseFeature.KeyFeatureId))),
                new XElement("From", new XAttribute("id", exposedBaseFeature.BaseFeatureId), new XAttribute("repository", Repository.PMD),
                    new XAttribute("InContextOf", exposedBaseFeature.BaseFeatureId)),
                new XElement("Where", clauses)));
            return tableDal.ExecuteQuery(new PXmlQuery(query), SecurityHandling.Bypassed, trans).Rows;
        }

        /// <summary>
        /// Values are deduplicated, so a key shared by many rows appears only once in the In list.
        /// </summary>
        private static XElement clause<T>(object id, IEnumerable<T> values) => new XElement("Clause", new XAttribute("id", id),
            new XAttribute("operator", ClauseOperator.In), values.Distinct().Select(v => new XElement("Value", v)));
    }

    public static class AcceptItemsHelper
    {
        public static void SetLinkItemIdOnSupplierItems(IPTable supplierItems, ChangeIdPairContainer changeIdPairContainer, out int itemsUpdated)
        {
            // A null container counts as empty, so nothing is linked and itemsUpdated stays 0.
            itemsUpdated = 0;
            foreach (var pair in changeIdPairContainer?.Where(p => p.ItemIdPairKind == ItemIdPairKind.OnKeyMatchedItem) ?? new List<ChangeIdPair>())
            {
                supplierItems.FindByID(pair.SupplierItemId).LinkItemId = pair.StandardItemId;
                itemsUpdated++;
            }
        }

        // A new standard item, with the values copied, for each supplier item of the command that matched none.
        public static PTable CreatePTableWithStandardItemsNotMatched(ISesInfo sesInfo, IPTable supplierItems, SupplierItemCommand command,
            OrganizationsKeysContainer organizationsKeys, ItemsMatchedContainer itemsMatched, out BinaryIdPairContainer binaryIdPairs,
            out SupplierToStandardItemIdMap supplierToStandardItemIdMap, out AcceptItemsCounters counters)
        {
            var standardItems = new PTable(sesInfo, supplierItems.BaseFeature, supplierItems.Columns, supplierItems.Languages);
            (binaryIdPairs, supplierToStandardItemIdMap, counters) = (new BinaryIdPairContainer(), new SupplierToStandardItemIdMap(), new AcceptItemsCounters());
            int userId = sesInfo.CommonUserInfo.UserId;
            foreach (var supplierRow in organizationsKeys.Select(r => r.Row).Where(r => command.IsItemIdInvolved(r.ItemID) && !itemsMatched.Contains(r.ItemID)))
            {
                // Temporary ids count down from -1 along with ItemsCreated, so the first new row
                // is -1 and the second -2. The status and brand are their defaults, and the
                // current user's id is passed twice.
                var standardRow = standardItems.AddNewRow(-(counters.ItemsCreated + 1), 0, 0, default(SupplierItemStatus), null, standardItems.BaseFeature,
                    null, default(ItemBrand), 0, userId, userId);
                // The whole supplier row is copied, and the counter adds the number of singles in
                // each value.
                foreach (var value in supplierRow.Values.ToList())
                    counters.ValueSinglesCopied += AcceptValuesHelper.CopyValue(value, standardRow, binaryIdPairs);
                // Records the temporary id, which NegativeStandardItemIdResolver later turns into
                // the saved id.
                supplierToStandardItemIdMap.Add(supplierRow.ItemID, standardRow.ItemID);
                counters.ItemsCreated++;
            }
            return standardItems;
        }

        // The specs of key-matched supplier items that differ from their standard item's await the owner.
        public static void SetSpecStatusToAwaitOwnerOnKeyMatchedItemsToDifferingSpecs(ISesInfo sesInfo, IPTable supplierItems,
            SupplierItemCommand command, ChangeIdPairContainer changeIdPairContainer, List<Feature> features, IDbTransaction trans)
        {
            // With no key-matched pairs among the command's items, no query runs and standardItems
            // stays null; the loop then never reads it.
            var pairs = changeIdPairContainer.Where(p => p.ItemIdPairKind == ItemIdPairKind.OnKeyMatchedItem && command.IsItemIdInvolved(p.SupplierItemId)).ToList();
            var standardItems = pairs.Any() ? MatchItemsHelper.FetchStandardItemsMatchingItemIds(sesInfo.DAL.Table, trans, command.ExposedBaseFeature,
                command, pairs.Select(p => p.StandardItemId.Value).ToList()) : null;
            foreach (var pair in pairs)
            {
                var supplierRow = supplierItems.FindByID(pair.SupplierItemId);
                // A value differs when its feature is in features and its (String, Item) sequence,
                // taken in order, differs from the standard item's value in the same language. For
                // example, [a, b] against [b, a] differs.
                foreach (var value in supplierRow.Values.Where(v => features.Any(f => f.ID == v.Feature.ID)
                             && !AcceptValuesHelper.HoldSameValues(v, standardItems.FindByID(pair.StandardItemId.Value).GetValue(v.Feature, false, v.Language))))
                {
                    // Every single of a differing value is set to AwaitOwner, including any single
                    // that equals the standard item's.
                    foreach (var single in value.Singles)
                        single.Status = SupplierSpecStatus.AwaitOwner;
                    supplierRow.SetModified();
                }
            }
        }
    }

    public static class AcceptValuesHelper
    {
        // Copies the changed values of each supplier item of the command onto its linked standard item, where a value the
        // supplier deleted is deleted; the copied specs are accepted.
        public static void DoAcceptValues(SupplierItemCommand command, IPTable supplierItems, PTable standardItems, InitiateKind kind,
            out BinaryIdPairContainer binaryIdPairs, out AcceptValuesCounters counters)
        {
            (binaryIdPairs, counters) = (new BinaryIdPairContainer(), new AcceptValuesCounters());
            // Each item needs LinkItemId set (Value throws otherwise) and its standard item loaded
            // in standardItems.
            foreach (int itemId in command.ItemIds)
            {
                var supplierRow = supplierItems.FindByID(itemId);
                var standardRow = standardItems.FindByID(supplierRow.LinkItemId.Value);
                foreach (var column in command.GetChangedColumns(itemId))
                {
                    var feature = supplierItems.Columns.GetFeature(column.Name);
                    // A column the supplier row has a value for is copied over. A column it lacks
                    // clears the standard item's value in that language, if one exists, and counts
                    // as a deletion; for example, a cleared Color:en empties Color:en on the
                    // standard item.
                    if (supplierRow.GetValue(feature, false, column.Language) is ValueMultiple value)
                    {
                        counters.ValueSinglesCopied += CopyValue(value, standardRow, binaryIdPairs);
                    }
                    else if (standardRow.GetValue(feature, false, column.Language) is ValueMultiple deleted)
                    {
                        deleted.RemoveAll(vs => true);
                        counters.ValuesDeleted++;
                    }
                }
                // CopyValue also changes the status of the supplier's singles, so the supplier row
                // is marked as well.
                standardRow.SetModified();
                supplierRow.SetModified();
            }
        }

        // Makes the row's value hold copies of the value's singles, each binary under a new id, and accepts them.
        internal static int CopyValue(ValueMultiple value, PRow destination, BinaryIdPairContainer binaryIdPairs)
        {
            // The destination is emptied first, so the copy replaces rather than merges: a
            // standard [x] with a supplier [a, b] becomes [a, b].
            var copy = destination.GetValue(value.Feature, true, value.Language);
            copy.RemoveAll(vs => true);
            foreach (var single in value.Singles)
            {
                var singleCopy = copy.AddNew();
                (singleCopy.String, singleCopy.Item, singleCopy.FileName) = (single.String, single.Item, single.FileName);
                // Each binary gets a fresh Guid, and the (source, destination) pair is recorded so
                // the binary data can be copied separately.
                if (single.BinaryID != null)
                    binaryIdPairs.Add(new BinaryIdPair(single.BinaryID.Value, (singleCopy.BinaryID = Guid.NewGuid()).Value));
                // The source single is accepted once it is copied, and an empty value adds 0 to
                // the count.
                single.Status = SupplierSpecStatus.Accepted;
            }
            return value.Singles.Count;
        }

        internal static bool HoldSameValues(ValueMultiple value, ValueMultiple other)
        {
            // A null other compares as empty, so a value with no singles matches a missing value.
            return value.Singles.Select(vs => (vs.String, vs.Item)).SequenceEqual(other?.Singles.Select(vs => (vs.String, vs.Item)) ?? new List<(string, int?)>());
        }
    }
}

/*
 * Checks a supplier items import before any item is read or written. The portal and
 * exposed-base-feature configuration and the import settings come first, then the headers, the
 * compound key of each row and the languages written to. Finally the identifiers are resolved to
 * organizations, and each row must belong to a known organization and, for an organization user,
 * to the user's own. Every check throws its own importer exception naming the column, cell or key
 * at fault, so the first failure ends the run. Column and row numbers handed to those exceptions
 * count from 1 over the DataTable, so row 1 is Rows[0].
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Renraro.Api;
using Renraro.CommonImportExport;
using Renraro.CommonSuplierItemsImporterExporter;
using Renraro.ImporterCommon;
using Renraro.ImporterSupplierItems.Statistics;
using Renraro.Model;
using Renraro.Model.ImporterCommon;
using Renraro.Model.ImporterExporterCommon;
using Renraro.Model.ImporterSupplierItems;
using Renraro.Model.SupplierPortal;
using Renraro.Security;

namespace Renraro.ImporterSupplierItems
{
    // Refuses a configuration, settings or sheet before anything is read or written.
    public static class ValidateDataTable
    {
        /// <summary>
        /// getSupplierItemIdentifierValue turns an item id into identifier text.
        /// getOrganizationContainer builds the organization lookup for a list of identifiers.
        /// organizationContainer is assigned only once every configuration, header, key and
        /// language check has passed.
        /// </summary>
        public static void PreValidateImportedData(ISupplierPortalExposedBaseFeature exposedBaseFeature,
            Func<int, string> getSupplierItemIdentifierValue, Func<IEnumerable<string>, OrganizationContainer> getOrganizationContainer,
            ICache cache, ICommonUserInfo commonUserInfo, DataTable importDataTable, Invoker invoker, IImportSupplierItemsSettings settings,
            ICommonTypesConverter converter, ISupplierItemsStatistics statistics, IDbTransaction trans, out OrganizationContainer organizationContainer)
        {
            var supplierPortal = cache.SupplierPortal.Get();
            // The configuration checks come before any data is looked at. The .Value reads on the
            // headers call below rely on the two id null checks here.
            if (exposedBaseFeature == null)
                throw new PImportProductFeatureNotSet("The base feature is not exposed to suppliers.");
            if (supplierPortal.SupplierIdentifierFeatureId == null)
                throw new PImportSupplierIdentifierFeatureNotSet("The supplier portal has no Supplier Identifier feature.");
            if (exposedBaseFeature.KeyFeatureId == null)
                throw new PImportSupplierKeyFeatureNotSet("The exposed base feature has no Supplier Key feature.");
            if (exposedBaseFeature.CategoryFeatureId == null)
                throw new PImportCategoryFeatureNotSet("The exposed base feature has no category feature.");
            // New items may only start as Draft or Submitted; any other wanted status is refused
            // whoever imports.
            if (settings.WantedNewItemStatus != SupplierItemStatus.Draft && settings.WantedNewItemStatus != SupplierItemStatus.Submitted)
                throw new PImportNotAllowedWantedStatus($"New items may be wanted as Draft or Submitted, not {settings.WantedNewItemStatus}.");
            // Only organization users are held to this: when they submit new items, mandatory
            // values must be handled with FailInStory.
            if (commonUserInfo.IsOrganizationUser && settings.WantedNewItemStatus == SupplierItemStatus.Submitted
                && settings.MandatoryValuesHandling != MandatoryValuesHandling.FailInStory)
                throw new PImportOrganizationUsersMayNotIgnoreMandatoryValuesCheckWhenImportingAndSubmitting(
                    "Organization users who submit new items must have their mandatory values checked.");
            validateHeaders(exposedBaseFeature, cache, importDataTable,
                cache.Features.GetByID(supplierPortal.SupplierIdentifierFeatureId.Value), cache.Features.GetByID(exposedBaseFeature.KeyFeatureId.Value));
            // The loop below and validateLanguages read keys[row - 1] as the key of DataTable row
            // row, and take keys.Count as the row count. Every row either adds a key or throws.
            var keys = validateKeys(importDataTable, converter);
            validateLanguages(commonUserInfo, importDataTable, keys, settings.EmptyCellHandling);

            // Identifiers are looked up once for all rows, de-duplicated case-insensitively.
            organizationContainer = getOrganizationContainer(keys.Select(k => k.Identifier).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            // A null own identifier (user not in an organization) turns off the own-organization
            // check below. An organization without an identifier item passes 0 to the lookup.
            string ownIdentifier = commonUserInfo.IsOrganizationUser
                ? getSupplierItemIdentifierValue(commonUserInfo.OrganizationUserInfo.OrganizationExtended.SupplierIdentifierItemId ?? 0) : null;
            for (int row = 1; row <= keys.Count; row++)
            {
                var key = keys[row - 1];
                // Column 1 is the Supplier Identifier column, as validateHeaders has required.
                if (organizationContainer.GetOrganization(key.Identifier) == null)
                    throw new PImportUnknownSupplierIdentifier($"No organization has the Supplier Identifier '{key.Identifier}'.", 1, row, key);
                // Compared case-insensitively, so "ABC" and "abc" count as the same organization.
                if (ownIdentifier != null && !string.Equals(ownIdentifier, key.Identifier, StringComparison.OrdinalIgnoreCase))
                    throw new PImportCantImportToOtherOrganizationThanUsersOwn($"You may only import to your own organization, '{ownIdentifier}'.", 1, row, key);
            }
            // For 3 rows imported from the web this logs "Pre-validation of 3 rows passed, import
            // from Web."
            statistics.AddToLog($"Pre-validation of {keys.Count} rows passed, import from {invoker}.");
        }

        private static void validateHeaders(ISupplierPortalExposedBaseFeature exposedBaseFeature, ICache cache, DataTable importDataTable,
            ICFeature identifierFeature, ICFeature keyFeature)
        {
            // Only the feature name in the first two headers is compared, so a language suffix
            // there is not refused at this point.
            var headers = importDataTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            if (headers.Count < 2)
                throw new PImportTooFewColumnHeaders("The sheet needs at least the Supplier Identifier and the Supplier Key columns.");
            if (!string.Equals(new FeatureNameLanguageExt(headers[0]).Name, identifierFeature.Name, StringComparison.OrdinalIgnoreCase))
                throw new PImportFirstColumnMustBeTheSupplierIdentifierFeature($"The first column must be '{identifierFeature.Name}'.", 1);
            if (!string.Equals(new FeatureNameLanguageExt(headers[1]).Name, keyFeature.Name, StringComparison.OrdinalIgnoreCase))
                throw new PImportSecondColumnMustBeTheSupplierKeyFeature($"The second column must be '{keyFeature.Name}'.", 2);
            // The exposed features are fetched once and searched for every column.
            var exposed = cache.Configs.GetAllFeaturesMatchingConfigChoices(new List<int> { exposedBaseFeature.BaseFeatureId },
                new List<ConfigChoice> { ConfigChoice.Exposed });
            for (int column = 1; column <= headers.Count; column++)
            {
                // Columns that name no feature are skipped, such as those ExcelToDataTable makes
                // for empty headers.
                if (!CommonImportExportUtil.IsColumnNameReferringAFeature(headers[column - 1]))
                    continue;
                var header = new FeatureNameLanguageExt(headers[column - 1]);
                // The header is resolved by name or id first. An unknown name yields a null id,
                // matches nothing and throws. The identifier and key columns must also be exposed,
                // since the loop starts at column 1.
                var feature = exposed.Find(f => f.ID == cache.Features.FindByNameOrId(header.Name)?.ID)
                    ?? throw new PImportFeatureNotExposedToSuppliers($"'{header.Name}' is no feature exposed to suppliers.", column);
                // A localized feature needs a language in its header; without one the column would
                // write the base value.
                if (feature.Localized && header.Language == null)
                    throw new PImportCantImportDataToBaseValue($"Column '{header.ColumnName}' would set the base value; name a language: '{feature.Name}:en'.", column);
            }
        }

        // The compound key of each row: identifier and key present, no delete marker, unique together.
        private static List<SupplierCompoundKey> validateKeys(DataTable importDataTable, ICommonTypesConverter converter)
        {
            // Maps each compound key to the first row it was seen in, using the key comparer, so a
            // repeat can point back to that row.
            var rows = new Dictionary<SupplierCompoundKey, int>(new SupplierCompoundKeyEqualityComparer());
            for (int row = 1; row <= importDataTable.Rows.Count; row++)
            {
                var dataRow = importDataTable.Rows[row - 1];
                var key = SupplierCompoundKeyHelper.GetSupplierCompoundKeyFromDataRow(dataRow, converter, row);
                if (key.Identifier.Length == 0)
                    throw new PImportSupplierIdentifierEmpty("The Supplier Identifier is empty.", 1, row);
                if (key.Key.Length == 0)
                    throw new PImportSupplierKeyEmpty("The Supplier Key is empty.", 2, row);
                // Delete markers are judged with KeepValues whatever the import settings say, so
                // key cells are never treated as deletions.
                if (TypeConversionUtil.IsCurrentValueToBeDeleted(dataRow[0], EmptyCellHandling.KeepValues))
                    throw new PImportSupplierIdentifierMayNotHoldDeleteValues("The Supplier Identifier may not be deleted.", new Cell(1, row));
                if (TypeConversionUtil.IsCurrentValueToBeDeleted(dataRow[1], EmptyCellHandling.KeepValues))
                    throw new PImportSupplierKeyMayNotHoldDeleteValues("The Supplier Key may not be deleted.", new Cell(2, row));
                // If rows 2 and 5 hold the same identifier and key, the exception names cells
                // (2,2) and (2,5).
                if (rows.TryGetValue(key, out int firstRow))
                    throw new PImportSupplierCompoundKeysAreNotUnique("The Supplier Identifier and Key are in two rows.", new Cell(2, firstRow), new Cell(2, row), key);
                rows.Add(key, row);
            }
            return rows.Keys.ToList();
        }

        private static void validateLanguages(ICommonUserInfo commonUserInfo, DataTable importDataTable, List<SupplierCompoundKey> keys,
            EmptyCellHandling emptyCellHandling)
        {
            for (int column = 1; column <= importDataTable.Columns.Count; column++)
            {
                string columnName = importDataTable.Columns[column - 1].ColumnName;
                string language = CommonImportExportUtil.IsColumnNameReferringAFeature(columnName) ? new FeatureNameLanguageExt(columnName).Language : null;
                // A header with no language, or with one the user has, gives 0. Otherwise the
                // first row whose cell is not empty under the run's EmptyCellHandling is found.
                // With none, FirstOrDefault returns -1 and row becomes 0, so a column that sets
                // nothing passes. If the first such cell is at Rows[2], row is 3.
                int row = language == null || commonUserInfo.Languages.Contains(language) ? 0 : 1 + Enumerable.Range(0, keys.Count).FirstOrDefault(r =>
                    !TypeConversionUtil.IsImportValueIsEmptyAndEmptyCellHandlingIsKeepValues(importDataTable.Rows[r][column - 1], emptyCellHandling), -1);
                if (row > 0)
                    throw new PImportUserCantImportToLanguageUserHasNoAccessTo($"You have no access to language '{language}'.", new Cell(column, row), keys[row - 1]);
            }
        }
    }
}

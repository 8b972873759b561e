/*
 * Supplier item helpers. OrganizationContainer maps supplier identifiers to organizations and is
 * filled by querying supplier identifier items, then matching each organization's
 * SupplierIdentifierItemId to the item ids found. SupplierIdentifierQueryUtil builds the query for
 * one such item. SupplierPortalUtil tests whether a feature id belongs to the supplier compound
 * key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

using Pims.Api.Queries;
using Pims.Dal;
using Renraro.Api;
using Renraro.ImporterCommon;
using Renraro.Model;
using Renraro.Model.ImporterSupplierCatalog.Internal.SupplierItems;
using Renraro.Model.SupplierPortal;

namespace Renraro.CommonSuplierItemsImporterExporter
{
    public class SupplierColumnMappingContainer : ColumnMappingContainer
    {
        public SupplierColumnMappingContainer(DataTable importDataTable, Features featureCache, string baseFeatureName)
            : base(importDataTable, featureCache, baseFeatureName)
        {
        }
    }

    // Organizations by supplier identifier, compared case-insensitively.
    public class OrganizationContainer : Dictionary<string, IOrganization>
    {
        public OrganizationContainer() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        // Null for an identifier of no organization.
        public IOrganization GetOrganization(string supplierIdentifier) => TryGetValue(supplierIdentifier, out var o) ? o : null;
    }

    public static class OrganizationContainerHelper
    {
        // The organizations whose supplier identifier item has one of the identifiers as its base value.
        public static OrganizationContainer GetOrganizationContainer(ITable tableDal, IDbTransaction trans, ICache cache,
            ICFeature supplierIdentifierFeature, ICFeature baseFeature, IEnumerable<string> supplierIdentifiers)
        {
            // Selects the supplier identifier values without language from the PMD repository, in
            // the context of the base feature. The query runs with security bypassed inside the
            // caller's transaction.
            var query = new XDocument(new XElement("Query",
                new XElement("Select", new XAttribute("languages", "NoLanguage"),
                    new XElement("Feature", new XAttribute("id", supplierIdentifierFeature.Name))),
                new XElement("From", new XAttribute("id", supplierIdentifierFeature.Name), new XAttribute("repository", Repository.PMD),
                    new XAttribute("InContextOf", baseFeature.Name))));
            var identifierItems = tableDal.ExecuteQuery(new PXmlQuery(query), SecurityHandling.Bypassed, trans);
            var column = identifierItems.Columns.GetFeature(supplierIdentifierFeature.Name);
            var wanted = new HashSet<string>(supplierIdentifiers, StringComparer.OrdinalIgnoreCase);
            // Maps each item id to its identifier text. Rows with no value, and identifiers not
            // asked for (compared ignoring case), are dropped.
            var identifiers = identifierItems.Rows.Select(r => (r.ItemID, Identifier: r.GetValue(column, false, null)?.AsValueSingle.String))
                .Where(i => i.Identifier != null && wanted.Contains(i.Identifier)).ToDictionary(i => i.ItemID, i => i.Identifier);
            var container = new OrganizationContainer();
            // Organizations with no identifier item, or whose item was filtered out, are left out.
            // If two organizations point to items with the same identifier, the later one in
            // GetOrganizations' order wins the key.
            foreach (var organization in tableDal.SesInfo.DAL.Organizations.GetOrganizations())
            {
                if (organization.SupplierIdentifierItemId != null && identifiers.TryGetValue(organization.SupplierIdentifierItemId.Value, out string identifier))
                    container[identifier] = organization;
            }
            return container;
        }
    }

    public static class SupplierIdentifierQueryUtil
    {
        /// <summary>
        /// Same shape as the container's query, but the feature is given by id number and a Where
        /// clause keeps only the item whose id equals itemId.
        /// </summary>
        public static XDocument GetQueryFetchingSupplierIdentifierItemById(int supplierIdentifierFeatureId, ICFeature inContextOfFeature, int itemId)
        {
            return new XDocument(new XElement("Query",
                new XElement("Select", new XAttribute("languages", "NoLanguage"),
                    new XElement("Feature", new XAttribute("id", supplierIdentifierFeatureId))),
                new XElement("From", new XAttribute("id", supplierIdentifierFeatureId), new XAttribute("repository", Repository.PMD),
                    new XAttribute("InContextOf", inContextOfFeature.Name)),
                new XElement("Where", new XElement("Clause", new XAttribute("id", "id"), new XAttribute("operator", ClauseOperator.Equal),
                    new XAttribute("value", itemId)))));
        }
    }

    public static class SupplierPortalUtil
    {
        public static bool IsSupplierCompoundKeyFeatureName(ISupplierPortalExposedBaseFeature exposedBaseFeature,
            ISupplierPortalGeneralSettings supplierPortal, int featureId)
        {
            // True when the feature is either the portal's supplier identifier feature or the
            // exposed base feature's key feature.
            return featureId == supplierPortal.SupplierIdentifierFeatureId || featureId == exposedBaseFeature.KeyFeatureId;
        }
    }
}

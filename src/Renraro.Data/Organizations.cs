/*
 * Reads organizations, with their exposed base features and categories, and organization languages
 * from a SQL database. The connection settings are given at construction, and each call opens and
 * disposes its own connection. GetOrganizations reads three tables in full and joins them in
 * memory.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

using Pims.Dal;
using Renraro.Model.SupplierPortal;

namespace Renraro.Data
{
    public interface IOrganizationsDb
    {
        List<Organization> GetOrganizations();
    }

    public interface IOrganizationLanguagesDb
    {
        Dictionary<int, List<string>> GetLanguagesForOrganizations(List<int> organizationIds);
    }

    public class OrganizationsDb : IOrganizationsDb
    {
        private readonly ConnectionStringSettings _connectionStringSettings;

        public OrganizationsDb(ConnectionStringSettings connectionStringSettings)
        {
            _connectionStringSettings = connectionStringSettings;
        }

        // The organizations with their exposures and allowed categories.
        public List<Organization> GetOrganizations()
        {
            using (var connection = DbUtils.Connect(_connectionStringSettings))
            {
                // Each exposure takes the categories with the same organization and exposed base
                // feature pair. For example, category row (5, 2, 9) goes to the exposure of
                // organization 5 and feature 2.
                var categories = new SqlBuilder("SELECT OrganizationId, ExposedBaseFeatureId, CategoryId FROM OrganizationCategory")
                    .Query(connection, null, r => (Organization: r.GetInt32(0), Exposure: r.GetInt32(1), Category: new OrganizationCategory(r.GetInt32(2))));
                // SupplierOptions is read as an int and cast to the enum; each exposure row is
                // later attached to its organization by OrganizationId.
                var exposures = new SqlBuilder("SELECT OrganizationId, ExposedBaseFeatureId, SupplierOptions FROM OrganizationExposure")
                    .Query(connection, null, r => (Organization: r.GetInt32(0), Exposure: new OrganizationExposedBaseFeature(r.GetInt32(1),
                        (SupplierOptions)r.GetInt32(2), categories.Where(c => c.Organization == r.GetInt32(0) && c.Exposure == r.GetInt32(1))
                            .Select(c => c.Category).ToList())));
                // Organizations come back ordered by Id. A NULL SupplierIdentifierItemId becomes
                // null, and an organization with no exposure rows gets an empty list.
                return new SqlBuilder("SELECT Id, Name, Abbreviation, SupplierIdentifierItemId FROM Organization ORDER BY Id")
                    .Query(connection, null, r => new Organization(r.GetInt32(0), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetInt32(3),
                        exposures.Where(e => e.Organization == r.GetInt32(0)).Select(e => e.Exposure).ToList()));
            }
        }
    }

    public class OrganizationLanguagesDb : IOrganizationLanguagesDb
    {
        private readonly ConnectionStringSettings _connectionStringSettings;

        public OrganizationLanguagesDb(ConnectionStringSettings connectionStringSettings)
        {
            _connectionStringSettings = connectionStringSettings;
        }

        // The languages of each organization that has any.
        public Dictionary<int, List<string>> GetLanguagesForOrganizations(List<int> organizationIds)
        {
            using (var connection = DbUtils.Connect(_connectionStringSettings))
            {
                // An organization with no language rows gets no key in the dictionary, so callers
                // need a missing-key path. Each list is ordered by language.
                var sql = new SqlBuilder("SELECT OrganizationId, Language FROM OrganizationLanguage WHERE OrganizationId IN (");
                sql.Append(sql.ParamList("@o", organizationIds)).Append(") ORDER BY OrganizationId, Language");
                return sql.Query(connection, null, r => (Organization: r.GetInt32(0), Language: r.GetString(1)))
                    .GroupBy(l => l.Organization).ToDictionary(g => g.Key, g => g.Select(l => l.Language).ToList());
            }
        }
    }

    public static class SqlForSupplierItems
    {
        /// <summary>
        /// Counts the items that have a supplier.
        /// </summary>
        public static SqlBuilder GetSqlForCountingSupplierItems() => new SqlBuilder("SELECT COUNT(*) FROM Item WHERE SupplierId IS NOT NULL");
    }
}

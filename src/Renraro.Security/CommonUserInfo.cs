/*
 * Loads who a user is: their organization, if any, and their languages. Load reads the
 * organization id and the language list with two queries on the same connection. It then picks the
 * organization out of the full list that IOrganizationsDb returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Pims.Dal;
using Renraro.Data;
using Renraro.Model.SupplierPortal;

namespace Renraro.Security
{
    public interface ICommonUserInfo
    {
        int UserId { get; }
        bool IsOrganizationUser { get; }
        // A user of the system owner, with no organization (and no OrganizationUserInfo).
        bool IsRenraroUser { get; }
        OrganizationUserInfo OrganizationUserInfo { get; }
        List<string> Languages { get; }
    }

    public record OrganizationUserInfo(int UserId, Organization OrganizationExtended);

    public record CommonUserInfo(int UserId, OrganizationUserInfo OrganizationUserInfo, List<string> Languages) : ICommonUserInfo
    {
        public bool IsOrganizationUser => OrganizationUserInfo != null;
        public bool IsRenraroUser => OrganizationUserInfo == null;

        public static CommonUserInfo Load(IDbConnection connection, int userId, IOrganizationsDb organizationsDb)
        {
            // A database NULL maps to null, so a user without an organization yields a one-element
            // list holding null. An empty list means that no user has the id.
            var organizationIds = new SqlBuilder("SELECT OrganizationId FROM PimsUser WHERE Id = @id").Param("@id", userId)
                .Query(connection, null, r => r.IsDBNull(0) ? null : (int?)r.GetInt32(0));
            if (organizationIds.Count == 0)
                throw new ArgumentException($"There is no user with id {userId}.", nameof(userId));
            int? organizationId = organizationIds[0];
            var languages = new SqlBuilder("SELECT Language FROM UserLanguage WHERE UserId = @id").Param("@id", userId)
                .Query(connection, null, r => r.GetString(0));
            return new CommonUserInfo(userId, organizationId == null ? null
                : new OrganizationUserInfo(userId, organizationsDb.GetOrganizations().Single(o => o.Id == organizationId)), languages);
        }
    }
}

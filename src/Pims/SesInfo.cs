/*
 * Builds the session a caller works in: the connection settings, the data access objects, the
 * configuration cached from the database, the user info and the license. The constructor creates
 * the DataAccessLayer first, passing in this session before its Cache is set. It then uses one
 * connection to load the cache and the user info, and disposes it afterwards.
 */
using System.Configuration;

using Pims.Dal;
using Renraro.Api;
using Renraro.Data;
using Renraro.Security;

namespace Pims
{
    public interface ISesInfo
    {
        DataAccessLayer DAL { get; }
        ConnectionStringSettings ConnectionStringSettings { get; }
        ICommonUserInfo CommonUserInfo { get; }
        IPimsLicense License { get; }
        ICache Cache { get; }
    }

    public interface IPimsLicense
    {
        bool UnlimitedSupplierItems { get; }
        long NumberOfSupplierItems { get; }
    }

    public class DataAccessLayer
    {
        public DataAccessLayer(ConnectionStringSettings connectionStringSettings, ISesInfo sesInfo)
        {
            Organizations = new OrganizationsDb(connectionStringSettings);
            OrganizationLanguages = new OrganizationLanguagesDb(connectionStringSettings);
            // Command timeout of 30 seconds. Table keeps the session and reads its Cache only when
            // it runs queries, after the constructor has finished.
            Table = new Table(sesInfo, new DbUtils(connectionStringSettings, 30));
        }

        public IOrganizationsDb Organizations { get; }
        public IOrganizationLanguagesDb OrganizationLanguages { get; }
        // Items outside an import's own connection: its DBU has a connection of its own.
        public ITable Table { get; }
    }

    // The session of the user the caller names, on the database of the connection string settings.
    public class SesInfo : ISesInfo
    {
        public SesInfo(ConnectionStringSettings connectionStringSettings, int userId)
        {
            ConnectionStringSettings = connectionStringSettings;
            // Must come before the load, because loading the user info takes DAL.Organizations.
            DAL = new DataAccessLayer(connectionStringSettings, this);
            using (var connection = DbUtils.Connect(connectionStringSettings))
            {
                Cache = Renraro.Api.Cache.Load(connection);
                CommonUserInfo = Renraro.Security.CommonUserInfo.Load(connection, userId, DAL.Organizations);
            }
            License = new StandInPimsLicense();
        }

        public DataAccessLayer DAL { get; }
        public ConnectionStringSettings ConnectionStringSettings { get; }
        public ICommonUserInfo CommonUserInfo { get; }
        public IPimsLicense License { get; }
        public ICache Cache { get; }
    }
}

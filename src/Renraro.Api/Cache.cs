/*
 * Reads the configuration tables once through a connection and keeps them in memory: features by
 * id, config choices per base feature, supplier portal settings, exposed base features, and
 * company settings keyed by type. Load reads the features first because Configs resolves its
 * feature ids through them. Features finds a feature by case-insensitive name or by id, and
 * Configs answers which features carry given choices for given base features.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Pims.Dal;
using Renraro.Model;
using Renraro.Model.SupplierPortal;

namespace Renraro.Api
{
    public interface ICache
    {
        Configs Configs { get; }
        Features Features { get; }
        Cached<ISupplierPortalGeneralSettings> SupplierPortal { get; }
        ExposedBaseFeatures SupplierPortalExposedBaseFeatures { get; }
        Settings Settings { get; }
    }

    // The configuration, read from the database when a session starts.
    public class Cache : ICache
    {
        public Configs Configs { get; private init; }
        public Features Features { get; private init; }
        public Cached<ISupplierPortalGeneralSettings> SupplierPortal { get; private init; }
        public ExposedBaseFeatures SupplierPortalExposedBaseFeatures { get; private init; }
        public Settings Settings { get; } = new Settings();

        public static Cache Load(IDbConnection connection)
        {
            var features = new Features();
            // DataType is stored as the enum member's name, so an unknown name makes Enum.Parse
            // throw. A duplicate feature id makes Add throw.
            foreach (var feature in new SqlBuilder("SELECT Id, Name, DataType, MultiValue, Localized, AllowHierarchy, AllowTriState FROM Feature")
                         .Query(connection, null, r => new CFeature(r.GetInt32(0), r.GetString(1), Enum.Parse<DataType>(r.GetString(2)),
                             r.GetBoolean(3), r.GetBoolean(4), r.GetBoolean(5), r.GetBoolean(6))))
                features.Add(feature.ID, feature);
            var cache = new Cache
            {
                Features = features,
                Configs = new Configs(features, new SqlBuilder("SELECT BaseFeatureId, FeatureId, Choice FROM ConfigChoice")
                    .Query(connection, null, r => (r.GetInt32(0), r.GetInt32(1), Enum.Parse<ConfigChoice>(r.GetString(2))))),
                SupplierPortal = new Cached<ISupplierPortalGeneralSettings>(new SqlBuilder("SELECT SupplierIdentifierFeatureId FROM SupplierPortal")
                    .Query(connection, null, r => new SupplierPortalGeneralSettings(r.IsDBNull(0) ? null : r.GetInt32(0)))
                    .SingleOrDefault() ?? new SupplierPortalGeneralSettings((int?)null)),
                SupplierPortalExposedBaseFeatures = new ExposedBaseFeatures()
            };
            cache.SupplierPortalExposedBaseFeatures.AddRange(new SqlBuilder(
                    "SELECT Id, BaseFeatureId, KeyFeatureId, CategoryFeatureId, AutoAcceptItems, AutoAcceptValues FROM ExposedBaseFeature")
                .Query(connection, null, r => new SupplierPortalExposedBaseFeature(r.GetInt32(0), r.GetInt32(1), r.IsDBNull(2) ? null : r.GetInt32(2),
                    r.IsDBNull(3) ? null : r.GetInt32(3), r.GetBoolean(4), r.GetBoolean(5))));
            // With no company row the name is null.
            cache.Settings[typeof(CompanySettings)] = new CompanySettings(new SqlBuilder("SELECT Name FROM Company")
                .Query(connection, null, r => r.GetString(0)).SingleOrDefault());
            return cache;
        }
    }

    public class Features : Dictionary<int, ICFeature>
    {
        /// <summary>
        /// Throws instead of returning null for an unknown id.
        /// </summary>
        public ICFeature GetByID(int featureId) => TryGetValue(featureId, out var f) ? f : throw new KeyNotFoundException($"There is no feature with id {featureId}.");

        public ICFeature GetCFeatureByNameOrId(string nameOrId) => FindByNameOrId(nameOrId) ?? throw new KeyNotFoundException($"There is no feature '{nameOrId}'.");

        // By name, compared case-insensitively, or else by id; null when there is no such feature.
        public ICFeature FindByNameOrId(string nameOrId)
        {
            // A name match wins over an id: a feature named "12" is found before the feature whose
            // id is 12.
            return Values.FirstOrDefault(f => string.Equals(f.Name, nameOrId, StringComparison.OrdinalIgnoreCase))
                ?? (int.TryParse(nameOrId, out int id) && TryGetValue(id, out var feature) ? feature : null);
        }
    }

    public class Configs
    {
        private readonly Features _features;
        private readonly List<(int BaseFeatureId, int FeatureId, ConfigChoice Choice)> _choices;

        public Configs(Features features, List<(int, int, ConfigChoice)> choices)
        {
            _features = features;
            _choices = choices;
        }

        public IEnumerable<int> GetAllItemDependentFeatures(int baseFeatureId)
        {
            // Each feature id appears once, even when it is listed several times.
            return _choices.Where(c => c.BaseFeatureId == baseFeatureId && c.Choice == ConfigChoice.ItemDependent).Select(c => c.FeatureId).Distinct();
        }

        public List<ICFeature> GetAllFeaturesMatchingConfigChoices(List<int> baseFeatureIds, List<ConfigChoice> choices)
        {
            // GetByID throws when a choice refers to a feature id that was not read. Ids are kept
            // in first-seen order.
            return _choices.Where(c => baseFeatureIds.Contains(c.BaseFeatureId) && choices.Contains(c.Choice))
                .Select(c => c.FeatureId).Distinct().Select(_features.GetByID).ToList();
        }
    }

    public record Cached<T>(T Value)
    {
        public T Get() => Value;
    }

    public class ExposedBaseFeatures : List<SupplierPortalExposedBaseFeature>
    {
        // Null when the base feature is not exposed to suppliers.
        public ISupplierPortalExposedBaseFeature GetByBaseFeatureId(int baseFeatureId) => Find(e => e.BaseFeatureId == baseFeatureId);
    }

    // Settings objects by type.
    public class Settings : Dictionary<Type, object>
    {
        /// <summary>
        /// An unregistered type throws KeyNotFoundException and a wrong stored type throws
        /// InvalidCastException; Load registers only CompanySettings.
        /// </summary>
        public T Get<T>() => (T)this[typeof(T)];
    }
}

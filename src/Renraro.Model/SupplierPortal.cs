/*
 * Describes the supplier portal: item and spec statuses, how base features are exposed to
 * organizations, organization records, and a check that a supplier row has every mandatory feature
 * filled out. The check asks the cache for the base feature's mandatory features and then asks the
 * row for each value. For a localized feature it uses the languages stored for the row's supplier
 * organization in OrganizationLanguagesDictionary. The first feature found lacking stops the check
 * with an exception that names the feature and, when the feature is localized, the missing
 * languages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Pims.Api;
using Renraro.Api;
using Renraro.Security;

namespace Renraro.Model.SupplierPortal
{
    public enum SupplierItemStatus { Draft, Submitted, Locked }

    public enum SupplierSpecStatus { None, AwaitOwner, Accepted }

    /// <summary>
    /// Options combine bitwise, and None (0) grants no option.
    /// </summary>
    [Flags]
    public enum SupplierOptions { None = 0, AllowCreationOfNewItems = 1 }

    public interface ISupplierPortalGeneralSettings
    {
        int? SupplierIdentifierFeatureId { get; }
    }

    public record SupplierPortalGeneralSettings(int? SupplierIdentifierFeatureId) : ISupplierPortalGeneralSettings;

    public interface ISupplierPortalExposedBaseFeature
    {
        int Id { get; }
        int BaseFeatureId { get; }
        int? KeyFeatureId { get; }
        int? CategoryFeatureId { get; }
        bool AutoAcceptItems { get; }
        bool AutoAcceptValues { get; }
    }

    // A base feature exposed to suppliers; new items and changed values may be accepted onto standard items automatically.
    public record SupplierPortalExposedBaseFeature(int Id, int BaseFeatureId, int? KeyFeatureId, int? CategoryFeatureId,
        bool AutoAcceptItems, bool AutoAcceptValues) : ISupplierPortalExposedBaseFeature;

    public interface IOrganization
    {
        int? Id { get; }
        string Name { get; }
        string Abbreviation { get; }
        int? SupplierIdentifierItemId { get; }
        IEnumerable<OrganizationExposedBaseFeature> ExposedBaseFeatures { get; }
    }

    public record Organization(int? Id, string Name, string Abbreviation, int? SupplierIdentifierItemId, List<OrganizationExposedBaseFeature> ExposedBaseFeatures)
        : IOrganization
    {
        /// <summary>
        /// Callers holding only the interface see the concrete list as a plain enumerable.
        /// </summary>
        IEnumerable<OrganizationExposedBaseFeature> IOrganization.ExposedBaseFeatures => ExposedBaseFeatures;
    }

    // What an organization may do with an exposed base feature, and the categories it may use.
    public record OrganizationExposedBaseFeature(int ExposedBaseFeatureId, SupplierOptions SupplierOptions, List<OrganizationCategory> OrganizationCategories);

    public record OrganizationCategory(int CategoryId);

    // The languages each organization fills mandatory values in.
    public class OrganizationLanguagesDictionary : Dictionary<int, List<string>>
    {
        /// <summary>
        /// Every listed organization gets an entry, an empty list when languages has none for it,
        /// so a lookup by a listed id finds a key. Entries in languages for ids not in the list are
        /// dropped.
        /// </summary>
        public OrganizationLanguagesDictionary(List<int> organizationIds, Dictionary<int, List<string>> languages)
        {
            foreach (int organizationId in organizationIds)
                this[organizationId] = languages.TryGetValue(organizationId, out var l) ? l : new List<string>();
        }

        /// <summary>
        /// This form covers a single organization and stores the list exactly as given.
        /// </summary>
        public OrganizationLanguagesDictionary(int organizationId, List<string> languages)
        {
            this[organizationId] = languages;
        }
    }

    public class SupplierPortalMandatoryFeatureNotFilledOut : Exception
    {
        // languages: The languages without a value; null when the feature is not localized.
        public SupplierPortalMandatoryFeatureNotFilledOut(string featureName, List<string> languages)
            : base($"The mandatory feature '{featureName}' is not filled out.")
        {
            FeatureName = featureName;
            Languages = languages;
        }

        public string FeatureName { get; }
        public List<string> Languages { get; }
    }

    public static class ValidateMandatoryFeatures
    {
        // A localized mandatory feature needs a value in each language of the row's organization, another one a value.
        public static void ValidateThatAllMandatoryFeaturesAreFilledOut(PRow row, ICache cache, int baseFeatureId,
            ICommonUserInfo commonUserInfo, OrganizationLanguagesDictionary organizationLanguages)
        {
            foreach (ICFeature cFeature in cache.Configs.GetAllFeaturesMatchingConfigChoices(new List<int> { baseFeatureId },
                         new List<ConfigChoice> { ConfigChoice.Mandatory }))
            {
                var feature = new Feature(cFeature, null);
                // A localized feature is checked in each language of the row's supplier, so
                // SupplierId must be set and must be a key of organizationLanguages. Any other
                // feature is checked once, with a null language. With languages [en, de] and only
                // an en value, missing is [de]; an organization with no languages never fails a
                // localized feature.
                var missing = (cFeature.Localized ? organizationLanguages[row.SupplierId.Value] : new List<string> { null })
                    .Where(language => row.GetValue(feature, false, language) == null).ToList();
                if (missing.Any())
                    throw new SupplierPortalMandatoryFeatureNotFilledOut(cFeature.Name, cFeature.Localized ? missing : null);
            }
        }
    }
}

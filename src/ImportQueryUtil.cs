/*
 * Builds XML query documents for the Pims query API against the PMD repository. The first finds
 * items of a base feature by supplier id and a set of supplier keys, selecting only the supplier
 * key feature with no language. The second fetches, for the given item ids, the base and supplier
 * key features, all exposed features through a wildcard, and the item-dependent features that are
 * not exposed. Both only build the XDocument and leave running it to the caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Renraro.Api;
using Renraro.ImporterCommon;
using Renraro.Model;
using Renraro.Model.ImporterSupplierCatalog.Internal.SupplierItems;

using Pims.Api.Queries;
using Pims.Dal;

namespace Renraro.ImporterSupplierItems
{
    public static class ImportQueryUtil
    {
        /// <summary>
        /// The feature arguments are names, used directly as id attributes. An empty supplierKeys
        /// sequence yields an In clause with no Value elements.
        /// </summary>
        public static XDocument GetQueryToGetItemIdsFromSupplierIdAndKeys(
            int supplierId, string baseFeature,
            string supplierKeyFeature, IEnumerable<string> supplierKeys)
        {
            XDocument query = new XDocument(
                new XElement("Query",
                    new XElement("Select",
                        new XAttribute("languages", "NoLanguage"),
                        new XElement("Feature", new XAttribute("id", supplierKeyFeature))
                    ),
                    new XElement("From",
                        new XAttribute("id", baseFeature),
                        new XAttribute("repository", Repository.PMD),
                        new XAttribute("InContextOf", baseFeature)
                    ),
                    new XElement("Where",
                        new XElement("Clause",
                            new XAttribute("id", "_SupplierId"),
                            new XAttribute("operator", ClauseOperator.Equal),
                            new XAttribute("value", supplierId)
                        ),
                        new XElement("Clause",
                            new XAttribute("id", supplierKeyFeature),
                            new XAttribute("operator", ClauseOperator.In),
                            supplierKeys.Select((sk) =>
                            {
                                // The XElement constructor enumerates this projection while the
                                // document is built, so supplierKeys is read during this call and
                                // not later.
                                return new XElement("Value", sk);
                            })
                        )
                    )
                )
            );

            return query;
        }

        public static XDocument GetExposedAndItemDependentFeaturesForSupplierItems(
            ICache cache, ICFeature baseFeature, ICFeature supplierKeyFeature,
            IEnumerable<string> languages, IEnumerable<int> itemIds)
        {
            // Null or empty languages fall back to the single value "NoLanguage", so the languages
            // attribute is never empty. Otherwise the names are comma-joined, e.g. en and de
            // become "en,de".
            IEnumerable<string> ls = (languages == null) || !languages.Any() 
                ? new List<string>() { "NoLanguage" } : languages;
            // Null or empty item ids become the single id -1, so the In clause always holds at
            // least one Value.
            IEnumerable<int> iIDs = (itemIds == null) || !itemIds.Any() 
                ? new List<int>() { -1 } : itemIds;
            
            IList<int> itemDependentFeatureIds = cache.Configs.GetAllItemDependentFeatures(baseFeature.ID).ToList();

            // Exposed features are already selected by the "*" element with the Exposed view, so
            // they are removed here to avoid selecting them twice. For example, item-dependent ids
            // 5 and 7 with 7 exposed leave only 5. The exposed lookup is skipped when the list is
            // empty.
            if (itemDependentFeatureIds.Count > 0)
            {
                List<ICFeature> exposedFeatures = cache.Configs.GetAllFeaturesMatchingConfigChoices(
                    new List<int>() { baseFeature.ID },
                    new List<ConfigChoice>() { ConfigChoice.Exposed });
                DistinctList<int> exposedFeatureIds = exposedFeatures.Select((c) => c.ID).ToDistinctList();
                itemDependentFeatureIds = itemDependentFeatureIds.Where((int fid) => !exposedFeatureIds.Contains(fid)).ToList();
            }

            List<XElement> featureElements = new List<XElement>();
            featureElements.Add(new XElement("Feature", new XAttribute("id", baseFeature.Name)));
            featureElements.Add(new XElement("Feature", new XAttribute("id", supplierKeyFeature.Name)));
            featureElements.Add(new XElement("Feature", new XAttribute("id", "*"), new XAttribute("view", ConfigChoice.Exposed)));
            // Each remaining id is resolved to its name through the feature cache, because the
            // query refers to features by name, not by id.
            featureElements.AddRange(itemDependentFeatureIds.Select((fid) => new XElement("Feature", new XAttribute("id", cache.Features.GetByID(fid).Name))));

            XDocument query = new XDocument(
                new XElement("Query",
                    new XElement("Select",
                        new XAttribute("languages", string.Join(",", ls)),
                        featureElements
                    ),
                    new XElement("From",
                        new XAttribute("id", baseFeature.Name),
                        new XAttribute("repository", Repository.PMD),
                        new XAttribute("InContextOf", baseFeature.Name)
                    ),
                    new XElement("Where", new XElement("Clause",
                            new XAttribute("id", "id"),
                            new XAttribute("operator", ClauseOperator.In),
                            iIDs.Select((id) =>
                            {
                                return new XElement("Value", id);
                            }))
                    )
                )
            );

            return query;
        }
    }
}

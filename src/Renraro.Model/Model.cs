/*
 * Holds shared model types: feature metadata as a record behind an interface, an order-preserving
 * distinct collection with its extension method, a helper that hands a binary copy to the data
 * layer, and small enums used by the importers. DistinctList fills itself once, in its
 * constructor, keeping a list for enumeration order and a set for membership tests, so the two
 * always hold the same items.
 */
using System.Collections;
using System.Collections.Generic;

namespace Renraro.Model
{
    public enum DataType { Text, Number, Date, Boolean, TriStateBoolean, Item, FileReference, StreamAsset }

    public enum ConfigChoice { Exposed, Mandatory, ItemDependent }

    public enum ItemBrand { Standard }

    public enum Quotes { Default }

    public interface ICFeature
    {
        int ID { get; }
        string Name { get; }
        DataType DataType { get; }
        bool MultiValue { get; }
        bool Localized { get; }
        bool AllowHierarchy { get; }
        bool AllowTriState { get; }
    }

    public record CFeature(int ID, string Name, DataType DataType, bool MultiValue, bool Localized, bool AllowHierarchy, bool AllowTriState) : ICFeature;

    public record CompanySettings(string Name);

    // Keeps the first occurrence of each item, in input order.
    public class DistinctList<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly HashSet<T> _set = new HashSet<T>();

        /// <summary>
        /// Each item goes through the set first, and HashSet.Add returns false for a duplicate, so
        /// [b, a, b, c, a] yields b, a, c. Duplicates are judged by T's default equality.
        /// </summary>
        public DistinctList(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                if (_set.Add(item))
                    _items.Add(item);
            }
        }

        /// <summary>
        /// Answers from the set rather than by scanning the list.
        /// </summary>
        public bool Contains(T item) => _set.Contains(item);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class DistinctListExtensions
    {
        /// <summary>
        /// The source is enumerated once, at the time of the call, not lazily.
        /// </summary>
        public static DistinctList<T> ToDistinctList<T>(this IEnumerable<T> source) => new DistinctList<T>(source);
    }
}

namespace Renraro.Model.Binaries
{
    using System;
    using System.Data;
    using System.Threading;
    using System.Threading.Tasks;
    using Pims.Dal;

    public enum BinaryDataType { StreamAsset, FileReference }

    public enum BinaryVariantState { Main }

    public static class BinaryUtil
    {
        /// <summary>
        /// Passes the transaction, timeout and cancellation token through to IBinaries.CopyAsync
        /// unchanged, with the variant choosing which state of the source is copied.
        /// </summary>
        public static Task CopyBinaryToAsync(IBinaries binaries, Guid sourceBinaryId, BinaryVariantState variant, Guid destinationBinaryId,
            IDbTransaction trans, int commandTimeout, CancellationToken cancellationToken)
        {
            return binaries.CopyAsync(sourceBinaryId, variant, destinationBinaryId, trans, commandTimeout, cancellationToken);
        }
    }
}

namespace Renraro.Model.ImporterStandardItems
{
    // Stage of a standard-items import that changed a value; supplier items have none.
    public record ImportStage(string Name);
}

namespace Renraro.Model.ImporterSupplierCatalog.Internal.SupplierItems
{
    public enum Repository { PMD }
}

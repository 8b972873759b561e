/*
 * Keeps the items of one base feature in memory as rows of per-language feature values, and tracks
 * which rows and values differ from what was read, so a writer can store only the changes. PTable
 * owns the rows in insertion order together with an index by item id. Each PRow holds one
 * ValueMultiple per feature id and language, and each ValueMultiple holds ordered ValueSingles
 * plus a signature of what was last read or written. Rows can be added at once or, between
 * BeginUpdate and the outermost EndUpdate, held back until that EndUpdate. ChangeId re-keys a row
 * in the index when it receives its database id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Renraro.Model;
using Renraro.Model.SupplierPortal;

namespace Pims.Api
{
    public enum PRowState { Unchanged, Added, Updated }

    public interface IFeature
    {
        int ID { get; }
        string Name { get; }
        DataType DataType { get; }
        bool IsBinary { get; }
        bool AllowTriStateBoolean { get; }
        bool MultiValue { get; }
        bool AllowHierarchy { get; }
        // The base feature of the items the values refer to: an item feature holds items of its own id.
        int BaseFeatureID { get; }
    }

    // A feature as a column of a PTable, with the languages selected for it.
    public record Feature(ICFeature CFeature, List<string> Languages) : IFeature
    {
        public int ID => CFeature.ID;
        public string Name => CFeature.Name;
        public DataType DataType => CFeature.DataType;
        /// <summary>
        /// Only the FileReference and StreamAsset data types count as binary.
        /// </summary>
        public bool IsBinary => DataType == DataType.FileReference || DataType == DataType.StreamAsset;
        public bool AllowTriStateBoolean => CFeature.AllowTriState;
        public bool MultiValue => CFeature.MultiValue;
        public bool AllowHierarchy => CFeature.AllowHierarchy;
        public int BaseFeatureID => ID;
    }

    public class PColumns : List<Feature>
    {
        public PColumns(IEnumerable<Feature> features) : base(features)
        {
        }

        public IFeature GetFeature(string featureName)
        {
            // The name is compared case-insensitively, and a missing column throws
            // KeyNotFoundException instead of returning null.
            return Find(f => string.Equals(f.Name, featureName, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException($"The table has no column '{featureName}'.");
        }
    }

    public interface IPTable
    {
        IReadOnlyList<PRow> Rows { get; }
        PColumns Columns { get; }
        ISesInfo SesInfo { get; }
        Feature BaseFeature { get; }
        List<string> Languages { get; }
        int GetNumberOfValueSinglesInTable(string language);
        void BeginUpdate();
        void EndUpdate();
        PRow FindByID(int itemId);
        PRow AddNewRow(int itemId, int parentItemId, int supplierId, SupplierItemStatus status, int? linkItemId, Feature baseFeature,
            DateTime? created, ItemBrand brand, int sortOrder, int createdBy, int modifiedBy);
    }

    // Items of one base feature with the values of the selected features and languages, held until ITable.Update
    // writes them. Rows added between BeginUpdate and EndUpdate join Rows at EndUpdate.
    public class PTable : IPTable
    {
        /// <summary>
        /// _rows keeps insertion order for Rows, and _rowsById indexes the same rows for FindByID.
        /// Adding a second row with an existing id replaces the index entry, but both rows stay in
        /// _rows.
        /// </summary>
        private readonly List<PRow> _rows = new List<PRow>();
        private readonly Dictionary<int, PRow> _rowsById = new Dictionary<int, PRow>();
        /// <summary>
        /// Holds rows added while _updateDepth is above zero, until the outermost EndUpdate.
        /// </summary>
        private readonly List<PRow> _pendingRows = new List<PRow>();
        private int _updateDepth;

        public PTable(ISesInfo sesInfo, Feature baseFeature, IEnumerable<Feature> columns, List<string> languages)
        {
            SesInfo = sesInfo;
            BaseFeature = baseFeature;
            Columns = new PColumns(columns);
            Languages = languages;
        }

        public IReadOnlyList<PRow> Rows => _rows;
        public PColumns Columns { get; }
        public ISesInfo SesInfo { get; }
        public Feature BaseFeature { get; }
        public List<string> Languages { get; }

        // Singles in the language and singles in no language ("NoLanguage": only those).
        public int GetNumberOfValueSinglesInTable(string language)
        {
            // A value counts when it has no language or has exactly this language. Example: a row
            // with two singles in no language, one in "en" and three in "de" gives 3 for "en".
            return _rows.Sum(r => r.Values.Where(v => v.Language == null || v.Language == language).Sum(v => v.Singles.Count));
        }

        /// <summary>
        /// Calls nest, so every BeginUpdate needs its own EndUpdate.
        /// </summary>
        public void BeginUpdate() => _updateDepth++;

        public void EndUpdate()
        {
            // Only the call that brings the depth back to zero moves the pending rows. After
            // Begin, Begin, End the depth is 1 and the rows are still pending.
            if (--_updateDepth > 0)
                return;
            _pendingRows.ForEach(Add);
            _pendingRows.Clear();
        }

        /// <summary>
        /// Returns null for an unknown id, and also for a row that is still pending.
        /// </summary>
        public PRow FindByID(int itemId) => _rowsById.TryGetValue(itemId, out var row) ? row : null;

        // parentItemId: 0 for none.
        // supplierId: 0 for a standard item.
        // created: null for now.
        public PRow AddNewRow(int itemId, int parentItemId, int supplierId, SupplierItemStatus status, int? linkItemId, Feature baseFeature,
            DateTime? created, ItemBrand brand, int sortOrder, int createdBy, int modifiedBy)
        {
            // A supplier id of 0 becomes a null SupplierId and a parent id of 0 becomes a null
            // ParentItemId. The row starts as Added, so Table.Update inserts it.
            var row = new PRow(this, itemId, supplierId == 0 ? null : supplierId, status, linkItemId, PRowState.Added)
            {
                ParentItemId = parentItemId == 0 ? null : parentItemId,
                Created = created ?? DateTime.UtcNow,
                Brand = brand,
                SortOrder = sortOrder,
                CreatedBy = createdBy,
                ModifiedBy = modifiedBy
            };
            if (_updateDepth > 0)
                _pendingRows.Add(row);
            else
                Add(row);
            return row;
        }

        /// <summary>
        /// Also used by Table.ExecuteQuery, which adds rows read from the database straight into
        /// the table without going through the pending list.
        /// </summary>
        internal void Add(PRow row)
        {
            _rows.Add(row);
            _rowsById[row.ItemID] = row;
        }

        /// <summary>
        /// The old key must be removed before ItemID changes, or it could no longer be found.
        /// Table.Update calls this after an insert, for example to move row -3 to 57.
        /// </summary>
        internal void ChangeId(PRow row, int itemId)
        {
            _rowsById.Remove(row.ItemID);
            row.ItemID = itemId;
            _rowsById[itemId] = row;
        }
    }

    public class PRow
    {
        /// <summary>
        /// Keyed by feature id and language, so one feature in two languages gets two
        /// ValueMultiples, and a null language is its own key.
        /// </summary>
        private readonly Dictionary<(int, string), ValueMultiple> _values = new Dictionary<(int, string), ValueMultiple>();
        private int? _linkItemId;
        private SupplierItemStatus _status;

        internal PRow(PTable table, int itemId, int? supplierId, SupplierItemStatus status, int? linkItemId, PRowState rowState)
        {
            Table = table;
            ItemID = itemId;
            SupplierId = supplierId;
            _status = status;
            _linkItemId = linkItemId;
            RowState = rowState;
        }

        public PTable Table { get; }
        // Negative for a row not yet written.
        public int ItemID { get; internal set; }
        public int? SupplierId { get; }
        public int? ParentItemId { get; internal init; }
        public DateTime? Created { get; internal init; }
        public ItemBrand Brand { get; internal init; }
        public int SortOrder { get; internal init; }
        public int? CreatedBy { get; internal init; }
        /// <summary>
        /// Table.Update overwrites this with the writing user before it updates a row.
        /// </summary>
        public int? ModifiedBy { get; internal set; }
        public PRowState RowState { get; internal set; }
        public bool HasLinkItemId => _linkItemId.HasValue;
        public IEnumerable<ValueMultiple> Values => _values.Values;

        public int? LinkItemId
        {
            get => _linkItemId;
            set
            {
                // Assigning the current value leaves RowState alone. Only a real change marks a
                // read row as Updated.
                if (_linkItemId != value)
                    SetModified();
                _linkItemId = value;
            }
        }

        public SupplierItemStatus Status
        {
            get => _status;
            set
            {
                if (_status != value)
                    SetModified();
                _status = value;
            }
        }

        // Marks a row read from the database to be written back.
        public void SetModified()
        {
            // Added and Updated rows keep their state, so an added row is still inserted rather
            // than updated.
            if (RowState == PRowState.Unchanged)
                RowState = PRowState.Updated;
        }

        // The values of the feature in the language (null: none). Without create null when there are none; with
        // create an empty value is made then.
        public ValueMultiple GetValue(IFeature feature, bool create, string language)
        {
            // With create false, an existing but empty ValueMultiple (for example one emptied by
            // RemoveAll) reads as none. With create true, the existing one is returned even when
            // it is empty.
            if (_values.TryGetValue((feature.ID, language), out var value) && (create || value.Singles.Count > 0))
                return value;
            if (!create)
                return null;
            // An existing empty ValueMultiple is reused, not replaced, so it keeps its written
            // signature and its emptying still counts as a change for Table.Update.
            return _values[(feature.ID, language)] = value ?? new ValueMultiple(feature, language);
        }
    }

    // The values of one feature in one language of a row, in order.
    public class ValueMultiple
    {
        private readonly List<ValueSingle> _singles = new List<ValueSingle>();
        /// <summary>
        /// Holds the signature of the singles as they were last read or written; IsChanged compares
        /// against it.
        /// </summary>
        private string _written = "";

        public ValueMultiple(IFeature feature, string language)
        {
            Feature = feature;
            Language = language;
        }

        public IFeature Feature { get; }
        public string Language { get; }
        public IReadOnlyList<ValueSingle> Singles => _singles;
        /// <summary>
        /// The first single, or null when there are none.
        /// </summary>
        public ValueSingle AsValueSingle => _singles.FirstOrDefault();
        // Whether the singles differ from what the database holds.
        public bool IsChanged => signature() != _written;

        public ValueSingle AddNew()
        {
            var single = new ValueSingle(Feature, Language);
            _singles.Add(single);
            return single;
        }

        /// <summary>
        /// Removing singles changes the signature, so IsChanged becomes true and Table.Update
        /// rewrites this value.
        /// </summary>
        public void RemoveAll(Predicate<ValueSingle> match) => _singles.RemoveAll(match);

        // The singles, whatever language they are in.
        public IEnumerable<ValueSingle> GetSinglesLanguageInvariant() => _singles;

        /// <summary>
        /// Called after the values are read and after they are written, which sets the baseline
        /// IsChanged compares against.
        /// </summary>
        internal void MarkWritten() => _written = signature();

        /// <summary>
        /// Joins each single's fields with tabs and the singles with newlines, in order. Reordering
        /// or editing any single therefore counts as a change. Feature and Language are not part of
        /// it because they are fixed per instance.
        /// </summary>
        private string signature() => string.Join("\n", _singles.Select(s => $"{s.String}\t{s.Item}\t{s.BinaryID}\t{s.FileName}\t{s.Status}"));
    }

    public class ValueSingle
    {
        public ValueSingle(IFeature feature, string language)
        {
            Feature = feature;
            Language = language;
        }

        public IFeature Feature { get; }
        public string Language { get; }
        public string String { get; set; }
        public int? Item { get; set; }
        public Guid? BinaryID { get; set; }
        public string FileName { get; set; }
        public SupplierSpecStatus Status { get; set; }
    }
}

namespace Pims.Api.Queries
{
    /// <summary>
    /// Equal takes a clause's value attribute and In takes its Value elements, as Table reads them.
    /// </summary>
    public enum ClauseOperator { Equal, In }

    /// <summary>
    /// Wraps the XML document with Select, From and Where elements that Table.ExecuteQuery reads.
    /// </summary>
    public record PXmlQuery(XDocument Query);
}

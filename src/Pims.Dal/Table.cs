/*
 * Turns an XML query into SQL over the Item and ItemValue tables and builds a PTable from the
 * result, and writes a PTable's added and modified rows back, in each case on the given
 * transaction's connection. ExecuteQuery resolves the base feature, the columns and the languages
 * from the session cache, reads the items and then their values under the same filter built by
 * appendWhere, and marks every value as written so that only later edits count as changes. Update
 * inserts or updates each row that is not Unchanged and re-keys added rows to their database ids.
 * For each changed ValueMultiple it deletes the stored singles and inserts the current ones by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

using Pims.Api;
using Pims.Api.Queries;
using Pims.Dal.Stats;
using Pims.Dal.Update;
using Renraro.Model;
using Renraro.Model.SupplierPortal;

namespace Pims.Dal
{
    public interface ITable
    {
        ISesInfo SesInfo { get; }
        IDbUtils DBU { get; }
        IPTable ExecuteQuery(PXmlQuery query, SecurityHandling security, IDbTransaction trans);
        void Update(IPTable table, out ItemIdMap ids, out TableQueryStats stats, IDbTransaction trans);
        void Update(IPTable table, out List<int> ids, out TableQueryStats stats, IDbTransaction trans);
    }

    // Reads items into PTables by XML query and writes PTables back.
    public class Table : ITable
    {
        private readonly DbUtils _dbu;

        public Table(ISesInfo sesInfo, DbUtils dbu)
        {
            SesInfo = sesInfo;
            _dbu = dbu;
        }

        public ISesInfo SesInfo { get; }
        public IDbUtils DBU => _dbu;

        // Select: features by name or id, or "*" with a view (a ConfigChoice of the base feature), in the languages
        // listed ("NoLanguage": none; values in no language always come). From: a base feature by name or id.
        // Where: clauses that all hold, Equal (attribute value) or In (Value elements), on "id", "_SupplierId",
        // "_LinkItemId" or a feature's text.
        public IPTable ExecuteQuery(PXmlQuery query, SecurityHandling security, IDbTransaction trans)
        {
            var features = SesInfo.Cache.Features;
            var root = query.Query.Root;
            // The From element's id is resolved by name or by id; an unknown one throws
            // KeyNotFoundException.
            var baseFeature = features.GetCFeatureByNameOrId((string)root.Element("From").Attribute("id"));
            var select = root.Element("Select");
            // Example: "en,de,NoLanguage" gives ["en", "de"], while "NoLanguage" alone gives an
            // empty list, so only values in no language are read.
            var languages = ((string)select.Attribute("languages")).Split(',').Where(l => l != "NoLanguage").ToList();
            // "*" expands to every feature for which the base feature's config holds the view
            // choice; any other id names a single feature. Duplicates collapse by id, and the
            // dictionary serves to look up the feature of each value row.
            var columns = select.Elements("Feature").SelectMany(f => (string)f.Attribute("id") == "*"
                    ? SesInfo.Cache.Configs.GetAllFeaturesMatchingConfigChoices(new List<int> { baseFeature.ID },
                        new List<ConfigChoice> { Enum.Parse<ConfigChoice>((string)f.Attribute("view")) })
                    : new List<ICFeature> { features.GetCFeatureByNameOrId((string)f.Attribute("id")) })
                .DistinctBy(f => f.ID).ToDictionary(f => f.ID, f => new Feature(f, languages));
            // Every column shares the same languages list instance with the table.
            var table = new PTable(SesInfo, new Feature(baseFeature, languages), columns.Values, languages);
            // Without a Where element only the base feature filters the items.
            var clauses = root.Element("Where")?.Elements("Clause").ToList() ?? new List<XElement>();

            var items = new SqlBuilder("SELECT Id, SupplierId, Status, LinkItemId, ParentId, Created, Brand, SortOrder, CreatedBy, ModifiedBy FROM Item");
            // Rows read here start as Unchanged and go straight into the table through Add.
            foreach (var row in appendWhere(items, baseFeature.ID, clauses).Query(trans.Connection, trans, r => new PRow(table, r.GetInt32(0),
                         nullable(r, 1), (SupplierItemStatus)r.GetInt32(2), nullable(r, 3), PRowState.Unchanged)
                     {
                         ParentItemId = nullable(r, 4), Created = r.IsDBNull(5) ? null : r.GetDateTime(5), Brand = (ItemBrand)r.GetInt32(6),
                         SortOrder = r.GetInt32(7), CreatedBy = nullable(r, 8), ModifiedBy = nullable(r, 9)
                     }))
                table.Add(row);

            // The values query repeats the item filter as a subquery, so it reads only values of
            // the selected items. Its parameters share this builder, and their count-based names
            // keep them distinct.
            var values = appendWhere(new SqlBuilder("SELECT ItemId, FeatureId, Language, Text, ItemRef, BinaryId, FileName, Status FROM ItemValue " +
                "WHERE ItemId IN (SELECT Id FROM Item"), baseFeature.ID, clauses);
            values.Append(") AND FeatureId IN (").Append(values.ParamList("@f", columns.Keys)).Append(") AND (Language IS NULL OR Language IN (")
                .Append(values.ParamList("@l", languages)).Append(")) ORDER BY ItemId, FeatureId, Language, Position");
            values.Query(trans.Connection, trans, r =>
            {
                var single = table.FindByID(r.GetInt32(0)).GetValue(columns[r.GetInt32(1)], true, text(r, 2)).AddNew();
                (single.String, single.Item, single.BinaryID) = (text(r, 3), nullable(r, 4), r.IsDBNull(5) ? null : r.GetGuid(5));
                (single.FileName, single.Status) = (text(r, 6), (SupplierSpecStatus)r.GetInt32(7));
                return single;
            });
            // Sets each value's baseline, so IsChanged is false until the caller edits it.
            foreach (var value in table.Rows.SelectMany(r => r.Values))
                value.MarkWritten();
            return table;
        }

        // Inserts added rows, which get database ids, and updates modified rows; values are rewritten where they changed.
        public void Update(IPTable table, out ItemIdMap ids, out TableQueryStats stats, IDbTransaction trans)
        {
            ids = new ItemIdMap();
            stats = new TableQueryStats();
            // A null table writes nothing and returns an empty map. Rows that are still Unchanged
            // are skipped together with their values, so a caller that edits only values must mark
            // the row with SetModified for those values to be written.
            foreach (PRow row in table?.Rows.Where(r => r.RowState != PRowState.Unchanged).ToList() ?? new List<PRow>())
            {
                if (row.RowState == PRowState.Added)
                {
                    // RETURNING Id yields the id the database assigned. Null properties are bound
                    // as SQL NULL.
                    int id = new SqlBuilder("INSERT INTO Item (BaseFeatureId, ParentId, SupplierId, Status, LinkItemId, Created, Brand, SortOrder, " +
                            "CreatedBy, ModifiedBy) VALUES (@base, @parent, @supplier, @status, @link, @created, @brand, @sort, @createdBy, @modified) RETURNING Id")
                        .Param("@base", table.BaseFeature.ID).Param("@parent", row.ParentItemId).Param("@supplier", row.SupplierId)
                        .Param("@status", (int)row.Status).Param("@link", row.LinkItemId).Param("@created", row.Created).Param("@brand", (int)row.Brand)
                        .Param("@sort", row.SortOrder).Param("@createdBy", row.CreatedBy).Param("@modified", row.ModifiedBy)
                        .Query(trans.Connection, trans, r => r.GetInt32(0)).Single();
                    // Maps the temporary id to the database id, for example -1 to 42. Two added
                    // rows with the same temporary id would make Add throw.
                    ids.Add(row.ItemID, id);
                    // The row is re-keyed before its values are written, so the values are
                    // inserted under the database id.
                    row.Table.ChangeId(row, id);
                    stats.ItemsInserted++;
                }
                else
                {
                    // ModifiedBy becomes the user from the last OpenConnection of this DbUtils.
                    // Only status, link and ModifiedBy are written for an existing item.
                    row.ModifiedBy = _dbu.UserId;
                    new SqlBuilder("UPDATE Item SET Status = @status, LinkItemId = @link, ModifiedBy = @modified WHERE Id = @id")
                        .Param("@status", (int)row.Status).Param("@link", row.LinkItemId).Param("@modified", row.ModifiedBy).Param("@id", row.ItemID)
                        .Execute(trans);
                    stats.ItemsUpdated++;
                }
                // Resets the state so that a second Update does not write the row again.
                row.RowState = PRowState.Unchanged;
                foreach (var value in row.Values.Where(v => v.IsChanged))
                {
                    // "IS" matches a null language as well as equal text, which "=" would not do
                    // for null. ValuesDeleted counts the rows removed.
                    stats.ValuesDeleted += new SqlBuilder("DELETE FROM ItemValue WHERE ItemId = @item AND FeatureId = @feature AND Language IS @language")
                        .Param("@item", row.ItemID).Param("@feature", value.Feature.ID).Param("@language", value.Language).Execute(trans);
                    // Positions start at 0. Example: three singles are stored at 0, 1 and 2 and
                    // add 3 to ValuesInserted. An emptied value is only deleted.
                    for (int position = 0; position < value.Singles.Count; position++, stats.ValuesInserted++)
                    {
                        var single = value.Singles[position];
                        new SqlBuilder("INSERT INTO ItemValue (ItemId, FeatureId, Language, Position, Text, ItemRef, BinaryId, FileName, Status) " +
                                "VALUES (@item, @feature, @language, @position, @text, @ref, @binary, @file, @status)")
                            .Param("@item", row.ItemID).Param("@feature", value.Feature.ID).Param("@language", value.Language).Param("@position", position)
                            .Param("@text", single.String).Param("@ref", single.Item).Param("@binary", single.BinaryID?.ToString())
                            .Param("@file", single.FileName).Param("@status", (int)single.Status).Execute(trans);
                    }
                    // Resets the baseline so the value counts as unchanged until it is edited
                    // again.
                    value.MarkWritten();
                }
            }
        }

        public void Update(IPTable table, out List<int> ids, out TableQueryStats stats, IDbTransaction trans)
        {
            Update(table, out ItemIdMap map, out stats, trans);
            // Gives the database ids alone, without their temporary ids.
            ids = map.GetResolvedIds();
        }

        private SqlBuilder appendWhere(SqlBuilder sql, int baseFeatureId, List<XElement> clauses)
        {
            // The base feature filter is always the first condition, bound as a single @b
            // parameter.
            sql.Append(" WHERE BaseFeatureId = ").Append(sql.ParamList("@b", new[] { baseFeatureId }));
            foreach (var clause in clauses)
            {
                string id = (string)clause.Attribute("id");
                // The operator must name a ClauseOperator member; Enum.Parse throws otherwise.
                var values = Enum.Parse<ClauseOperator>((string)clause.Attribute("operator")) == ClauseOperator.Equal
                    ? new List<string> { (string)clause.Attribute("value") }
                    : clause.Elements("Value").Select(v => v.Value).ToList();
                // These ids filter Item columns and need integer values, because int.Parse throws
                // on anything else. Example: id "_SupplierId", operator In, values 3 and 5 appends
                // " AND SupplierId IN (@c_1, @c_2)".
                string column = id == "id" ? "Id" : id == "_SupplierId" ? "SupplierId" : id == "_LinkItemId" ? "LinkItemId" : null;
                if (column != null)
                    sql.Append($" AND {column} IN (").Append(sql.ParamList("@c", values.Select(int.Parse))).Append(")");
                else
                    sql.Append(" AND Id IN (SELECT ItemId FROM ItemValue WHERE FeatureId = ")
                        .Append(sql.ParamList("@c", new[] { SesInfo.Cache.Features.GetCFeatureByNameOrId(id).ID }))
                        .Append(" AND Text IN (").Append(sql.ParamList("@c", values)).Append("))");
            }
            return sql;
        }

        private static int? nullable(IDataRecord record, int ordinal) => record.IsDBNull(ordinal) ? null : record.GetInt32(ordinal);

        private static string text(IDataRecord record, int ordinal) => record.IsDBNull(ordinal) ? null : record.GetString(ordinal);
    }
}

/*
 * Checks the model classes without generating SQL: how SPAttribut maps ATTRIBUTIONTYPE codes to
 * AttributeType, lists sort labels, clones and prints itself, how SPItem cloning makes a new
 * occurrence, and how SPRelation, SPSourceDest and SPFilter copy or fill their fields. Only the
 * first check reads the database, to get an attribute as DataPileHelper lists it.
 */
using System.Linq;
using JALVAVEL.QueryEngine;
using Xunit;

namespace JALVAVEL.QueryEngine.Tests
{
    public class ModelTests
    {
        [Fact]
        public void Attribute_TypesLabelsCloneAndText()
        {
            // The letter decides the type whatever follows: C17 and E5 are both select lists, Exp
            // is an expression and an empty code gives NONE.
            Assert.Equal("String Long SelectList SelectList LookUp Decimal Date DateTime Expression NONE", string.Join(" ",
                new[] { "S20", "I4", "C17", "E5", "L1", "D", "T", "H", "Exp", "" }.Select(t => new SPAttribut { ATTRIBUTIONTYPE = t }.AttributeType)));
            Assert.Equal(new[] { "None", "Sort A to Z", "Sort Z to A" }, new SPAttribut().EnumSPSortOrderValues.Values);

            // An attribute as the builder lists it, whose sort strings were never set.
            TestDatabase.Use();
            var listed = DataPileHelper.Instance.GetItemAttributsList("101", "pipe-uniq").First(a => a.NAME == "Tag");
            listed.SortOrder = SPSortOrder.Descending;
            listed.Filter.DistinctFilter.Add("P-1");
            // Clone keeps ID, name, sort order and ITEMUniqID, but the copy's distinct list is
            // empty, so the value added just before does not carry over.
            var copy = listed.Clone();
            Assert.Equal("1001:Tag:Descending:0:pipe-uniq", copy.ID + ":" + copy.NAME + ":" + copy.SortOrder + ":" + copy.Filter.DistinctFilter.Count + ":" + copy.ITEMUniqID);
            // ToString gives the display name trimmed.
            Assert.Equal("Tag", new SPAttribut { DISPLAYNAME = " Tag " }.ToString());
        }

        [Fact]
        public void Item_CloneIsANewOccurrenceWithItsOwnAttributes()
        {
            var item = new SPItem { ItemID = "101", ItemUniqID = "first", Name = "Pipe" };
            item.SPAttributs.Add(new SPAttribut { ID = 1001, ITEMUniqID = "first" });

            // The copy gets a new unique ID, keeps type ID and name, and gets its own attribute
            // objects set to the new ID; the original's attribute keeps "first".
            var copy = item.Clone();

            Assert.NotEqual("first", copy.ItemUniqID);
            Assert.Equal("101:Pipe", copy.ItemID + ":" + copy.Name);
            Assert.Equal(copy.ItemUniqID, copy.SPAttributs.Single().ITEMUniqID);
            Assert.NotSame(item.SPAttributs[0], copy.SPAttributs[0]);
            Assert.Equal("first", item.SPAttributs.Single().ITEMUniqID);
        }

        [Fact]
        public void RelationsAndFilters_CopyAndFill()
        {
            // The relation's clone keeps the correlated column array's contents.
            var relation = new SPRelation { REL_NUMBER = "2", SOURCE_ENTITY = "1", DEST_CORATT_NAMES = new[] { "PARENT_ID" } }.Clone();
            Assert.Equal("2:1:PARENT_ID", relation.REL_NUMBER + ":" + relation.SOURCE_ENTITY + ":" + relation.DEST_CORATT_NAMES[0]);
            var sourceDest = new SPSourceDest { ID = "3", PATH = "2", Rel_Type = "INVERT(1)", DISPLAYNAME = " Pipe " }.Clone();
            Assert.Equal("3:2:INVERT(1):I:Pipe", sourceDest.ID + ":" + sourceDest.PATH + ":" + sourceDest.Rel_Type + ":" + sourceDest.Metod + ":" + sourceDest);

            var filter = new SPFilter { LogicalOperator = SPFilterCompositionLogicalOperator.Or };
            filter.FieldFilter1 = new SPFieldFilter(false, SPFilterOperator.IsEqualTo, "a");
            filter.FieldFilter2 = new SPFieldFilter(false, SPFilterOperator.IsEqualTo, "b");
            // FieldFilter1 takes the filter's Or when assigned, while FieldFilter2 ends up with
            // And.
            Assert.Equal("a:Or b:And", filter.FieldFilter1.value + ":" + filter.FieldFilter1.LogicalOperator + " " + filter.FieldFilter2.value + ":" + filter.FieldFilter2.LogicalOperator);
        }
    }
}

/*
 * xUnit checks of DataPileHelper, the singleton that reads the query builder's metadata: item
 * types and saved queries, attributes grouped by category, relations between item types, code
 * lists and lookup tables, and many single lookups by ID or name. Every check reaches the
 * singleton through Helper, so the expected values are those of the database that
 * TestDatabase.Use() sets up. Two checks change the database. One attaches an information_schema
 * table and switches the shared DBMS to SQL Server. The other renames PIPE in a second database
 * and back, to show when metadata is read again.
 */
using System.Linq;
using JALVAVEL.QueryEngine;
using SP.QueryObject;
using Spi.Shared.DataConnection;
using Xunit;
using static JALVAVEL.QueryEngine.Tests.TestDatabase;

namespace JALVAVEL.QueryEngine.Tests
{
    public class DataPileHelperTests
    {
        /// <summary>
        /// Every read of this property calls Use() before returning the shared instance, so checks
        /// that need it several times keep it in a local.
        /// </summary>
        private static DataPileHelper Helper
        {
            get
            {
                Use();
                return DataPileHelper.Instance;
            }
        }

        [Fact]
        public void ItemsAndSavedQueries_AreListed()
        {
            // Both lists come back ordered by name, not by ID: Line, Pipe, Plant for items 102,
            // 101, 103, and "All lines" before "Pipes by line".
            Assert.Equal(new[] { "102:Line:2001", "101:Pipe:1001", "103:Plant:3001" },
                Helper.GetItemsList.Select(i => i.ItemID + ":" + i.Name + ":" + i.entity_iden_att));
            Assert.Equal(new[] { "20002:All lines", "20001:Pipes by line" }, Helper.GetQueryList.Select(q => q.QueryID + ":" + q.QueryName));
        }

        [Fact]
        public void ItemAttributes_AreListedByCategory()
        {
            // The first argument is the item type ID, the second the occurrence's unique ID, which
            // each listed attribute carries in ITEMUniqID, as checked for Material below.
            var attributes = Helper.GetItemAttributsList("101", "pipe-uniq");

            // Attributes are ordered by category and then by display name, so the eight names fall
            // into General then Process, and Material ends the list.
            Assert.Equal(new[] { "General:Line No", "General:Main line no", "General:Tag", "Process:Checked", "Process:Fluid",
                "Process:Installed", "Process:Length", "Process:Material" }, attributes.Select(a => a.Category + ":" + a.DISPLAYNAME));
            var material = attributes.Last();
            Assert.Equal(new object[] { "pipe-uniq", "C17", "MATERIAL", "Pipe" }, new object[] { material.ITEMUniqID, material.ATTRIBUTIONTYPE, material.UNIQNAME, material.ITEMNAME });
        }

        [Fact]
        public void RelatedItemTypes_AndTheirRelations()
        {
            // Pipe appears among its own related types because relations 2 and 3 both run from
            // Pipe to Pipe.
            Assert.Equal(new[] { "Line", "Pipe", "Plant" }, Helper.GetSourceDestRelationList("101").Select(i => i.Name));
            // Relation 3 is the INVERT(1) form whose PATH names relation 2, while relation 2
            // itself has an empty type.
            Assert.Equal(new[] { "2::2", "3:INVERT(1):2" }, Helper.GetSourceDestRelation("101", "101").Select(r => r.ID + ":" + r.Rel_Type + ":" + r.PATH));
            Assert.Equal(new[] { "1" }, Helper.GetSourceDestRelation("101", "102").Select(r => r.ID));
        }

        [Fact]
        public void SelectLists_ComeFromCodeListsAndLookupTables()
        {
            // Code list entries come back as ID and text; for fluid the order is Steam (2) before
            // Water (1), so they are sorted by text rather than by ID.
            Assert.Equal(new[] { "1:Carbon steel", "2:Stainless steel" }, Helper.GetCodeLists(Helper.GetAttributionByID(1002)).Select(e => e.ID + ":" + e.Value));

            var fluid = Helper.GetAttributionByID(1003);
            Assert.Equal(new[] { "2:Steam", "1:Water" }, Helper.GetCodeLists(fluid).Select(e => e.ID + ":" + e.Value));
            // The attribute is read again so that UpdateCodeListsInfo starts from a fresh object,
            // not the one just passed to GetCodeLists.
            fluid = Helper.GetAttributionByID(1003);
            Helper.UpdateCodeListsInfo(fluid);
            // The lookup fields name the table FLUID, its key FLUID_ID, the shown column
            // FLUID_NAME and entity number 3.
            Assert.Equal("FLUID.FLUID_ID.FLUID_NAME.3", fluid.LUTEntityName + "." + fluid.LUTPrimarykey + "." + fluid.LUTAttributeName + "." + fluid.LUTEntityNumber);
        }

        [Fact]
        public void CheckSourceDestPath_ListsRelationsWhosePathMissesTheirItems()
        {
            Assert.Equal(new[] { "4" }, Helper.CheckSourceDestPath().Select(r => r.ID));
        }

        [Fact]
        public void LookUps_ByIdOrName()
        {
            var helper = Helper;
            Assert.Equal("Pipe:1", helper.GetItemByID(101).Name + ":" + helper.GetItemByID(101).EntityID);
            Assert.Equal("102", helper.GetItemByName("Line").ItemID);
            // Clearing the message first is what lets the NotNull below show that the failed
            // lookup of "Tube" set it.
            helper.mdLastErrorMsg = null;
            Assert.Null(helper.GetItemByName("Tube"));
            Assert.NotNull(helper.mdLastErrorMsg);

            var byId = helper.GetAttributionByID(1004);
            Assert.Equal("LINE_NO:S20:6", byId.UNIQNAME + ":" + byId.ATTRIBUTIONTYPE + ":" + byId.ATTRIBUTEID);
            Assert.Equal(1004, helper.GetAttributionByName("Line No", "101").ID);
            Assert.Equal("2", helper.GetAttributionByName("Main line no", "101").SORCETABLE);
            Assert.Equal("INVERT(1)", helper.GetSourceDestByID("3").Rel_Type);

            // Relation 2 links a pipe's PIPE_ID to another pipe's PARENT_ID; relation 5 has no
            // correlated columns and gives an empty array, while an unknown ID gives null.
            var relation = helper.GetRelationByID(2);
            Assert.Equal("PIPE_ID=PARENT_ID", relation.SOURCE_CORATT_NAMES.Single() + "=" + relation.DEST_CORATT_NAMES.Single());
            relation = helper.GetRelationByID(4);
            Assert.Equal("LINE_ID=PLANT_ID", relation.SOURCE_CORATT_NAMES.Single() + "=" + relation.DEST_CORATT_NAMES.Single());
            Assert.Empty(helper.GetRelationByID(5).SOURCE_CORATT_NAMES);
            Assert.Null(helper.GetRelationByID(99));
            // This lookup returns a row read by column name; relations 1 and 2 are given as entity
            // numbers.
            Assert.Equal("1", helper.GetRelationBySorceDest("1", "2")["rel_number"].ToString());
            // The three lookup-table relation getters agree for attribution 4, entity 1 and lookup
            // entity 3; the SPAttribut form takes the same three values from the object, and
            // attribution 2 has no such relation.
            Assert.Equal("3", helper.GetLookUpTableRelationEx(4, 1, 3).REL_NUMBER);
            Assert.Equal("3", helper.GetLookupTableRelationObj(4, 1, 3).REL_NUMBER);
            Assert.Equal("3", helper.GetLookUpTableRelation(new SPAttribut { ATTRIBUTIONID = 4, EntityID = "1", LUTEntityNumber = "3" }).REL_NUMBER);
            Assert.Null(helper.GetLookUpTableRelationEx(2, 1, 3));

            Assert.Equal("PIPE_ID:I4", string.Join(",", helper.GetEntityIndexList("1").Select(a => a.NAME + ":" + a.ATTRIBUTIONTYPE)));
            // Name lists are joined with a trailing comma, so one key column gives "LINE_ID,", and
            // attributes 1 and 2 give "PIPE_ID,TAG," below.
            Assert.Equal("LINE_ID,", helper.GetEntityIndexListNames("2"));
            // GetSourceTable takes an underscore-joined ID, a negative ID or an item type number,
            // and each form gives its own result.
            Assert.Equal("1|2|1330", helper.GetSourceTable("2_1") + "|" + helper.GetSourceTable("-1") + "|" + helper.GetSourceTable(103));
            Assert.Equal("7", helper.GetAttributionIDByAttributeID("6"));

            Assert.Equal("FLUID|PIPE_ID,TAG,|LINE_ID,|7|D|6|9|0|TAG|2001", string.Join("|", helper.GetEntityName("3"), helper.GetAttributeNameByID("1,2"),
                helper.GetAttrNameByCorAtt("5"), helper.GetAttributionID(1004), helper.GetAttributeDataType(11), helper.GetAttributeIDByAttributionID(7),
                helper.GetReadOnlyMask(1009), helper.GetReadOnlyMask(1002), helper.GetAttrNameByAttID(1001), helper.GetEntityIdenAtt("2")));
            // The filter relation keeps its value already quoted, as it appears in the filtered
            // join in the engine checks.
            Assert.Equal("'L-100'|FLUID", helper.GetFilterRelByID("1")["AttributeValue"] + "|" + helper.GetLookUpTableByID("1")["EntityName"]);
        }

        [Fact]
        public void NtextFields_AreFoundOnSqlServerOnly()
        {
            var helper = Helper;
            // SQLite has no information_schema, so an in-memory database is attached under that
            // name with a columns table: NOTES is ntext, TAG is nvarchar.
            Execute("ATTACH DATABASE ':memory:' AS information_schema; CREATE TABLE information_schema.columns (table_name TEXT, column_name TEXT, data_type TEXT);"
                + "INSERT INTO information_schema.columns VALUES ('PIPE', 'NOTES', 'ntext'), ('PIPE', 'TAG', 'nvarchar');");
            try
            {
                // Under SQLite the answer is false even for the ntext column; only the DBMS switch
                // on the shared ConnectionInfo makes the lookup count.
                Assert.False(helper.isMSSNtextField("NOTES", "1"));
                SqlExecuter.Instance.ConnectionInfo.DBMS = DatabaseType.SQLServer;
                Assert.True(helper.isMSSNtextField("NOTES", "1"));
                Assert.False(helper.isMSSNtextField("TAG", "1"));
            }
            finally
            {
                // Detaching in finally removes the attached database from the shared connection
                // even when an assertion fails.
                Execute("DETACH DATABASE information_schema");
            }
        }

        [Fact]
        public void Metadata_IsReadAgainAfterANewConnectionOrClearBuffer()
        {
            // Attribute 1001 is Tag and 1003 Fluid on item type 101.
            string xml = Query(Item("PIPE0000001", "101", Att("1001", 0) + Att("1003", 1)));
            // The returned path names a second database in which entity 1 and its table are called
            // TUBE.
            string tubes = Create("queryengine-tubes", "UPDATE ENTITIES SET ENTITY_NAME = 'TUBE' WHERE ENTITY_NUMBER = 1; ALTER TABLE PIPE RENAME TO TUBE;");
            var query = new SPQueryObject { QueryDefinitionXml = xml };
            Assert.Contains("FROM PIPE PIPE_0", Flat(Generate(xml).SQL));

            // A new connection alone is enough for a new engine to use the renamed table, so
            // metadata read on the old connection is not reused.
            SqlExecuter.Instance.Connect(new ConnectionInfo { DatabaseFile = tubes });
            var engine = new SPQueryEngine();
            Assert.Contains("FROM TUBE TUBE_0", Flat(engine.GenerateQuery(query, QueryMode.PreViewMode).SQL));

            // This renames things back in the connected TUBE database; ClearBuffer is then what
            // makes the same engine give PIPE again.
            Execute("UPDATE ENTITIES SET ENTITY_NAME = 'PIPE' WHERE ENTITY_NUMBER = 1; ALTER TABLE TUBE RENAME TO PIPE;");
            DataPileHelper.Instance.ClearBuffer();
            var result = engine.GenerateQuery(query, QueryMode.PreViewMode);
            Assert.Contains("FROM PIPE PIPE_0", Flat(result.SQL));
            // The four rows show that the renamed-back table still holds the sample pipes.
            Assert.Equal(4, Rows(result.SQL).Count);
        }
    }
}

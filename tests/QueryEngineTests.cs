/*
 * End-to-end checks of SPQueryEngine. A query definition XML is built with TestDatabase's Query,
 * Item, Att, Rel, Filter and FieldFilter and turned into SQL. The SQL is compared after Flat and
 * is often also run through Rows on the sample data. The checks cover the columns and joins of a
 * definition, relation types and paths, filters, sorting, the query modes, row restrictions, and
 * the definition errors for which generation gives null with a message. The constants are
 * occurrence unique IDs; item type 101 is Pipe, 102 Line and 103 Plant.
 */
using System.Collections.ObjectModel;
using System.Linq;
using JALVAVEL.QueryEngine;
using SP.QueryObject;
using Spi.Shared.DataConnection;
using Xunit;
using static JALVAVEL.QueryEngine.Tests.TestDatabase;

namespace JALVAVEL.QueryEngine.Tests
{
    public class QueryEngineTests
    {
        /// <summary>
        /// These IDs tie each Rel to the two item occurrences it joins, source first.
        /// </summary>
        private const string Line = "LINE0000001", Pipe = "PIPE0000001", Pipe2 = "PIPE0000002", Plant = "PLNT0000001";

        /// <summary>
        /// One Pipe occurrence (type 101) holding the given attributes; flags default to Flags.
        /// </summary>
        private static string PipeQuery(string attributes, string flags = Flags)
        {
            return Query(Item(Pipe, "101", attributes, flags));
        }

        /// <summary>
        /// Asserts that generation failed and returns the message from Generate's out parameter.
        /// </summary>
        private static string Error(string xml)
        {
            string error;
            Assert.Null(Generate(xml, out error));
            return error;
        }

        [Fact]
        public void GenerateQuery_WritesTheSqlAndColumnsOfTheDefinition()
        {
            // The Line item and its attribute are given by name with ID "E"; the resolved IDs are
            // checked further down. Relation 1 joins Line to Pipe.
            var result = Generate(Query(
                Item(Line, "E", Att("E", 0, "IsShow=\"True\" Name=\"Line No\" SortOrder=\"1\" SortIndex=\"0\""), name: "Line")
                + Item(Pipe, "101", Att("1001", 1) + Att("1002", 2) + Att("1003", 3) + Att("1004", 4, "IsShow=\"True\" Alias=\"Pipe line\"")),
                Rel("1", Line, Pipe),
                expressions: "<Expression Name=\"Exp1\" Seq=\"5\" Alias=\"Total\" UniqID=\"exp1\" ExpressionText=\"1+1\" />"));

            // Hidden key columns LINE_ID, PIPE_ID and LINE_ID1 are added, with a 1 suffix on the
            // repeated alias. Attribute 1004 joins LINE a second time as LINE_5. The code list
            // join filters CODELIST_NUMBER 17, matching Material's type C17. SortOrder 1 gives
            // ASC.
            Assert.Equal("SELECT LINE_2.LINE_NO AS \"Line_No\" , LINE_2.LINE_ID AS \"LINE_ID\" , PIPE_1.PIPE_ID AS \"PIPE_ID\" , "
                + "LINE_5.LINE_ID AS \"LINE_ID1\" , PIPE_1.TAG AS \"Tag\" , CODELISTS_3.CODELIST_TEXT AS \"Material\" , "
                + "FLUID_4.FLUID_NAME AS \"Fluid\" , LINE_5.LINE_NO AS \"Pipe_line\" FROM LINE LINE_2 "
                + "INNER JOIN PIPE PIPE_1 ON LINE_2.LINE_ID = PIPE_1.LINE_ID "
                + "LEFT JOIN CODELISTS CODELISTS_3 ON PIPE_1.MATERIAL = CODELISTS_3.CODELIST_INDEX AND CODELISTS_3.CODELIST_NUMBER = 17 "
                + "LEFT JOIN FLUID FLUID_4 ON PIPE_1.FLUID_ID = FLUID_4.FLUID_ID "
                + "LEFT JOIN LINE LINE_5 ON PIPE_1.LINE_ID = LINE_5.LINE_ID ORDER BY LINE_2.LINE_NO ASC", Flat(result.SQL));
            // P-4 has no material or fluid, so its LEFT JOINs leave those fields empty while the
            // row stays.
            Assert.Equal(new[] { "L-100|1|1|1|P-1|Carbon steel|Water|L-100", "L-100|1|2|1|P-2|Stainless steel|Steam|L-100",
                "L-200|2|3|2|P-3|Carbon steel|Steam|L-200", "L-200|2|4|2|P-4|||L-200" }, Rows(result.SQL));

            var columns = result.QueryStructureDic.Values.OrderBy(c => c.Sequence).ToList();
            // The five attributes, three keys and the expression are renumbered 0 to 8 in column
            // order, though the definition gave 0 to 5.
            Assert.Equal(Enumerable.Range(0, 9), columns.Select(c => c.Sequence));
            Assert.Equal("String Long Long Long String SelectList LookUp String Expression", string.Join(" ", columns.Select(c => c.AttributeType)));
            // Four columns: the three hidden Long keys and the expression, which has a structure
            // entry but no SELECT item.
            Assert.Equal(4, columns.Count(c => !c.IsShow && c.AttributeType == AttributeType.Long || c.ExpressionTxt == "1+1"));

            // The resolved definition holds IDs for names, and every attribute's unique name.
            var definition = result.QueryDefinitionXML.DocumentElement;
            Assert.Equal("102", definition.SelectSingleNode("ItemTypes/ItemType[@UniqID='" + Line + "']/@ItemID").Value);
            Assert.Equal(new[] { "2001:LINE_NO", "1001:TAG", "1002:MATERIAL", "1003:FLUID_ID", "1004:LINE_NO" },
                definition.SelectNodes("//Attribute").Cast<System.Xml.XmlElement>().Select(a => a.GetAttribute("ID") + ":" + a.GetAttribute("Name")));
        }

        [Fact]
        public void GenerateQuery_KeepsSequencesWithoutReorderAndMakesAliasesUnique()
        {
            Use();
            string xml = PipeQuery(Att("1004", 7) + Att("1005", 9, "IsShow=\"True\" Alias=\"Line No\"")
                + Att("1001", 8, "IsShow=\"True\" Alias=\"A very long alias for the tag column\""));
            // The false argument keeps the definition's sequences 7, 8 and 9 instead of
            // renumbering; ExpMode adds no key columns, so only three entries remain.
            var result = new SPQueryEngine().GenerateQuery(new SPQueryObject { QueryDefinitionXml = xml }, QueryMode.ExpMode, false);

            Assert.Equal(new[] { 7, 8, 9 }, result.QueryStructureDic.Values.Select(c => c.Sequence).OrderBy(s => s));
            // Spaces become underscores, a long alias is cut to 25 characters
            // ("A_very_long_alias_for_the"), and the second "Line_No" gets the suffix 1.
            Assert.Equal(new[] { "Line_No", "A_very_long_alias_for_the", "Line_No1" },
                result.QueryStructureDic.Values.OrderBy(c => c.Sequence).Select(c => c.AliasUniqName));
        }

        [Fact]
        public void Relations_JoinItemTypesByNameWithTheirMetod()
        {
            // A relation given as "E" is found by its two item types and resolved to ID 1; the L
            // flag gives a LEFT JOIN instead of INNER.
            var result = Generate(Query(Item(Line, "102", Att("2001", 0)) + Item(Pipe, "101", Att("1001", 1)), Rel("E", Line, Pipe, "L")));

            Assert.Contains("LINE LINE_2 LEFT JOIN PIPE PIPE_1 ON LINE_2.LINE_ID = PIPE_1.LINE_ID", Flat(result.SQL));
            Assert.Equal("1", result.QueryDefinitionXML.SelectSingleNode("//Relation/@ID").Value);
            Assert.Equal(4, Rows(result.SQL).Count);
        }

        [Fact]
        public void Relations_InvertSwapsTheJoinColumns()
        {
            string items = Item(Pipe, "101", Att("1001", 0)) + Item(Pipe2, "101", Att("1001", 1));

            // Relation 2 puts PIPE_ID on the second pipe and PARENT_ID on the first; relation 3,
            // INVERT(1) of it, swaps the two columns.
            Assert.Contains("PIPE_2.PIPE_ID = PIPE_1.PARENT_ID", Generate(Query(items, Rel("2", Pipe, Pipe2))).SQL);
            var inverted = Generate(Query(items, Rel("3", Pipe, Pipe2)));
            Assert.Contains("PIPE_2.PARENT_ID = PIPE_1.PIPE_ID", inverted.SQL);
            // P-1 has no row because the inner join finds it no partner under the inverted
            // relation.
            Assert.Equal(new[] { "P-2|2|1|P-1", "P-3|3|1|P-1", "P-4|4|3|P-3" }, Rows(inverted.SQL));

            // A path whose self-relation hangs off its first item reverses the chain; each join keeps its relation.
            SqlExecuter.Instance.Connect(new ConnectionInfo { DatabaseFile = Create("queryengine-paths",
                "INSERT INTO SOURCEDESTOBJECTRELS VALUES (5, 'PipePlant', 101, 103, 'Pipe - Plant', '1_4_2', '');") });
            var reversed = new SPQueryEngine().GenerateQuery(new SPQueryObject { QueryDefinitionXml = Query(Item(Pipe, "101", Att("1001", 0))
                + Item(Plant, "103", Att("3001", 1)), Rel("5", Pipe, Plant)) }, QueryMode.PreViewMode);
            // The joins run Plant to Line by relation 4, Line to Pipe by relation 1 and Pipe to
            // Pipe by relation 2, with the ON columns that DataPileHelperTests reads for those
            // relations.
            Assert.EndsWith("FROM PLANT PLANT_3 INNER JOIN LINE LINE_1 ON PLANT_3.PLANT_ID = LINE_1.LINE_ID INNER JOIN PIPE PIPE_2 ON LINE_1.LINE_ID = PIPE_2.LINE_ID "
                + "INNER JOIN PIPE PIPE_4 ON PIPE_2.PIPE_ID = PIPE_4.PARENT_ID", Flat(reversed.SQL));
        }

        [Fact]
        public void Relations_FilteredRelationshipJoinsWithItsCondition()
        {
            // Attribute 1005, Main line no, comes from entity 2 through a relation that carries a
            // filter.
            var result = Generate(PipeQuery(Att("1001", 0) + Att("1005", 1)));

            // The filter sits in the ON clause of a LEFT JOIN, so pipes on other lines keep their
            // rows with empty line columns instead of being dropped.
            Assert.Contains("LEFT JOIN LINE LINE_1 ON PIPE_0.LINE_ID = LINE_1.LINE_ID AND UPPER(LINE_1.LINE_NO) = 'L-100'", Flat(result.SQL));
            Assert.Equal(new[] { "P-1|1|1|L-100", "P-2|2|1|L-100", "P-3|3||", "P-4|4||" }, Rows(result.SQL));
        }

        [Fact]
        public void Relations_BrokenChainsGiveTheirErrors()
        {
            // Each broken shape gives its own message: an item left unlinked, each pipe being the
            // destination of a relation, two chains that never meet, and no relation found for
            // Plant to Line.
            string line = Item(Line, "102", Att("2001", 0)), pipe = Item(Pipe, "101", Att("1001", 1)), pipe2 = Item(Pipe2, "101", Att("1001", 2));

            Assert.Contains("are not related", Error(Query(line + pipe + pipe2, Rel("1", Line, Pipe))));
            Assert.Contains("main item not found", Error(Query(pipe + pipe2, Rel("2", Pipe, Pipe2) + Rel("2", Pipe2, Pipe))));
            Assert.Contains("no continuity", Error(Query(line + pipe + pipe2 + Item("PIPE0000003", "101", ""),
                Rel("1", Line, Pipe) + Rel("2", Pipe2, "PIPE0000003"))));
            Assert.Contains("No relationship exists between Item Type", Error(Query(Item(Plant, "103", Att("3001", 0)) + line, Rel("E", Plant, Line))));
        }

        [Fact]
        public void Filter_BecomesTheWhereText()
        {
            // The distinct list is given comma-separated. Values are uppercased, so "p-" matches
            // as 'P-%'. Each attribute's filter is ANDed with the next.
            var result = Generate(PipeQuery(Att("1001", 0, "IsShow=\"True\"", Filter(FieldFilter("StartsWith", "p-", "Or")
                + FieldFilter("IsEqualTo", "P-4"), "P-1,P-3")) + Att("1006", 1, "IsShow=\"True\"", Filter(FieldFilter("IsLessThan", "5.5")))));

            Assert.Contains("WHERE ((UPPER(RTRIM(PIPE_0.TAG)) IN ('P-1' , 'P-3' ) AND (UPPER(RTRIM(PIPE_0.TAG)) LIKE 'P-%' OR "
                + "UPPER(RTRIM(PIPE_0.TAG)) = 'P-4' )) And ((ROUND(PIPE_0.LENGTH,2) < 5.5)) )", Flat(result.SQL));
            // P-1 and P-3 pass the list and start with P-; their lengths 2.5 and 4 are under 5.5.
            // P-4 fails the list.
            Assert.Equal(new[] { "P-1|1|2.5", "P-3|3|4" }, Rows(result.SQL));
        }

        [Fact]
        public void Sort_WritesOrderByForTheDbms()
        {
            // SortIndex decides precedence: Material (index 0) sorts first, then Tag. SortSubStart
            // and SortSubLength cut the sorted value.
            string xml = PipeQuery(Att("1001", 0, "IsShow=\"True\" SortOrder=\"2\" SortIndex=\"1\" SortSubStart=\"1\" SortSubLength=\"2\"")
                + Att("1002", 1, "IsShow=\"True\" SortOrder=\"1\" SortIndex=\"0\""));

            // SQL Server and Oracle both get SUBSTRING here, while SQLite gets SUBSTR.
            Assert.EndsWith("ORDER BY CODELISTS_1.CODELIST_TEXT ASC,SUBSTRING(PIPE_0.TAG,1,2) DESC", Flat(Generate(xml, dbms: DatabaseType.SQLServer).SQL));
            Assert.EndsWith("ORDER BY CODELISTS_1.CODELIST_TEXT ASC,SUBSTRING(PIPE_0.TAG,1,2) DESC", Flat(Generate(xml, dbms: DatabaseType.Oracle).SQL));
            var result = Generate(xml);
            Assert.EndsWith("ORDER BY CODELISTS_1.CODELIST_TEXT ASC,SUBSTR(PIPE_0.TAG,1,2) DESC", Flat(result.SQL));
            // SQLite puts NULL first in ascending order, so P-4's empty material leads.
            Assert.Equal(new[] { "", "Carbon steel", "Carbon steel", "Stainless steel" }, Rows(result.SQL).Select(r => r.Split('|')[2]));
        }

        [Fact]
        public void Sort_ByKeysReplacesTheAttributeOrder()
        {
            // OrderByPKs replaces the attribute sort with the key column; direction 2 gives DESC.
            var result = Generate(PipeQuery(Att("1001", 0, "IsShow=\"True\" SortOrder=\"1\" SortIndex=\"0\""),
                "ExcludeEmptyRows=\"False\" OrderByPKs=\"True\" OrderByPKDirection=\"2\""));

            Assert.EndsWith("ORDER BY PIPE_0.PIPE_ID DESC", Flat(result.SQL));
        }

        [Fact]
        public void Modes_ShapeTheColumnsAndClauses()
        {
            string xml = PipeQuery(Att("1001", 0, "IsShow=\"True\" SortOrder=\"1\" SortIndex=\"0\"", Filter(FieldFilter("IsEqualTo", "P-2")))
                + Att("1006", 1, "IsShow=\"False\""));
            string expression = "<Expressions><Expression Name=\"E\" Seq=\"2\" UniqID=\"exp1\" ExpressionText=\"1\" /></Expressions>";
            // The swap relies on the built XML holding an empty Expressions element, as the
            // SelectDistinct swap below relies on its flag text.
            xml = xml.Replace("<Expressions></Expressions>", expression);

            // ReportMode keeps the hidden key and hidden Length in the SELECT, along with WHERE
            // and ORDER BY; its four structure entries include the expression.
            var report = Generate(xml, QueryMode.ReportMode);
            Assert.Equal("SELECT PIPE_0.TAG AS \"Tag\" , PIPE_0.PIPE_ID AS \"PIPE_ID\" , PIPE_0.LENGTH AS \"Length\" FROM PIPE PIPE_0 "
                + "WHERE (((UPPER(RTRIM(PIPE_0.TAG)) = 'P-2' )) ) ORDER BY PIPE_0.TAG ASC", Flat(report.SQL));
            Assert.Equal(4, report.QueryStructureDic.Count);

            // ExpMode drops the key column and leaves two structure entries.
            var export = Generate(xml, QueryMode.ExpMode);
            Assert.DoesNotContain("PIPE_ID", export.SQL);
            Assert.Equal(2, export.QueryStructureDic.Count);

            Assert.DoesNotContain("LENGTH", Generate(xml, QueryMode.Distinct).SQL);

            // FirstMode leaves out both the filter and the sort.
            var first = Flat(Generate(xml, QueryMode.FirstMode).SQL);
            Assert.DoesNotContain("WHERE", first);
            Assert.DoesNotContain("ORDER BY", first);

            Assert.StartsWith("SELECT DISTINCT", Generate(xml.Replace("SelectDistinct=\"False\"", "SelectDistinct=\"True\"")).SQL);
        }

        [Fact]
        public void EditMode_AddsRawValuesAndLeavesMixedLookupsUnjoined()
        {
            // EditMode puts each lookup's raw column before its text. The third attribute, marked
            // mixed-mode, gets only the raw FLUID_ID1 and no join of its own.
            var result = Generate(PipeQuery(Att("1002", 0) + Att("1003", 1) + Att("1003", 2, "IsShow=\"True\" IsMixedModeLookup=\"True\"")), QueryMode.EditMode);

            Assert.Equal("SELECT PIPE_0.PIPE_ID AS \"PIPE_ID\" , PIPE_0.MATERIAL AS \"Material\" , CODELISTS_1.CODELIST_TEXT AS \"CODELIST_TEXT\" , "
                + "PIPE_0.FLUID_ID AS \"FLUID_ID\" , FLUID_2.FLUID_NAME AS \"Fluid\" , PIPE_0.FLUID_ID AS \"FLUID_ID1\" FROM PIPE PIPE_0 "
                + "LEFT JOIN CODELISTS CODELISTS_1 ON PIPE_0.MATERIAL = CODELISTS_1.CODELIST_INDEX AND CODELISTS_1.CODELIST_NUMBER = 17 "
                + "LEFT JOIN FLUID FLUID_2 ON PIPE_0.FLUID_ID = FLUID_2.FLUID_ID", Flat(result.SQL));
            Assert.Contains("2|2|Stainless steel|2|Steam|2", Rows(result.SQL));
            // Two Material attributes join CODELISTS twice, and the second text column gets the
            // alias CODELIST_TEXT1.
            Assert.Contains("CODELISTS_2.CODELIST_TEXT AS \"CODELIST_TEXT1\"", Flat(Generate(PipeQuery(Att("1002", 0) + Att("1002", 1)), QueryMode.EditMode).SQL));
        }

        [Fact]
        public void RowRestrictions_ExcludeEmptyRowsAndThisLevel()
        {
            // ExcludeEmptyRows, even written "true", adds a key > 0 test.
            var excluded = Generate(PipeQuery(Att("1001", 0), "ExcludeEmptyRows=\"true\" OrderByPKs=\"False\" OrderByPKDirection=\"1\""));
            Assert.Contains("WHERE ((PIPE_0.PIPE_ID > 0 ) )", Flat(excluded.SQL));

            // OnlyItemsFromThisLevel limits Plant to one key value, which leaves only North.
            var level = Generate(Query(Item(Plant, "103", Att("3001", 0), "ExcludeEmptyRows=\"False\" OnlyItemsFromThisLevel=\"True\" OrderByPKs=\"False\" OrderByPKDirection=\"1\"")));
            Assert.Contains("WHERE ((PLANT_0.PLANT_ID =7) )", Flat(level.SQL));
            Assert.Equal(new[] { "North|7" }, Rows(level.SQL));
        }

        [Fact]
        public void DefinitionErrors_GiveNullAndTheReason()
        {
            // An item named Tube and an attribute named Diameter resolve to nothing, and two items
            // both set to exclude empty rows are refused.
            Assert.Contains("Tube Item type not found", Error(Query(Item(Pipe, "E", Att("1001", 0), name: "Tube"))));
            Assert.Contains("Attribute Diameter For item type : Pipe not found", Error(PipeQuery(Att("E", 0, "IsShow=\"True\" Name=\"Diameter\""))));
            string exclude = "ExcludeEmptyRows=\"True\" OrderByPKs=\"False\" OrderByPKDirection=\"1\"";
            Assert.Contains("More then one Item type set as 'Exclude Empty Rows'", Error(Query(Item(Line, "102", Att("2001", 0), exclude)
                + Item(Pipe, "101", Att("1001", 1), exclude), Rel("1", Line, Pipe))));
        }

        [Fact]
        public void GenerateQuerys_GivesOneResultPerQuery()
        {
            Use();
            var queries = new ObservableCollection<SPQueryObject>
            {
                new SPQueryObject { QueryDefinitionXml = PipeQuery(Att("1001", 0)) },
                new SPQueryObject { QueryDefinitionXml = Query(Item(Line, "102", Att("2001", 0))) }
            };

            // One result per query object, in the collection's order.
            var results = new SPQueryEngine().GenerateQuerys(queries, QueryMode.PreViewMode);

            // Only the text from FROM onward is compared, which shows which table each result
            // selects from.
            Assert.Equal(new[] { "FROM PIPE PIPE_0", "FROM LINE LINE_0" }, results.Select(r => Flat(r.SQL).Substring(Flat(r.SQL).IndexOf("FROM"))));
        }
    }
}

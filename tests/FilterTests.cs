/*
 * Checks the WHERE text that SPAttribut.FilterExpression builds from an SPFilter for several
 * attribute types and database kinds. Every case goes through Where, which calls TestDatabase.Use
 * with the chosen DBMS and sets the filter on an attribute whose SQL is P.C. Each expected string
 * therefore shows how that column is wrapped (UPPER, RTRIM, ROUND, TRUNC) and how the value is
 * written for that type and dialect.
 */
using System;
using System.Linq;
using JALVAVEL.QueryEngine;
using Spi.Shared.DataConnection;
using Xunit;

namespace JALVAVEL.QueryEngine.Tests
{
    public class FilterTests
    {
        private static string Where(string type, DatabaseType dbms, SPFilter filter)
        {
            TestDatabase.Use(dbms);
            var attribute = new SPAttribut { SQL = "P.C", ATTRIBUTIONTYPE = type, Filter = filter };
            return attribute.FilterExpression;
        }

        /// <summary>
        /// Field filters are added in the order given, which is the order they appear in the text.
        /// </summary>
        private static string Where(string type, DatabaseType dbms, params SPFieldFilter[] fieldFilters)
        {
            var filter = new SPFilter();
            filter.FieldFilters.AddRange(fieldFilters);
            return Where(type, dbms, filter);
        }

        /// <summary>
        /// The logical operator is written after its own filter and joins it to the next one, so
        /// the last filter's operator goes unused.
        /// </summary>
        private static SPFieldFilter Field(SPFilterOperator op, string value, SPFilterCompositionLogicalOperator logical = SPFilterCompositionLogicalOperator.And)
        {
            return new SPFieldFilter(false, op, value, logical);
        }

        [Fact]
        public void FilterDataTypes_FollowTheAttributeType()
        {
            // Type D rounds the column to two places and leaves the number unquoted.
            Assert.Equal("(ROUND(P.C,2) < 5.5)", Where("D", DatabaseType.SQLite, Field(SPFilterOperator.IsLessThan, "5.5")));
            // Type T dates are turned into the dialect's date form: CONVERT style 101 on SQL
            // Server, TO_DATE with dd-mm-yyyy on Oracle.
            Assert.Equal("( UPPER(RTRIM(P.C)) > CONVERT(DATE,'01/01/2021',101))",
                Where("T", DatabaseType.SQLServer, Field(SPFilterOperator.IsGreaterThan, "01/01/2021")));
            Assert.Equal("( TRUNC(P.C) > TO_DATE('01-01-2021','dd-mm-yyyy'))",
                Where("T", DatabaseType.Oracle, Field(SPFilterOperator.IsGreaterThan, "01/01/2021")));
            // Type H on SQL Server splits the value: "01/02/2021 10:30:00 AM" gives a date part
            // with style 101 plus the time '10:30:00' with style 108.
            Assert.Equal("( UPPER(RTRIM(P.C)) = CONVERT(DATETIME,'01/02/2021' ,101) +' '+ CONVERT(DATETIME,'10:30:00' ,108))",
                Where("H", DatabaseType.SQLServer, Field(SPFilterOperator.IsEqualTo, "01/02/2021 10:30:00 AM")));

            // IsNull and IsNotNull ignore the value and test the trimmed column.
            Assert.Equal("((RTRIM(P.C) IS NULL ))", Where("T", DatabaseType.SQLServer, Field(SPFilterOperator.IsNull, "")));
            Assert.Equal("((RTRIM(P.C) IS NOT NULL ))", Where("H", DatabaseType.SQLServer, Field(SPFilterOperator.IsNotNull, "")));
            // Contains uppercases the value and wraps it in %; on SQL Server text literals get the
            // N prefix, which the SQLite cases lack.
            Assert.Equal("(UPPER(RTRIM(P.C)) LIKE N'%2021%' )", Where("T", DatabaseType.SQLServer, Field(SPFilterOperator.Contains, "2021")));

            var dates = new SPFilter();
            dates.DistinctFilter.Add("01/02/2021");
            // The Oracle literal shows the value read as month/day: "01/02/2021" becomes
            // '02-01-2021' in dd-mm-yyyy.
            Assert.Equal("TRUNC(P.C) IN ( TO_DATE('02-01-2021','dd-mm-yyyy') )", Where("T", DatabaseType.Oracle, dates));
        }

        [Fact]
        public void FieldFilters_OrBindsBeforeAnd()
        {
            // "a" with Or, "b" with And, then "c" gives 'A' OR 'B' AND 'C' with no parentheses, so
            // SQL's precedence groups B AND C.
            Assert.Equal("(UPPER(RTRIM(P.C)) = 'A'  OR UPPER(RTRIM(P.C)) = 'B'  AND UPPER(RTRIM(P.C)) = 'C' )",
                Where("S", DatabaseType.SQLite, Field(SPFilterOperator.IsEqualTo, "a", SPFilterCompositionLogicalOperator.Or),
                    Field(SPFilterOperator.IsEqualTo, "b"), Field(SPFilterOperator.IsEqualTo, "c")));
        }

        [Fact]
        public void DistinctFilter_ListsValuesWithNullBesideTheFieldFilters()
        {
            var filter = new SPFilter();
            // The list uppercases values and doubles quotes (O'Neil to 'O''NEIL'); the null marker
            // adds an empty, NULL or '*' test ORed to the IN list, and the whole is ANDed with the
            // field filters.
            filter.DistinctFilter.AddRange(new object[] { "a", "O'Neil", SPFilter.DistinctFilterNullValue });
            filter.FieldFilters.Add(Field(SPFilterOperator.Contains, "e"));

            Assert.Equal("( UPPER(RTRIM(P.C)) IN (N'A' , N'O''NEIL' ) OR ((RTRIM(P.C) = '' OR RTRIM(P.C) IS NULL  OR P.C = '*' )))  AND "
                + "(UPPER(RTRIM(P.C)) LIKE N'%E%' )", Where("S", DatabaseType.SQLServer, filter));
        }

        [Fact]
        public void EveryOperator_HasItsText()
        {
            // Expected texts follow the enum's declared order, as Enum.GetValues returns them. The
            // negated tests also accept NULL, and the last two ignore "x" and test for empty, NULL
            // or '*'.
            var expected = new[]
            {
                "UPPER(RTRIM(P.C)) < N'X' ", "UPPER(RTRIM(P.C)) <= N'X' ", "UPPER(RTRIM(P.C)) = N'X' ",
                "(UPPER(RTRIM(P.C)) <> N'X' OR UPPER(RTRIM(P.C)) IS NULL)", "UPPER(RTRIM(P.C)) >= N'X' ", "UPPER(RTRIM(P.C)) > N'X' ",
                "UPPER(RTRIM(P.C)) LIKE N'X%' ", "UPPER(RTRIM(P.C)) LIKE N'%X' ", "UPPER(RTRIM(P.C)) LIKE N'%X%' ",
                "(UPPER(RTRIM(P.C)) NOT LIKE N'%X%' OR P.C IS NULL)", "(RTRIM(P.C) = '' OR RTRIM(P.C) IS NULL  OR P.C = '*' )",
                "(RTRIM(P.C) <> '' AND P.C <> '*' AND P.C IS NOT NULL)"
            };

            var actual = Enum.GetValues(typeof(SPFilterOperator)).Cast<SPFilterOperator>()
                .Select(op => Where("S", DatabaseType.SQLServer, Field(op, "x")));

            // Each operator's text comes back wrapped in one pair of parentheses.
            Assert.Equal(expected.Select(e => "(" + e + ")"), actual);
        }

        [Fact]
        public void Numbers_AreComparedAsNumbers()
        {
            // For type I4 a numeric value stays unquoted, while "x", which is not a number, is
            // quoted.
            Assert.Equal("(P.C = 5)", Where("I4", DatabaseType.SQLite, Field(SPFilterOperator.IsEqualTo, "5")));
            Assert.Equal("(P.C = 'x')", Where("I4", DatabaseType.SQLite, Field(SPFilterOperator.IsEqualTo, "x")));
            Assert.Equal("((P.C <> 5 OR P.C IS NULL))", Where("I4", DatabaseType.SQLite, Field(SPFilterOperator.IsNotEqualTo, "5")));
            Assert.Equal("((RTRIM(P.C) IS NULL ))", Where("I4", DatabaseType.SQLServer, Field(SPFilterOperator.IsNull, "")));
            // The same IsNull on Oracle type D keeps a leading space inside the parentheses.
            Assert.Equal("(( RTRIM(P.C) IS NULL ))", Where("D", DatabaseType.Oracle, Field(SPFilterOperator.IsNull, "")));
        }
    }
}

/*
 * Turns one SPFilter into SQL condition text for a single column, with literal values written
 * inline rather than passed as parameters. MakeFilterSql joins two parts with AND: the
 * distinct-value list, which becomes an IN clause optionally ORed with a null test, and the field
 * filters, which are split into groups whose members are ORed and whose groups are ANDed.
 * FieldFilterExchange renders each field filter, choosing a text, number, decimal or date form
 * from the FilterAttributeType and, for NONE, from the value's shape. Every dialect choice reads
 * SqlExecuter.Instance.ConnectionInfo.DBMS at call time, so the output depends on that shared
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Spi.Services.Contracts.Query;
using Spi.Shared.DataConnection;

namespace JALVAVEL.QueryEngine.Utils
{
    public static class Extensions
    {
        /// <summary>
        /// Returns an empty string when neither part yields text, so callers can test for emptiness
        /// before adding it to a WHERE clause. On SQL Server, distinct values A and B plus a
        /// Contains filter on x give "UPPER(RTRIM(col)) IN (N'A' , N'B' ) AND (UPPER(RTRIM(col))
        /// LIKE N'%X%' )".
        /// </summary>
        public static string MakeFilterSql(this SPFilter filter, string columnSql, FilterAttributeType filterAttributeType)
        {
            var completeExpression = string.Empty;

            // The distinct part is built first, so it always comes before the field-filter part in
            // the combined text.
            var distinctFilterExpression = GetDistinctFilter(filter, columnSql, filterAttributeType);

            var compositionFilterExpression = GetCompositionFilter(filter, columnSql, filterAttributeType);

            if (!string.IsNullOrEmpty(distinctFilterExpression))
            {
                completeExpression = distinctFilterExpression;
            }

            // The AND is added only when both parts are non-empty; this avoids a dangling AND at
            // either end.
            if (!string.IsNullOrEmpty(compositionFilterExpression))
            {
                if (!string.IsNullOrEmpty(completeExpression))
                {
                    completeExpression = completeExpression + " AND " + compositionFilterExpression;
                }
                else
                {
                    completeExpression = compositionFilterExpression;
                }
            }

            return completeExpression;
        }

        /// <summary>
        /// Builds "column IN (list)" from filter.DistinctFilter, writing each value as a datetime,
        /// date or quoted-string literal. A value equal to the null marker does not go into the
        /// list and becomes a separate IS NULL test. An empty DistinctFilter gives an empty string.
        /// </summary>
        private static string GetDistinctFilter(SPFilter filter, string columnSql, FilterAttributeType filterAttributeType)
        {
            // Read once here and used only to choose the N prefix for string literals; the IN form
            // further down re-reads the DBMS.
            var isSqlServer = SqlExecuter.Instance.ConnectionInfo.DBMS == DatabaseType.SQLServer;
            var result = string.Empty;
            var itemList = string.Empty;
            var nullFilter = string.Empty;
            var emptyFilter = string.Empty;
            var nullCompleteFilter = string.Empty;

            if (filter.DistinctFilter.Count > 0)
            {
                foreach (var item in filter.DistinctFilter)
                {
                    // The value is upper-cased before it is compared with
                    // SPFilter.DistinctFilterNullValue. Several null markers just rebuild the same
                    // test.
                    if (item.ToString().ToUpper().Equals(SPFilter.DistinctFilterNullValue))
                    {
                        // The IsNull operator with an empty value leaves FieldFilterExchange with
                        // only its NullHandler result, because both date conversions there need a
                        // non-empty value.
                        nullCompleteFilter = FieldFilterExchange(columnSql, new SPFieldFilter(false, SPFilterOperator.IsNull, string.Empty), filterAttributeType);
                    }
                    else
                    {
                        // Serves only as the out target of TryParseExact; the parsed value is not
                        // read.
                        var date = new DateTime();
                        // Timestamp type forces the datetime form. For NONE, the text decides, and
                        // the datetime pattern is tried before the date-only one.
                        // GetDateTime_By_DataBase_Type uses ParseExact, so a Timestamp value that
                        // does not match "MM/dd/yyyy hh:mm:ss tt" throws a FormatException.
                        if (filterAttributeType == FilterAttributeType.Timestamp
                            || (filterAttributeType == FilterAttributeType.NONE && DateTime.TryParseExact(item.ToString(),
                                    "MM/dd/yyyy hh:mm:ss tt",
                                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.None,
                                    out date)))
                        {
                            // Each literal is followed by " , ". The last separator is cut off
                            // once the loop ends.
                            itemList += GetDateTime_By_DataBase_Type(item.ToString()) + " , ";                            
                        }
                        else if (filterAttributeType == FilterAttributeType.Date
                                 || (filterAttributeType == FilterAttributeType.NONE && DateTime.TryParseExact(
                                     item.ToString(),
                                     "MM/dd/yyyy",
                                     CultureInfo.InvariantCulture,
                                     DateTimeStyles.None,
                                     out date)))
                        {
                            itemList += GetDate_By_DataBase_Type(item.ToString()) + " , ";
                        }
                        else
                        {
                            // Single quotes are doubled so a value such as it's becomes 'it''s'
                            // inside the literal. Number and Decimal values also take this
                            // quoted-string path.
                            var itemValue = SingleQuotesHandle(item);
                            if (isSqlServer)
                            {
                                // The N prefix makes SQL Server treat the literal as Unicode text.
                                itemList = itemList + "N'" + itemValue + "' , ";
                            }
                            else
                            {
                                itemList = itemList + "'" + itemValue + "' , ";
                            }
                        }
                    }
                }

                // Substring(0, Length - 2) removes the trailing ", " and leaves a space before the
                // closing parenthesis. For example, "N'A' , N'B' , " becomes "N'A' , N'B' ".
                if (!string.IsNullOrEmpty(itemList))
                {
                    // Only Oracle and SAPDB get dedicated date forms here. Date or Timestamp
                    // columns on other DBMS fall through to the upper-cased text comparison below.
                    if ((SqlExecuter.Instance.ConnectionInfo.DBMS == DatabaseType.Oracle || SqlExecuter.Instance.ConnectionInfo.DBMS == DatabaseType.SAPDB)
                        && (filterAttributeType == FilterAttributeType.Date
                        || filterAttributeType == FilterAttributeType.Timestamp))
                    {
                        // TRUNC drops the column's time of day, so any row on a listed date
                        // matches the midnight TO_DATE literal.
                        if (filterAttributeType == FilterAttributeType.Date)
                        {
                            result = string.Format(
                                 "TRUNC({0}) IN ({1})",
                                 columnSql,
                                 itemList.Substring(0, itemList.Length - 2));
                        }

                        if (filterAttributeType == FilterAttributeType.Timestamp)
                        {
                            result = string.Format(
                                 "({0}) IN ({1})",
                                 columnSql,
                                 itemList.Substring(0, itemList.Length - 2));
                        }
                    }
                    else
                    {
                        // The list is upper-cased in every branch. This leaves digits unchanged
                        // but also applies to the N prefix and the date function names.
                        if (filterAttributeType == FilterAttributeType.Number)
                        {
                            result = string.Format(
                                                "{0} IN ({1})",
                                                columnSql,
                                                itemList.Substring(0, itemList.Length - 2).ToUpper());
                        }
                        else if (filterAttributeType == FilterAttributeType.Decimal)
                        {
                            // The column is rounded to two places before matching, which is the
                            // same rounding FieldFilterExchange applies to Decimal filter values.
                            result = string.Format(
                                               "ROUND({0},2) IN ({1})",
                                               columnSql,
                                               itemList.Substring(0, itemList.Length - 2).ToUpper());
                        }
                        else
                        {
                            // Trimming and upper-casing both sides makes the match ignore case and
                            // trailing spaces. For example, a stored "abc  " matches a listed
                            // value ABC.
                            result = string.Format(
                                                "UPPER(RTRIM({0})) IN ({1})",
                                                columnSql,
                                                itemList.Substring(0, itemList.Length - 2).ToUpper());
                        }
                    }
                }

                ////adding null and "" (empty) string to finaly query for attribute
                if (!string.IsNullOrEmpty(nullCompleteFilter))
                {
                    // With only the null marker selected, the null test is the whole result.
                    // Otherwise it is ORed with the IN clause and the pair is wrapped in
                    // parentheses, so it stays one term when MakeFilterSql adds AND.
                    if (string.IsNullOrEmpty(result))
                    {
                        result += nullCompleteFilter;
                    }
                    else
                    {
                        result = "( " + result + " OR (" + nullCompleteFilter + ")) ";
                    }
                }

                if (!string.IsNullOrEmpty(emptyFilter))
                {
                    if (string.IsNullOrEmpty(result))
                    {
                        result += emptyFilter;
                    }
                    else
                    {
                        result = "( " + result + " OR (" + emptyFilter + ")) ";
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a new string with every single quote doubled. Text without a quote, and null,
        /// come back as the same object that was passed in.
        /// </summary>
        private static object SingleQuotesHandle(object item)
        {
            if (item != null && item.ToString().Contains("'"))
            {
                return item.ToString().Replace("'", "''");
            }

            return item;
        }

        /// <summary>
        /// Each filter is appended to the current group, and a filter whose LogicalOperator is And
        /// closes the group after itself. So a(Or), b(And), c(Or) form groups [a, b] and [c], which
        /// are emitted as "(" + "a OR b" + " AND " + "c" + ")".
        /// </summary>
        private static string GetCompositionFilter(SPFilter filter, string columnSql, FilterAttributeType filterAttributeType)
        {
            var myListOfLists = new List<List<SPFieldFilter>>();
            var tempList = new List<SPFieldFilter>();

            // The first group is registered before the loop so that filters preceding any And land
            // in it. A final filter with And leaves an empty trailing group.
            myListOfLists.Add(tempList);
            foreach (var field in filter.FieldFilters)
            {
                tempList.Add(field);

                if (field.LogicalOperator.Equals(SPFilterCompositionLogicalOperator.And))
                {
                    tempList = new List<SPFieldFilter>();
                    myListOfLists.Add(tempList);
                }
            }

            var result = string.Empty;
            foreach (var oList in myListOfLists)
            {
                var rowExpression = GetRowExpression(oList, columnSql, filterAttributeType);
                if (rowExpression.Length > 0)
                {
                    // List.Equals compares references, so only the last group skips the trailing "
                    // AND ". An empty last group contributes nothing and leaves the previous
                    // group's separator in place.
                    if (oList.Equals(myListOfLists.Last()))
                    {
                        result += rowExpression;
                    }
                    else
                    {
                        result = result + rowExpression + " AND ";
                    }
                }
            }

            if (!string.IsNullOrEmpty(result))
            {
                // This removes the separator left when the last group produced no text. For
                // example, groups yielding "x" and "" give "x AND ", which becomes "x".
                if (result.Substring(result.Length - 5).Equals(" AND "))
                {
                    result = result.Substring(0, result.Length - 5);
                }

                if (!string.IsNullOrEmpty(result))
                {
                    // The parentheses keep the whole field-filter part a single operand for the
                    // AND in MakeFilterSql.
                    result = "(" + result + ")";
                }
            }

            return result;
        }

        /// <summary>
        /// Joins a group's non-empty field expressions with " OR ". A filter whose expression is
        /// empty is skipped, and so is the OR it would have added.
        /// </summary>
        private static string GetRowExpression(List<SPFieldFilter> oList, string columnSql, FilterAttributeType filterAttributeType)
        {
            var sItemExpression = string.Empty;
            foreach (var oSPFieldFilter in oList)
            {
                var fieldExpression = FieldFilterExchange(columnSql, oSPFieldFilter, filterAttributeType);
                if (fieldExpression.Length > 0)
                {
                    sItemExpression = sItemExpression + fieldExpression + " OR ";
                }
            }

            // Math.Max keeps Substring from getting a negative length when every expression was
            // empty; the group then yields an empty string.
            sItemExpression = sItemExpression.Substring(0, Math.Max(0, sItemExpression.Length - 4)); //Remove the last OR from the sql string
            return sItemExpression;
        }

        /// <summary>
        /// Renders one field filter as SQL for the column. The filter's value is replaced by its
        /// quote-escaped text while the expression is built, then restored before each return. An
        /// empty string means the filter adds no condition.
        /// </summary>
        private static string FieldFilterExchange(string sFieldName, SPFieldFilter oSPFieldFilter, FilterAttributeType filterAttributeType)
        {
            var isSqlServer = SqlExecuter.Instance.ConnectionInfo.DBMS == DatabaseType.SQLServer;

            ////Its must to remove duplicate when passing obj as its a parameter
            var oldValue = oSPFieldFilter.value;
            // The escaped text goes into the caller's object itself. That is why oldValue is kept
            // and written back at both return points.
            oSPFieldFilter.value = SingleQuotesHandle(oSPFieldFilter.value).ToString();
            var sExchangedField = string.Empty;
            var sOperator = string.Empty;
            var dtDate = new DateTime(); 
            // With NONE, the value's own format decides the date handling. The two exact patterns
            // cannot both match one string, so at most one of isDateTime and isDate is true.
            var isDateTime = filterAttributeType == FilterAttributeType.NONE
                             && DateTime.TryParseExact(
                                 oSPFieldFilter.value,
                                 "MM/dd/yyyy hh:mm:ss tt",
                                 CultureInfo.InvariantCulture,
                                 DateTimeStyles.None,
                                 out dtDate);
            var isDate = filterAttributeType == FilterAttributeType.NONE
                         && DateTime.TryParseExact(
                             oSPFieldFilter.value,
                             "MM/dd/yyyy",
                             CultureInfo.InvariantCulture,
                             DateTimeStyles.None,
                             out dtDate);
            // Only the comparisons and IS NULL are written as dates; IS NOT NULL and the text
            // operators take the forms below.
            if ((filterAttributeType == FilterAttributeType.Date || filterAttributeType == FilterAttributeType.Timestamp || isDate || isDateTime)
                && (oSPFieldFilter.Operator <= SPFilterOperator.IsGreaterThan || oSPFieldFilter.Operator == SPFilterOperator.IsNull))
            {
                // The test Operator <= IsGreaterThan depends on the enum order: values 0 to 5 are
                // the six comparisons, and StartsWith onward are text operators. For IsNull only
                // the null test is built here, and it always uses the numeric form of NullHandler.
                switch (oSPFieldFilter.Operator)
                {
                    case SPFilterOperator.IsEqualTo:
                        sOperator = "=";
                        break;
                    case SPFilterOperator.IsGreaterThan:
                        sOperator = ">";
                        break;
                    case SPFilterOperator.IsGreaterThanOrEqualTo:
                        sOperator = ">=";
                        break;
                    case SPFilterOperator.IsLessThan:
                        sOperator = "<";
                        break;
                    case SPFilterOperator.IsLessThanOrEqualTo:
                        sOperator = "<=";
                        break;
                    case SPFilterOperator.IsNotEqualTo:
                        sOperator = "<>";
                        break;
                    case SPFilterOperator.IsNull:
                        sExchangedField = NullHandler(sFieldName, true);
                        break;
                }

                // A Timestamp or Date comparison with an empty value leaves sExchangedField empty,
                // so the filter is dropped from its group.
                if ((!string.IsNullOrEmpty(oSPFieldFilter.value) && filterAttributeType == FilterAttributeType.Timestamp) || isDateTime)
                {
                    sExchangedField = GetDateTime_By_DataBase_Type(oSPFieldFilter.value, sFieldName, sOperator);
                }
                else if ((!string.IsNullOrEmpty(oSPFieldFilter.value) && filterAttributeType == FilterAttributeType.Date) || isDate)
                {
                    sExchangedField = GetDate_By_DataBase_Type(oSPFieldFilter.value, sFieldName, sOperator);
                }

                // The value is put back before this early return, because the caller's filter
                // object was changed at the start.
                oSPFieldFilter.value = oldValue;
                return sExchangedField;
            }
            
            // The value is rounded to two places in invariant culture to match ROUND(column,2).
            // For example, "3.14159" becomes "3.14", and decimal.Round sends the midpoint "2.005"
            // to "2.00". Text that is not a number makes Convert.ToDecimal throw.
            if (!string.IsNullOrWhiteSpace(oSPFieldFilter.value) && filterAttributeType == FilterAttributeType.Decimal)
            {
                ////Round the value in the filter
                oSPFieldFilter.value = decimal.Round(Convert.ToDecimal(oSPFieldFilter.value, CultureInfo.InvariantCulture), 2).ToString(CultureInfo.InvariantCulture);
            }
            else if (!string.IsNullOrWhiteSpace(oSPFieldFilter.value) && filterAttributeType == FilterAttributeType.Number)
            {
                // Parseable text is written back as an invariant number, so "1,000" becomes 1000.
                // Text that does not parse is wrapped in quotes, so abc becomes 'abc' and the
                // comparison is made with a string literal.
                decimal number;
                oSPFieldFilter.value = decimal.TryParse(oSPFieldFilter.value, NumberStyles.Number, CultureInfo.InvariantCulture, out number)
                    ? number.ToString(CultureInfo.InvariantCulture)
                    : "'" + oSPFieldFilter.value + "'";
            }

            // Text forms compare UPPER(RTRIM(column)) with the value after TrimEnd and ToUpper,
            // which makes them ignore case and trailing spaces. Every operator leaves an empty
            // result when the value is empty.
            switch (oSPFieldFilter.Operator)
            {
                // The value sits between % wildcards. For example, "ab " gives "LIKE N'%AB%'" on
                // SQL Server.
                case SPFilterOperator.Contains:
                    if (!string.IsNullOrEmpty(oSPFieldFilter.value))
                    {
                        if (isSqlServer)
                        {
                            sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) LIKE N'%" + oSPFieldFilter.value.TrimEnd().ToUpper() + "%' ";
                        }
                        else
                        {
                            sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) LIKE '%" + oSPFieldFilter.value.TrimEnd().ToUpper() + "%' ";
                        }
                    }

                    break;

                // NOT LIKE on a NULL column is unknown in SQL, so the added IS NULL test keeps
                // rows with no value.
                case SPFilterOperator.DoesNotContain:
                    if (!string.IsNullOrEmpty(oSPFieldFilter.value))
                    {
                        if (isSqlServer)
                        {
                            sExchangedField = "(UPPER(RTRIM(" + sFieldName + ")) NOT LIKE N'%" + oSPFieldFilter.value.TrimEnd().ToUpper() + "%' OR " + sFieldName + " IS NULL)";
                        }
                        else
                        {
                            sExchangedField = "(UPPER(RTRIM(" + sFieldName + ")) NOT LIKE '%" + oSPFieldFilter.value.TrimEnd().ToUpper() + "%' OR " + sFieldName + " IS NULL)";
                        }
                    }

                    break;

                // A leading % makes the pattern match values that end with the given text.
                case SPFilterOperator.EndsWith:
                    if (!string.IsNullOrEmpty(oSPFieldFilter.value))
                    {
                        if (isSqlServer)
                        {
                            sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) LIKE N'%" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                        }
                        else
                        {
                            sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) LIKE '%" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                        }
                    }

                    break;

                // Decimal compares the rounded column with the rounded value. Number inserts the
                // value unquoted, or in quotes if it did not parse. All other types compare as
                // strings.
                case SPFilterOperator.IsEqualTo:
                    if (!string.IsNullOrEmpty(oSPFieldFilter.value))
                    {
                        if (filterAttributeType == FilterAttributeType.Decimal)
                        {
                            sExchangedField = "ROUND(" + sFieldName + ",2) = " + oSPFieldFilter.value;
                        }
                        else if (filterAttributeType == FilterAttributeType.Number)
                        {
                            sExchangedField = sFieldName + " = " + oSPFieldFilter.value;
                        }
                        else
                        {
                            if (isSqlServer)
                            {
                                sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) = N'" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                            }
                            else
                            {
                                sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) = '" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                            }
                        }
                    }

                    break;

                // For text types, the comparison is a string comparison, so '10' sorts below '9'.
                case SPFilterOperator.IsGreaterThan:
                    if (!string.IsNullOrEmpty(oSPFieldFilter.value))
                    {
                        if (filterAttributeType == FilterAttributeType.Decimal)
                        {
                            sExchangedField = "ROUND(" + sFieldName + ",2) > " + oSPFieldFilter.value;
                        }
                        else if (filterAttributeType == FilterAttributeType.Number)
                        {
                            sExchangedField = sFieldName + " > " + oSPFieldFilter.value;
                        }
                        else
                        {
                            if (isSqlServer)
                            {
                                sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) > N'" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                            }
                            else
                            {
                                sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) > '" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                            }
                        }
                    }

                    break;

                case SPFilterOperator.IsGreaterThanOrEqualTo:
                    if (!string.IsNullOrEmpty(oSPFieldFilter.value))
                    {
                        if (filterAttributeType == FilterAttributeType.Decimal)
                        {
                            sExchangedField = "ROUND(" + sFieldName + ",2) >= " + oSPFieldFilter.value;
                        }
                        else if (filterAttributeType == FilterAttributeType.Number)
                        {
                            sExchangedField = sFieldName + " >= " + oSPFieldFilter.value;
                        }
                        else
                        {
                            if (isSqlServer)
                            {
                                sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) >= N'" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                            }
                            else
                            {
                                sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) >= '" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                            }
                        }
                    }

                    break;

                case SPFilterOperator.IsLessThan:
                    if (!string.IsNullOrEmpty(oSPFieldFilter.value))
                    {
                        if (filterAttributeType == FilterAttributeType.Decimal)
                        {
                            sExchangedField = "ROUND(" + sFieldName + ",2) < " + oSPFieldFilter.value;
                        }
                        else if (filterAttributeType == FilterAttributeType.Number)
                        {
                            sExchangedField = sFieldName + " < " + oSPFieldFilter.value;
                        }
                        else
                        {
                            if (isSqlServer)
                            {
                                sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) < N'" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                            }
                            else
                            {
                                sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) < '" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                            }
                        }
                    }

                    break;

                case SPFilterOperator.IsLessThanOrEqualTo:
                    if (!string.IsNullOrEmpty(oSPFieldFilter.value))
                    {
                        if (filterAttributeType == FilterAttributeType.Decimal)
                        {
                            sExchangedField = "ROUND(" + sFieldName + ",2) <= " + oSPFieldFilter.value;
                        }
                        else if (filterAttributeType == FilterAttributeType.Number)
                        {
                            sExchangedField = sFieldName + " <= " + oSPFieldFilter.value;
                        }
                        else
                        {
                            if (isSqlServer)
                            {
                                sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) <= N'" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                            }
                            else
                            {
                                sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) <= '" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' ";
                            }
                        }
                    }

                    break;

                // Rows where the column is NULL are kept explicitly, because <> with NULL is
                // unknown in SQL.
                case SPFilterOperator.IsNotEqualTo:
                    if (!string.IsNullOrEmpty(oSPFieldFilter.value))
                    {
                        if (filterAttributeType == FilterAttributeType.Decimal)
                        {
                            sExchangedField = "(ROUND(" + sFieldName + ",2) <> " + oSPFieldFilter.value + " OR ROUND(" + sFieldName + ",2) IS NULL)";
                        }
                        else if (filterAttributeType == FilterAttributeType.Number)
                        {
                            sExchangedField = "(" + sFieldName + " <> " + oSPFieldFilter.value + " OR " + sFieldName + " IS NULL)";
                        }
                        else
                        {
                            if (isSqlServer)
                            {
                                sExchangedField = "(UPPER(RTRIM(" + sFieldName + ")) <> N'" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' OR UPPER(RTRIM(" + sFieldName + ")) IS NULL)";
                            }
                            else
                            {
                                sExchangedField = "(UPPER(RTRIM(" + sFieldName + ")) <> '" + oSPFieldFilter.value.TrimEnd().ToUpper() + "' OR UPPER(RTRIM(" + sFieldName + ")) IS NULL)";
                            }
                        }
                    }

                    break;

                // Only a trailing % is used, so the pattern matches values that begin with the
                // given text.
                case SPFilterOperator.StartsWith:
                    if (!string.IsNullOrEmpty(oSPFieldFilter.value))
                    {
                        if (isSqlServer)
                        {
                            sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) LIKE N'" + oSPFieldFilter.value.TrimEnd().ToUpper() + "%' ";
                        }
                        else
                        {
                            sExchangedField = "UPPER(RTRIM(" + sFieldName + ")) LIKE '" + oSPFieldFilter.value.TrimEnd().ToUpper() + "%' ";
                        }
                    }

                    break;

                // SQLite and any DBMS not listed give an empty result, which drops the condition.
                // SQL Server and OLEDB text columns additionally exclude blank values and '*',
                // mirroring NullHandler.
                case SPFilterOperator.IsNotNull:
                    switch (SqlExecuter.Instance.ConnectionInfo.DBMS)
                    {
                        case DatabaseType.SQLite:
                            break;
                        case DatabaseType.SQLServer:
                        case DatabaseType.OLEDB:
                            switch (filterAttributeType)
                            {
                                case FilterAttributeType.Number:
                                case FilterAttributeType.Decimal:
                                case FilterAttributeType.Date:
                                case FilterAttributeType.Timestamp:
                                    sExchangedField = "(RTRIM(" + sFieldName + ") IS NOT NULL )";
                                    break;
                                default:
                                    sExchangedField = "(RTRIM(" + sFieldName + ") <> '' AND " + sFieldName + " <> '*' AND " + sFieldName + " IS NOT NULL)";
                                    break;
                            }

                            break;
                        case DatabaseType.Oracle:
                        case DatabaseType.SAPDB:
                            // On Oracle, RTRIM of an all-blank string yields NULL, so blank text
                            // also fails this test.
                            sExchangedField = "(RTRIM(" + sFieldName + ") IS NOT NULL )";
                            break;
                    }

                    break;

                case SPFilterOperator.IsNull:
                    // Number and Decimal get the bare IS NULL test. Other types on SQL Server and
                    // OLEDB also match blank values and '*'.
                    sExchangedField = NullHandler(sFieldName, filterAttributeType == FilterAttributeType.Number || filterAttributeType == FilterAttributeType.Decimal);
                    break;
            }

            oSPFieldFilter.value = oldValue;
            return sExchangedField;
        }

        /// <summary>
        /// Builds the IS NULL test for the current DBMS. SQLite and unlisted DBMS return an empty
        /// string, so the filter adds no condition.
        /// </summary>
        private static string NullHandler(string sFieldName, bool isAttributeTypeNumber)
        {
            var result = string.Empty;
            switch (SqlExecuter.Instance.ConnectionInfo.DBMS)
            {
                case DatabaseType.SQLite:
                    break;
                case DatabaseType.SQLServer:
                case DatabaseType.OLEDB:
                    if (!isAttributeTypeNumber)
                    {
                        result = "(RTRIM(" + sFieldName + ") = '' OR RTRIM(" + sFieldName + ") IS NULL  OR " + sFieldName + " = '*' )";
                    }
                    else
                    {
                        result = "(RTRIM(" + sFieldName + ") IS NULL )";
                    }

                    break;
                case DatabaseType.Oracle:
                case DatabaseType.SAPDB:
                    result = "( RTRIM(" + sFieldName + ") IS NULL )";
                    break;
            }

            return result;
        }

        /// <summary>
        /// Turns "MM/dd/yyyy" text into a date literal for the current DBMS. With no sFieldName the
        /// literal stands alone, as in an IN list; otherwise it becomes "column operator literal".
        /// ParseExact throws if the text does not match.
        /// </summary>
        private static string GetDate_By_DataBase_Type(string sFilter, string sFieldName = "", string sOperator = "")
        {
            var dFilter = DateTime.ParseExact(sFilter, "MM/dd/yyyy", CultureInfo.InvariantCulture);

            switch (SqlExecuter.Instance.ConnectionInfo.DBMS)
            {
                case DatabaseType.SQLServer:
                    if (string.IsNullOrEmpty(sFieldName))
                    {
                        // Month and day are padded to two digits, so month 3 and day 7 give
                        // '03/07/…'. Style 101 reads that as mm/dd/yyyy. The year is not padded.
                        sFilter = string.Format(" CONVERT(DATE,'{0}/{1}/{2}',101)", dFilter.Month.ToString().PadLeft(2, '0'), dFilter.Day.ToString().PadLeft(2, '0'), dFilter.Year);
                    }
                    else
                    {
                        sFilter = string.Format(" UPPER(RTRIM({0})) {1} CONVERT(DATE,'{2}/{3}/{4}',101)", sFieldName, sOperator, dFilter.Month.ToString().PadLeft(2, '0'), dFilter.Day.ToString().PadLeft(2, '0'), dFilter.Year);
                    }
                    break;
                case DatabaseType.OLEDB:
                    if (string.IsNullOrEmpty(sFieldName))
                    {
                        sFilter = string.Format(" CONVERT(DATE,'{0}/{1}/{2}',101)", dFilter.Month.ToString().PadLeft(2, '0'), dFilter.Day.ToString().PadLeft(2, '0'), dFilter.Year);
                    }
                    else
                    {
                        sFilter = string.Format(" UPPER(RTRIM({0})) {1} CONVERT(DATE,'{2}/{3}/{4}',101)", sFieldName, sOperator, dFilter.Month.ToString().PadLeft(2, '0'), dFilter.Day.ToString().PadLeft(2, '0'), dFilter.Year);
                    }
                    break;
                case DatabaseType.Oracle:
                case DatabaseType.SAPDB:
                    if (string.IsNullOrEmpty(sFieldName))
                    {
                        sFilter = string.Format(" TO_DATE('{0}-{1}-{2}','dd-mm-yyyy')", dFilter.Day.ToString().PadLeft(2, '0'), dFilter.Month.ToString().PadLeft(2, '0'), dFilter.Year);
                    }
                    else
                    {
                        // TRUNC removes the column's time, so a comparison with a date covers the
                        // whole day.
                        sFilter = string.Format(" TRUNC({0}) {1} TO_DATE('{2}-{3}-{4}','dd-mm-yyyy')", sFieldName, sOperator, dFilter.Day.ToString().PadLeft(2, '0'), dFilter.Month.ToString().PadLeft(2, '0'), dFilter.Year);
                    }
                    break;
                // SQLite returns the caller's original text unchanged.
                case DatabaseType.SQLite:
                    break;
            }

            return sFilter;
        }

        /// <summary>
        /// Turns "MM/dd/yyyy hh:mm:ss tt" text into a datetime literal for the current DBMS, in a
        /// standalone or a comparison form as in GetDate_By_DataBase_Type. TimeOfDay prints as
        /// 24-hour hh:mm:ss, so 02:30:00 PM is written as 14:30:00.
        /// </summary>
        private static string GetDateTime_By_DataBase_Type(string sFilter, string sFieldName = "", string sOperator = "")
        {
            var dFilter = DateTime.ParseExact(
                sFilter,
                "MM/dd/yyyy hh:mm:ss tt",
                CultureInfo.InvariantCulture);

            switch (SqlExecuter.Instance.ConnectionInfo.DBMS)
            {
                case DatabaseType.SQLServer:
                case DatabaseType.OLEDB:
                    if (string.IsNullOrEmpty(sFieldName))
                    {
                        // The date part goes through CONVERT style 101 and the time part through
                        // style 108 (hh:mi:ss), and the expression joins the two.
                        sFilter = string.Format(
                            " CONVERT(DATETIME,'{0}/{1}/{2}',101) +' '+ CONVERT(DATETIME,'{3}' ,108)",
                            dFilter.Month.ToString().PadLeft(2, '0'),
                            dFilter.Day.ToString().PadLeft(2, '0'),
                            dFilter.Year,
                            dFilter.TimeOfDay);
                    }
                    else
                    {
                        sFilter = string.Format(
                            " UPPER(RTRIM({0})) {1} CONVERT(DATETIME,'{2}/{3}/{4}' ,101) +' '+ CONVERT(DATETIME,'{5}' ,108)",
                            sFieldName,
                            sOperator,
                            dFilter.Month.ToString().PadLeft(2, '0'),
                            dFilter.Day.ToString().PadLeft(2, '0'),
                            dFilter.Year,
                            dFilter.TimeOfDay);
                    }

                    break;
                case DatabaseType.Oracle:
                case DatabaseType.SAPDB:
                    if (string.IsNullOrEmpty(sFieldName))
                    {
                        // HH24 in the format mask matches the 24-hour TimeOfDay text. Unlike
                        // dates, the column is not truncated here.
                        sFilter = string.Format(
                            " TO_DATE('{0}-{1}-{2} {3}','dd-mm-yyyy HH24:MI:SS')",
                            dFilter.Day.ToString().PadLeft(2, '0'),
                            dFilter.Month.ToString().PadLeft(2, '0'),
                            dFilter.Year,
                            dFilter.TimeOfDay);
                    }
                    else
                    {
                        sFilter = string.Format(
                            "({0}) {1} TO_DATE('{2}-{3}-{4} {5}','dd-mm-yyyy HH24:MI:SS')",
                            sFieldName,
                            sOperator,
                            dFilter.Day.ToString().PadLeft(2, '0'),
                            dFilter.Month.ToString().PadLeft(2, '0'),
                            dFilter.Year,
                            dFilter.TimeOfDay);
                    }
                    break;
                // SQLite returns the caller's original text unchanged.
                case DatabaseType.SQLite:
                    break;
            }

            return sFilter;
        }
    }
}

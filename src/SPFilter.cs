/*
 * Collects the filter conditions on one attribute: distinct values as loose objects and up to two
 * field filters exposed as FieldFilter1 and FieldFilter2 over one list. LogicalOperator starts as
 * And; ColumnLogicalOperator keeps the enum default.
 */
using System.Collections.Generic;

namespace JALVAVEL.QueryEngine
{
    public class SPFilter
    {
        /// <summary>
        /// Marker strings to put in DistinctFilter in place of null or empty values.
        /// </summary>
        public const string DistinctFilterNullValue = "[NULL]";
        public const string DistinctFilterEmptyValue = "[EMPTY]";

        public SPFilter()
        {
            DistinctFilter = new List<object>();
            LogicalOperator = SPFilterCompositionLogicalOperator.And;
            FieldFilters = new List<SPFieldFilter>();
        }

        public List<object> DistinctFilter { get; private set; }
        public List<SPFieldFilter> FieldFilters { get; private set; }
        public SPFilterCompositionLogicalOperator ColumnLogicalOperator { get; set; }

        public SPFilterCompositionLogicalOperator LogicalOperator { get; set; }

        public SPFieldFilter FieldFilter1
        {
            get
            {
                if (FieldFilters.Count > 0)
                {
                    return FieldFilters[0];
                }
                return null;
            }
            // The setter appends rather than replaces and stamps the filter's current
            // LogicalOperator onto a non-null value; a null value is appended as well.
            set
            {
                if (value != null)
                {
                    value.LogicalOperator = LogicalOperator;
                }
                FieldFilters.Add(value);
            }
        }

        public SPFieldFilter FieldFilter2
        {
            get
            {
                if (FieldFilters.Count > 1)
                {
                    return FieldFilters[1];
                }
                return null;
            }
            // Also appends without stamping an operator. Setting FieldFilter2 before FieldFilter1
            // puts it at index 0, where the FieldFilter1 getter then returns it.
            set
            {
                FieldFilters.Add(value);
            }
        }
    }
}

/*
 * Holds one comparison: operator, text value, case sensitivity and the logical operator linking it
 * to neighbouring filters.
 */
namespace JALVAVEL.QueryEngine
{
    public class SPFieldFilter
    {
        public SPFieldFilter() { }

        public SPFieldFilter(bool CaseSensitive, SPFilterOperator oOperator, string sValue)
        {
            IsCaseSensitive = CaseSensitive;
            Operator = oOperator;
            value = sValue;
        }

        /// <summary>
        /// Chains to the three-argument constructor, then adds the logical operator; the shorter
        /// constructors leave it at the enum default.
        /// </summary>
        public SPFieldFilter(bool CaseSensitive, SPFilterOperator oOperator, string sValue, SPFilterCompositionLogicalOperator CompositionLogicalOperator)
            : this(CaseSensitive, oOperator, sValue)
        {
            LogicalOperator = CompositionLogicalOperator;
        }

        public SPFilterCompositionLogicalOperator LogicalOperator { get; set; }
        public bool IsCaseSensitive { get; set; }
        public SPFilterOperator Operator { get; set; }
        public string value { get; set; }
    }
}

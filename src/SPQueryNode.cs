/*
 * Holds one node of a query tree: the entity, its relation and the attributes selected at that
 * level, plus flags for inversion, empty-row exclusion and mixed-mode lookup. Primary-key ordering
 * uses the Windows Forms SortOrder, and its two properties can only be set inside this assembly.
 */
using System.Collections.ObjectModel;

namespace JALVAVEL.QueryEngine
{
    public class SPQueryNode
    {
        /// <summary>
        /// ENTITY_INDEX_NAME, METOD and UNIQCORATTID are not set here and stay null, unlike the
        /// other strings, which start empty.
        /// </summary>
        public SPQueryNode()
        {
            UNIQID = "";
            SEQUENCE_NUMBER = "";
            ENTITY = "";
            ENTITY_NAME = "";
            CORATT_NAME = "";
            REL_NUMBER = "";
            RelationString = "";
            NODE_TYPE = "";

            SPAttributs = new ObservableCollection<SPAttribut>();
            FilteredRel = null;
            RelationInfo = null;
        }

        public string UNIQID { get; set; }

        public string SEQUENCE_NUMBER { get; set; }

        public string ENTITY { get; set; }

        public string ENTITY_NAME { get; set; }

        public string ENTITY_INDEX_NAME { get; set; }

        public string CORATT_NAME { get; set; }

        public string REL_NUMBER { get; set; }

        public string NODE_TYPE { get; set; }

        public string METOD { get; set; }

        public string UNIQCORATTID { get; set; }

        public string RelationString { get; set; }

        public bool ExcludeEmptyRow { get; set; }

        public bool OnlyItemsFromThisLevel { get; set; }

        public ObservableCollection<SPAttribut> SPAttributs { get; private set; }

        public FilteredRel FilteredRel { get; set; }

        public SPRelation RelationInfo { get; set; }

        public bool bInvert { get; set; }
        public bool bInRelation { get; set; }

        /// <summary>
        /// Shows the node by UNIQID, which starts as an empty string.
        /// </summary>
        public override string ToString()
        {
            return UNIQID;
        }

        public bool IsMixedModeLookup { get; set; }

        /// <summary>
        /// Order by primary key attribute
        /// </summary>
        public bool OrderByPKs { get; internal set; }

        /// <summary>
        /// Order by primary key sorting direction
        /// </summary>
        public System.Windows.Forms.SortOrder OrderByPKDirection { get; internal set; }
    }
}

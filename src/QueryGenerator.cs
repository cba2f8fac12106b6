/*
 * Turns an XML query definition into one SQL SELECT string by first building a tree of query nodes
 * in a hidden TreeView, then walking that tree to emit fields, joins, WHERE conditions and ORDER
 * BY. GenerateSQL fixes the order of steps. Relations between item types form the skeleton,
 * attributes are hung on it with extra code-list and lookup-table child nodes, primary keys are
 * added outside ExpMode, per-item flags are copied from the XML, and GetSQL renders the text. The
 * tree, the UniqID-to-node map, the flattened node list and the sequence counter are instance
 * state shared by every step. GenerateSQL resets only the counter and history; InitQueryGenerator
 * discards the tree. GenerateQuerystructure reads the flattened list afterwards and returns every
 * attribute keyed by UniqID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using System.Text;
using System.Data;
using Spi.Services;
using System.Collections.ObjectModel;
using System.IO;
using Spi.DataModel.EntitiesFramework;
using Spi.DataModel.EntitiesFramework.Core;
using Spi.Shared.DataConnection;
using Spi.Shared;

namespace JALVAVEL.QueryEngine
{
    /// <summary>
    /// Implements IDisposable so that the TreeView it owns is disposed; the other references are
    /// only cleared.
    /// </summary>
    public sealed class QueryGenerator : IDisposable
    {

        #region variables

        /// <summary>
        /// XML Document in Query type
        /// </summary>
        private XmlDocument _oXmlDefinitionDocument = null;
        /// <summary>
        /// Contain the TreeView as <Key=Seq and Value=TreeNode>
        /// </summary>
        public TreeView _oTreeHelper = new TreeView();

        /// <summary>
        /// Maps an item type's UniqID to its tree node. It stays null until CreateMainQueryNode or
        /// ApplyRelationsToQuery creates it, and generated relation nodes whose UNIQID is "0" are
        /// never registered. AddAttributionsToSkeleton, AddSpecialFlags and AddPrimaryKeys all
        /// index it directly, so a missing UniqID throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, TreeNode> _oItemTreeNodeDictionary;

        /// <summary>
        /// All attributes of the flattened tree keyed by UniqID. CollectAllAttribute rebuilds it on
        /// every GetFieldsSection call, and the field, alias and sort steps all read this one
        /// dictionary, so they see the same attribute objects.
        /// </summary>
        private Dictionary<string, SPAttribut> _SPAttributCollection = new Dictionary<string, SPAttribut>();

        /// <summary>
        /// Lookup chains remembered in EditMode, keyed by item UniqID, so that a later lookup path
        /// from the same item can copy the SEQUENCE_NUMBERs of an earlier chain for the hops they
        /// share.
        /// </summary>
        private Dictionary<String, ObservableCollection<SPQueryNode>> _SPQueryNodeHistoryList;
        /// <summary>
        /// Pre-order list of every tree node filled by GetAllQueryNodes. It must be set to null
        /// before each refill, because the recursion only creates a new list when it finds null.
        /// Because the order is pre-order, a parent always comes before its children in the FROM
        /// section.
        /// </summary>
        private ObservableCollection<TreeNode> _AllTreeNodes = null;

        /// <summary>
        /// Counter behind GetNextIndex. GenerateSQL resets it to 0 so each run numbers generated
        /// nodes _1, _2 and so on, while the main node uses the fixed "_0".
        /// </summary>
        private int _nNextIndex = 0;

        /// <summary>
        /// Set on the first Dispose call so that later calls return at once.
        /// </summary>
        private Boolean _alreadyDisposed;

        /// <summary>
        /// Copied from the root element's SelectDistinct attribute; GetSQL uses it to choose
        /// between SELECT and SELECT DISTINCT.
        /// </summary>
        private bool _SelectDistinct = false;

        #endregion variables
        #region constructor

        /// <summary>
        /// The tree starts empty and the UniqID map, node list and history stay null until
        /// GenerateSQL builds them.
        /// </summary>
        public QueryGenerator()
        {
        }
        /// <summary>
        /// Init QueryGenerator ....
        /// </summary>
        public void InitQueryGenerator()
        {
            // The old tree is cleared and dropped, and the UniqID map is nulled. Nulling the map
            // matters: AddAttributionsToSkeleton creates a main node only while the map is null,
            // so a map left over from an earlier run would skip root creation and point at nodes
            // of the discarded tree.
            if (_oTreeHelper != null)
            {
                _oTreeHelper.Nodes.Clear();
                _oTreeHelper = null;
            }
            _oTreeHelper = new TreeView();
            _oItemTreeNodeDictionary = null;
        }

        #endregion constructor

        #region public entities

        /// <summary>
        /// Switches behaviour across the generator. ExpMode skips primary keys and expression
        /// entries. FirstMode drops user filters and ORDER BY. Distinct leaves hidden columns out
        /// of the SELECT. EditMode selects extra raw-value columns and tracks EMSORCETABLE and
        /// chain history for code lists and lookups.
        /// </summary>
        public QueryMode QueryModeProperty
        {
            get;
            set;
        }

        /// <summary>
        /// Generat SQL from XML File odder the XML Defenition File
        /// </summary>
        /// <param name="XMLDefinition"></param>
        /// <returns></returns>
        public String GenerateSQL(XmlDocument XMLDefinition)
        {
            // Reset before building so sequence suffixes start again at _1 and chains stored by an
            // earlier run are not reused. The tree and UniqID map are not touched here.
            this._nNextIndex = 0;
            this._SPQueryNodeHistoryList = new Dictionary<string, ObservableCollection<SPQueryNode>>();

            _oXmlDefinitionDocument = XMLDefinition;

            // The root element must carry SelectDistinct: GetAttributeNode returns null for a
            // missing attribute, and reading Value then throws. Convert.ToBoolean accepts "True"
            // or "False" in any letter case.
            _SelectDistinct = Convert.ToBoolean(_oXmlDefinitionDocument.DocumentElement.GetAttributeNode("SelectDistinct").Value);

            // The order is required. The skeleton creates the relation nodes and the UniqID map
            // that attributes are looked up in. Primary keys can only be added to nodes that
            // exist. AddSpecialFlags overrides ordering flags that CreateMainQueryNode set before
            // GetSQL reads them.
            CreateQuerySkeleton();
            AddAttributionsToSkeleton();

            if (QueryModeProperty != QueryMode.ExpMode)
            {
                // Besides adding key columns, this is one of the two places that flatten the tree
                // into _AllTreeNodes; in ExpMode only GetSQL does it.
                AddPrimaryKeys();
            }

            AddSpecialFlags();

            // Returns an empty string when the definition produced no tree nodes at all.
            return (GetSQL());
        }

        /// <summary>
        /// Generate Query structure 
        /// </summary>
        /// <returns></returns>
        public Dictionary<String, SPAttribut> GenerateQuerystructure()
        {
            // Results are keyed by UniqID. Dictionary.Add throws ArgumentException on a repeated
            // key, so every expression and attribute must have a distinct UniqID.
            Dictionary<String, SPAttribut> _returnDictionary = new Dictionary<String, SPAttribut>();

            // Null means no tree has been flattened yet, so GenerateSQL has to run first. It also
            // sets the definition document that the expression loop reads.
            if (this._AllTreeNodes == null)
                return (null);

            if (QueryModeProperty != QueryMode.ExpMode)
            {
                // Expressions exist only in the XML and never in the tree, so they are read
                // straight from the definition. They get fixed placeholder item values: item name
                // and display name "Expression", item id "0" and type "Exp".
                foreach (XmlElement oElement in _oXmlDefinitionDocument.DocumentElement.SelectNodes("Expressions/Expression"))
                {
                    SPAttribut oSPAttribut = new SPAttribut();
                    oSPAttribut.NAME = GetXMLAttributeValue(oElement, "Name");
                    oSPAttribut.ItemUniqName = "Expression";
                    oSPAttribut.ITEMUniqID = "0";
                    oSPAttribut.DISPLAYNAME = "Expression";
                    oSPAttribut.ATTRIBUTIONTYPE = "Exp";
                    // Seq must be present and numeric: a missing attribute comes back as an empty
                    // string, and Convert.ToInt32 throws FormatException on it.
                    oSPAttribut.Sequence = Convert.ToInt32(GetXMLAttributeValue(oElement, "Seq"));
                    oSPAttribut.Alias = GetXMLAttributeValue(oElement, "Alias");
                    oSPAttribut.UniqID = GetXMLAttributeValue(oElement, "UniqID");
                    oSPAttribut.ExpressionTxt = GetXMLAttributeValue(oElement, "ExpressionText");

                    _returnDictionary.Add(oSPAttribut.UniqID, oSPAttribut);
                }
            }
            // Attributes are changed in place here. SORCETABLE becomes the node alias, missing ids
            // are filled in, and names are refreshed from metadata. The same objects the SQL was
            // built from therefore carry these values after this call.
            foreach (SPQueryTreeNode oNode in _AllTreeNodes)
            {
                if (oNode.QueryNode.SPAttributs != null)
                    foreach (SPAttribut oItem in oNode.QueryNode.SPAttributs)
                    {
                        // The alias is the entity name followed by the node's sequence suffix; for
                        // example, ENTITY_NAME "ITEM" with SEQUENCE_NUMBER "_2" gives "ITEM_2".
                        oItem.SORCETABLE = oNode.QueryNode.ENTITY_NAME + oNode.QueryNode.SEQUENCE_NUMBER;

                        if (String.IsNullOrEmpty(oItem.ITEMUniqID))
                            oItem.ITEMUniqID = oNode.QueryNode.UNIQID;
                        // A "N" formatted Guid is 32 hex digits without hyphens, so a UniqID
                        // created here never collides with another one created here.
                        if (String.IsNullOrEmpty(oItem.UniqID))
                            oItem.UniqID = Guid.NewGuid().ToString("N"); 

                        // Only a positive ID refreshes NAME from attribute metadata. With an ID of
                        // 0, NAME is kept and, after insertion below, also copied into
                        // ITEMINDEXNAME.
                        if (oItem.ID > 0)
                            oItem.NAME = DataPileHelper.Instance.GetAttrNameByAttID(oItem.ID);

                        // For select-list attributes the lookup attribute name mirrors the
                        // possibly refreshed NAME.
                        if (oItem.AttributeType == AttributeType.SelectList)
                        {
                            oItem.LUTAttributeName = oItem.NAME;
                        }
                        // The final character of the returned index-name list is dropped; an empty
                        // list would make Substring throw ArgumentOutOfRangeException.
                        if (oItem.EntityID != null && !String.IsNullOrEmpty(oItem.EntityID))
                        {
                            oItem.EntityIndexName = DataPileHelper.Instance.GetEntityIndexListNames(oItem.EntityID);
                            oItem.EntityIndexName = oItem.EntityIndexName.Substring(0, oItem.EntityIndexName.Length - 1);
                        }
                        // A lookup reached through a PATH with a negative segment goes through a
                        // filtered relation. For "12_-7" the segment "-7" is kept; if several
                        // segments are negative, the last one wins. Its filter row supplies the
                        // field, the fixed "=" and the value that restrict the lookup.
                        if (oItem.AttributeType.Equals(AttributeType.LookUp) && oItem.PATH.Contains("-"))
                        {
                            String sRelationshipFilterID = "";
                            foreach (String sPartPath in oItem.PATH.Split('_'))
                            {
                                if (sPartPath.StartsWith("-"))
                                {
                                    sRelationshipFilterID = sPartPath;
                                }
                            }
                            if (sRelationshipFilterID.StartsWith("-"))
                            {
                                // The leading '-' is cut off to get the filter row id; commas are
                                // then stripped from the attribute name that row points to.
                                OrmRecord FilterRow = DataPileHelper.Instance.GetFilterRelByID(sRelationshipFilterID.Substring(1));
                                oItem.LUTFilterField = DataPileHelper.Instance.GetAttributeNameByID(FilterRow["attributeid"].ToString()).Replace(",", "");
                                oItem.LUTFilterOperator = "=";
                                oItem.LUTFilterValue = FilterRow["attributevalue"].ToString();
                            } 

                        }

                        // After the key is stored, an attribute whose ID is 0 gets its NAME copied
                        // into ITEMINDEXNAME.
                        _returnDictionary.Add(oItem.UniqID, oItem);
                        if (oItem.ID == 0)
                            oItem.ITEMINDEXNAME = oItem.NAME;
                    }
            }
            return (_returnDictionary);
        }

        #endregion

        #region private Methods

        /// <summary>
        /// Add Primary Keys to sectionFields
        /// </summary>
        void AddPrimaryKeys()
        {
            // First pass: every item-type node in the UniqID map gets its entity's index columns
            // as hidden attributes, with DISPLAYNAME equal to NAME. AliasUniqName is seeded as
            // NAME plus the sequence, for example "ID_0", but SetAttributeAliasUniqueness rebuilds
            // every alias before the SQL is written.
            foreach (KeyValuePair<string, System.Windows.Forms.TreeNode> oItem in _oItemTreeNodeDictionary)
            {
                SPQueryTreeNode oPQueryTreeNode = oItem.Value as SPQueryTreeNode;
                List<SPAttribut> oSPAttributList = CreateAttributeIndex(oPQueryTreeNode.QueryNode);
                foreach (SPAttribut item in oSPAttributList)
                {
                    item.DISPLAYNAME = item.NAME;
                    item.AliasUniqName = item.NAME + oPQueryTreeNode.QueryNode.SEQUENCE_NUMBER;
                    oPQueryTreeNode.QueryNode.SPAttributs.Add(item);
                }
            }
            // The tree is flattened only after the first pass. The second pass can then reach
            // intermediate relation nodes, which are not in the UniqID map. Nulling first makes
            // GetAllQueryNodes start a new list instead of appending to an old one.
            _AllTreeNodes = null;
            // Requires at least one root node; an empty tree makes Nodes[0] throw.
            GetAllQueryNodes(_oTreeHelper.Nodes[0]);

            // Second pass: nodes outside the map that already carry attributes get their index
            // columns too, except code-list and lookup children. Relation hops without selected
            // attributes get no key columns.
            foreach (TreeNode oNode in _AllTreeNodes)
            {
                SPQueryTreeNode oSPQueryTreeNode = oNode as SPQueryTreeNode;
                if (!_oItemTreeNodeDictionary.ContainsKey(oSPQueryTreeNode.QueryNode.UNIQID) &&
                    oSPQueryTreeNode.QueryNode.SPAttributs.Count > 0 &&
                    !oSPQueryTreeNode.QueryNode.NODE_TYPE.Equals("SELECTLIST") &&
                    !oSPQueryTreeNode.QueryNode.NODE_TYPE.Equals("LOOKUPTABLE"))
                {
                    List<SPAttribut> oSPAttributList = CreateAttributeIndex(oSPQueryTreeNode.QueryNode);
                    foreach (SPAttribut item in oSPAttributList)
                    {
                        item.DISPLAYNAME = item.NAME;
                        item.AliasUniqName = item.NAME + oSPQueryTreeNode.QueryNode.SEQUENCE_NUMBER;
                        oSPQueryTreeNode.QueryNode.SPAttributs.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Create SPAttribute thats define PK_ID and DECL_ID for request
        /// </summary>
        /// <param name="oPQueryNode"></param>
        /// <returns></returns>
        private List<SPAttribut> CreateAttributeIndex(SPQueryNode oPQueryNode)
        {
            // Produces one new hidden attribute per index entry of the node's entity, each with a
            // new UniqID and PATH "0". ENTITY must parse as an int because it also becomes ITEMID.
            SPAttribut oNewAttribut = null;
            List<SPAttribut> _returnList = new List<SPAttribut>();
            ObservableCollection<SPAttribut> oEntityIndexList = DataPileHelper.Instance.GetEntityIndexList(oPQueryNode.ENTITY);

            foreach (SPAttribut item in oEntityIndexList)
            {
                oNewAttribut = new SPAttribut();
                oNewAttribut.ATTRIBUTEID = item.ATTRIBUTEID;
                oNewAttribut.UniqID = Guid.NewGuid().ToString("N");
                oNewAttribut.ITEMID = int.Parse(oPQueryNode.ENTITY);
                oNewAttribut.NAME = item.NAME;
                oNewAttribut.PATH = "0";
                // Only temporary: CollectAllAttribute replaces it with the node alias before any
                // SQL is written.
                oNewAttribut.SORCETABLE = oPQueryNode.ENTITY;
                oNewAttribut.UNIQNAME = item.NAME;
                oNewAttribut.Alias = "";
                oNewAttribut.IsShow = false;
                oNewAttribut.ATTRIBUTIONTYPE = item.ATTRIBUTIONTYPE;
                // A key typed as a lookup ("L…") is recast as "I4". Later steps only handle C, E
                // and L types specially, so the key is emitted as a plain column instead of being
                // joined to a lookup table.
                if (oNewAttribut.ATTRIBUTIONTYPE.StartsWith("L"))
                    oNewAttribut.ATTRIBUTIONTYPE = "I4";
                _returnList.Add(oNewAttribut);
            }
            return _returnList;
        }
        /// <summary>
        /// Add Special Flags to SQL
        /// </summary>
        private void AddSpecialFlags()
        {
            // Runs after the skeleton and attributes, so every listed ItemType UniqID must already
            // be in the map, or the indexer throws. Flags are only switched on here, never off. A
            // direction other than "1" or "2" leaves the value set when the node was created.
            foreach (XmlElement oXmlModel in _oXmlDefinitionDocument.DocumentElement.SelectNodes("ItemTypes/ItemType"))
            {
                if (GetXMLAttributeValue(oXmlModel, "OrderByPKDirection").Equals("1"))
                {
                    (_oItemTreeNodeDictionary[GetXMLAttributeValue(oXmlModel, "UniqID")] as SPQueryTreeNode).QueryNode.OrderByPKDirection = SortOrder.Ascending;
                }
                if (GetXMLAttributeValue(oXmlModel, "OrderByPKDirection").Equals("2"))
                {
                    (_oItemTreeNodeDictionary[GetXMLAttributeValue(oXmlModel, "UniqID")] as SPQueryTreeNode).QueryNode.OrderByPKDirection = SortOrder.Descending;
                }
                // OrderByPKs is compared case-sensitively with "True", while ExcludeEmptyRows
                // ignores letter case. A value of "true" therefore turns on only ExcludeEmptyRow.
                if (GetXMLAttributeValue(oXmlModel, "OrderByPKs").Equals("True"))
                {
                    (_oItemTreeNodeDictionary[GetXMLAttributeValue(oXmlModel, "UniqID")] as SPQueryTreeNode).QueryNode.OrderByPKs = true;
                }
                if (GetXMLAttributeValue(oXmlModel, "ExcludeEmptyRows").Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    (_oItemTreeNodeDictionary[GetXMLAttributeValue(oXmlModel, "UniqID")] as SPQueryTreeNode).QueryNode.ExcludeEmptyRow = true;
                }
                if (GetXMLAttributeValue(oXmlModel, "OnlyItemsFromThisLevel").Equals("True"))
                {
                    (_oItemTreeNodeDictionary[GetXMLAttributeValue(oXmlModel, "UniqID")] as SPQueryTreeNode).QueryNode.OnlyItemsFromThisLevel = true;
                }
            }
        }

        /// <summary>
        /// Increments before formatting, so the first call after a reset returns "_1". The main
        /// node uses the fixed "_0", so suffixes stay unique within one run.
        /// </summary>
        private string GetNextIndex()
        {
            _nNextIndex++;
            return ("_" + _nNextIndex.ToString());
        }
        /// <summary>
        /// Create SQL Models
        /// </summary>
        private void CreateQuerySkeleton()
        {

            // Each relation, taken in connected order, is expanded into a chain of query nodes and
            // grafted onto the tree. The ordering makes sure each later chain starts at an item
            // node that an earlier chain has already registered.
            foreach (XmlElement XeRelation in GetOrderedRelations())
            {
                ApplyRelationsToQuery(GetRelationsByDirection(XeRelation));
            }
        }
        /// <summary>
        /// get Ordered Relations in XML FIle
        /// </summary>
        /// <returns></returns>
        private ObservableCollection<XmlElement> GetOrderedRelations()
        {
            // Returns the Relation elements ordered so that each one's Source_UniqID has already
            // been reached. The list is empty when the definition has no relations.
            ObservableCollection<XmlElement> oXmlElementOrderedList = new ObservableCollection<XmlElement>();
            ObservableCollection<XmlElement> tmpXmlElements = new ObservableCollection<XmlElement>();

            XmlNodeList relationNodes = _oXmlDefinitionDocument.DocumentElement.SelectNodes("Relations/Relation");
            // Without relations nothing is checked and the empty list is returned; attributes then
            // build the tree from a main node instead.
            if (relationNodes.Count > 0)
            {
                // When relations exist, every ItemType must appear as a source or destination in
                // at least one of them, otherwise an exception names the unrelated UniqID.
                foreach (XmlElement XeItemType in _oXmlDefinitionDocument.DocumentElement.SelectNodes("ItemTypes/ItemType"))
                {
                    string strPath = "Relations/Relation[@Source_UniqID = '" + GetXMLAttributeValue(XeItemType, "UniqID") + "'  or  @Destination_UniqID = '" + GetXMLAttributeValue(XeItemType, "UniqID") + "']";
                    XmlNodeList oXmlNodes = _oXmlDefinitionDocument.DocumentElement.SelectNodes(strPath);
                    if (oXmlNodes.Count == 0)
                    {
                        throw new Exception("Error in 'Get Ordered Relations' the ItemType UniqID= " + GetXMLAttributeValue(XeItemType, "UniqID") + " are not related.");
                    }
                }
                // A single relation needs no ordering.
                if (relationNodes.Count == 1)
                {
                    foreach (XmlElement node in relationNodes)
                    {
                        oXmlElementOrderedList.Add(node);
                    }
                  
                }
                else if (relationNodes.Count > 1)
                {
                    bool nodeFound;
                    XmlElement mainNode;
                    // A working copy is used so that relations can be removed as they are placed,
                    // while relationNodes stays intact.
                    foreach (XmlElement node in relationNodes)
                    {
                        tmpXmlElements.Add(node);
                    }


                    {
                        nodeFound = false;
                        mainNode = null;
                        Dictionary<string, string> UniqIDs = new Dictionary<string, string>();
                        string sCurrentSourceNodeUniqID = string.Empty;
                        string sCurrentDestinationNodeUniqID = string.Empty;

                        //Get Main Node
                        foreach (XmlElement oXmlItem in tmpXmlElements)
                        {

                            // A relation is the starting one when its Source_UniqID is no
                            // relation's Destination_UniqID; the first such relation in document
                            // order is taken. For example, with A→B and B→C, A→B starts because A
                            // is never a destination.
                            sCurrentSourceNodeUniqID = GetXMLAttributeValue(oXmlItem, "Source_UniqID");
                            nodeFound = false;
                            foreach (XmlElement oXmlItem2 in tmpXmlElements)
                            {
                                sCurrentDestinationNodeUniqID = GetXMLAttributeValue(oXmlItem2, "Destination_UniqID");
                                if (sCurrentSourceNodeUniqID.Equals(sCurrentDestinationNodeUniqID))
                                {
                                    nodeFound = true;
                                    break;
                                }
                            }
                            if (nodeFound == false)
                            {
                                mainNode = oXmlItem;
                                break;
                            }
                        }
                        // When every source is also some destination, as in a cycle, no starting
                        // relation exists and an exception is thrown.
                        if (mainNode == null)
                            throw new Exception("Error in 'Get Ordered Relations' main item not found.");
                        // UniqIDs works as a set of reached items. The starting relation cannot be
                        // a self-relation, because its source would then be its own destination,
                        // so both Adds use distinct keys.
                        UniqIDs.Add(GetXMLAttributeValue(mainNode, "Source_UniqID"), string.Empty);
                        UniqIDs.Add(GetXMLAttributeValue(mainNode, "Destination_UniqID"), string.Empty);
                        oXmlElementOrderedList.Add(mainNode);
                        tmpXmlElements.Remove(mainNode);

                        // Each round takes the first remaining relation whose source is already
                        // reached, and marks its destination reached. Direction matters: a
                        // relation whose destination is reached but whose source is not is not
                        // taken. For example, after A→B, the remaining relations B→C and D→E place
                        // B→C, then find no reached source for D→E and throw.
                        while (tmpXmlElements.Count > 0)
                        {
                            mainNode = null;
                            foreach (XmlElement oXmlItem in tmpXmlElements)
                            {
                                if (UniqIDs.ContainsKey(GetXMLAttributeValue(oXmlItem, "Source_UniqID")))
                                {
                                    if (!(UniqIDs.ContainsKey(GetXMLAttributeValue(oXmlItem, "Destination_UniqID"))))
                                        UniqIDs.Add(GetXMLAttributeValue(oXmlItem, "Destination_UniqID"), string.Empty);
                                    mainNode = oXmlItem;
                                    break;
                                }

                            }
                            if (mainNode == null)
                                throw new Exception("Error in 'Get Ordered Relations' There is no continuity in relations");
                            oXmlElementOrderedList.Add(mainNode);
                            tmpXmlElements.Remove(mainNode);

                        }
                    }
                }

            }

                // Relations are returned in placement order; CreateQuerySkeleton applies them in
                // exactly this sequence.
                return (oXmlElementOrderedList);
        }

        /// <summary>
        /// Add Current Attribute to SQL
        /// </summary>
        private void AddAttributionsToSkeleton()
        {
            // Walks every Attribute of every ItemType and places it on the tree. A PATH that is
            // empty or "0" means a column of the item's own entity; any other PATH is a relation
            // path from the item, expanded into a node chain.
            string sNode = "";

            ObservableCollection<SPQueryNode> RelationNodes = null;
            XmlElement oXmlSource = null;
            XmlDocument _oXmlDocument = new XmlDocument();
            SPAttribut oNewAttribut = null;
            SPQueryNode oQueryNode;

            // Local wrapper so that both branches build attributes the same way through
            // CreateNewAttribute.
            CreateAttribute createAttribute = (XmlElement oAttribute, XmlElement oItemType) =>
            {
                return (CreateNewAttribute(oAttribute, oItemType));
            };
            // Creates the root when no relation has built the tree, which happens when the
            // definition has no relations. The first item met becomes the root with sequence "_0".
            // The ItemType must carry UniqID, OrderByPKs, OrderByPKDirection and EntityID. The map
            // is replaced by a new one holding only this node.
            CreateMainNode CreateMainQueryNode = (XmlElement oAttribute, XmlElement oItemType) =>
            {
                SPQueryNode _Item = new SPQueryNode();

                _Item.UNIQID = oItemType.GetAttributeNode("UniqID").Value;
                _Item.SEQUENCE_NUMBER = "_0";
                _Item.REL_NUMBER = "";
                _Item.OrderByPKs = oItemType.GetAttributeNode("OrderByPKs").Value.ToUpper() == "TRUE";
                // Any direction other than "1", including "0" or an empty value, gives Descending
                // here. AddSpecialFlags later resets it only for "1" and "2".
                _Item.OrderByPKDirection = oItemType.GetAttributeNode("OrderByPKDirection").Value == "1" ? SortOrder.Ascending : SortOrder.Descending;
                _Item.ENTITY = oItemType.GetAttributeNode("EntityID").Value;
                _Item.ENTITY_NAME = DataPileHelper.Instance.GetEntityName(_Item.ENTITY);
                _Item.CORATT_NAME = "";
                TreeNode _node = CreateRelTreeNode(_Item);

                _oTreeHelper.Nodes.Add(_node);

                // The map is replaced here rather than created only when null, so the main node is
                // always the only entry right after creation.
                this._oItemTreeNodeDictionary = new Dictionary<string, TreeNode>();
                this._oItemTreeNodeDictionary.Add(_Item.UNIQID, _node);
            };

            // One scratch element is reused for every path attribute, and each iteration
            // overwrites the attributes it needs. Metod and Rel_Type are never set, so
            // GetRelationsByDirection reads empty strings for them: no inverted hops, and a METOD
            // that ApplyAttributesToQuery later forces to "L".
            oXmlSource = _oXmlDocument.CreateElement("Attribute");
            foreach (XmlElement oXmlModel in _oXmlDefinitionDocument.DocumentElement.SelectNodes("ItemTypes/ItemType"))
            {
                foreach (XmlElement oXmlAttributeModel in oXmlModel.SelectNodes("Attribute"))
                {
                    sNode = GetXMLAttributeValue(oXmlAttributeModel, "PATH");
                    // Direct attributes stay on the item's own node, apart from code-list and
                    // lookup attributes, which get a child node.
                    if (string.IsNullOrEmpty(sNode) || sNode.Equals("0"))
                    {
                        if (this._oItemTreeNodeDictionary == null)
                        {
                            CreateMainQueryNode(oXmlAttributeModel, oXmlModel);
                        }
                        // The ItemType must already be in the map. Items reached only as a
                        // relation destination are there because ApplyRelationsToQuery registers
                        // them.
                        SPQueryTreeNode existingNode = this._oItemTreeNodeDictionary[oXmlModel.GetAttributeNode("UniqID").Value] as SPQueryTreeNode;

                        oNewAttribut = createAttribute(oXmlAttributeModel, oXmlModel);

                        // Code-list types (starting with C or E) get their own CODELISTS child
                        // node with a new sequence and METOD "L", holding only this attribute. In
                        // EditMode the attribute also remembers the item's alias in EMSORCETABLE,
                        // so the raw code can be selected from the item's table.
                        if (oNewAttribut.ATTRIBUTIONTYPE.StartsWith("C") || oNewAttribut.ATTRIBUTIONTYPE.StartsWith("E"))
                        {
                            //add new Node for E and C ....
                            SPQueryTreeNode CodeListNode = new SPQueryTreeNode();
                            CodeListNode.QueryNode = new SPQueryNode();
                            CodeListNode.QueryNode.ENTITY_NAME = "CODELISTS";
                            CodeListNode.QueryNode.SEQUENCE_NUMBER = GetNextIndex();
                            CodeListNode.Name = CodeListNode.QueryNode.ENTITY_NAME + CodeListNode.QueryNode.SEQUENCE_NUMBER;
                            CodeListNode.Text = CodeListNode.Name;
                            CodeListNode.QueryNode.NODE_TYPE = "SELECTLIST";
                            CodeListNode.QueryNode.METOD = "L";
                            if ((QueryModeProperty == QueryMode.EditMode))
                            {
                                oNewAttribut.EMSORCETABLE = existingNode.QueryNode.ENTITY_NAME + existingNode.QueryNode.SEQUENCE_NUMBER;
                            }
                            CodeListNode.QueryNode.SPAttributs.Add(oNewAttribut);

                            existingNode.Nodes.Add(CodeListNode);
                        }
                        else if (oNewAttribut.ATTRIBUTIONTYPE.StartsWith("L"))
                        {
                            // For a lookup type, the text after the leading "L" is the lookup
                            // table id. Its row supplies the entity number, the entity name and
                            // the key column used as CORATT_NAME for the join.
                            OrmRecord oLookUpTable = DataPileHelper.Instance.GetLookUpTableByID(oNewAttribut.ATTRIBUTIONTYPE.Substring(1));
                            SPQueryTreeNode CodeListNode = new SPQueryTreeNode();
                            CodeListNode.QueryNode = new SPQueryNode();
                            CodeListNode.QueryNode.ENTITY = oLookUpTable["EntityNumber"].ToString();
                            CodeListNode.QueryNode.ENTITY_NAME = oLookUpTable["EntityName"].ToString();
                            CodeListNode.QueryNode.SEQUENCE_NUMBER = GetNextIndex();
                            CodeListNode.Name = CodeListNode.QueryNode.ENTITY_NAME + CodeListNode.QueryNode.SEQUENCE_NUMBER;
                            // CORATT_NAME is what GetRelationSection falls back to when no lookup
                            // relation object is found for the attribute.
                            CodeListNode.QueryNode.CORATT_NAME = DataPileHelper.Instance.GetAttrNameByCorAtt(oLookUpTable["Primarykey"].ToString());
                            CodeListNode.Text = CodeListNode.Name;
                            CodeListNode.QueryNode.NODE_TYPE = "LOOKUPTABLE";
                            CodeListNode.QueryNode.METOD = "L";
                            CodeListNode.QueryNode.IsMixedModeLookup = oNewAttribut.IsMixedModeLookup;
                            if ((QueryModeProperty == QueryMode.EditMode))
                            {
                                oNewAttribut.EMSORCETABLE = existingNode.QueryNode.ENTITY_NAME + existingNode.QueryNode.SEQUENCE_NUMBER;
                            }
                            CodeListNode.QueryNode.SPAttributs.Add(oNewAttribut);

                            existingNode.Nodes.Add(CodeListNode);

                        }
                        else
                            existingNode.QueryNode.SPAttributs.Add(oNewAttribut);

                    }
                    else
                    {
                        // The tree root is still needed before a path can be expanded from this
                        // item.
                        if (this._oItemTreeNodeDictionary == null)
                        {
                            CreateMainQueryNode(oXmlAttributeModel, oXmlModel);
                        }
                        // A temporary Relation element, with no destination, is built so the
                        // attribute path can be expanded by GetRelationsByDirection.
                        oXmlSource.SetAttribute("ID", oXmlAttributeModel.GetAttributeNode("ID").Value);
                        oXmlSource.SetAttribute("Source_UniqID", oXmlModel.GetAttributeNode("UniqID").Value);
                        oXmlSource.SetAttribute("Source_Value", oXmlModel.GetAttributeNode("EntityID").Value);
                        oXmlSource.SetAttribute("Destination_UniqID", "");
                        oXmlSource.SetAttribute("Destination_Value", "");
                        oXmlSource.SetAttribute("Relation_Value", oXmlAttributeModel.GetAttributeNode("PATH").Value);

                        // Returns the chain from this item's entity to the path's end entity. The
                        // first node carries the item's UniqID, and the last one carries the empty
                        // destination UniqID.
                        RelationNodes = GetRelationsByDirection(oXmlSource);
                        oNewAttribut = createAttribute(oXmlAttributeModel, oXmlModel);

                        // A code list at the end of a path becomes one more CODELISTS node
                        // appended after the chain's last node. In EditMode the raw code is then
                        // read from that last node's alias.
                        if (oNewAttribut.ATTRIBUTIONTYPE.StartsWith("E") || oNewAttribut.ATTRIBUTIONTYPE.StartsWith("C"))
                        {
                            //Create new Node for Codelist insted of normal Attribut
                            oQueryNode = new SPQueryNode();
                            oQueryNode.ENTITY_NAME = "CODELISTS";
                            oQueryNode.SEQUENCE_NUMBER = GetNextIndex();
                            oQueryNode.METOD = "L";
                            if ((QueryModeProperty == QueryMode.EditMode))
                            {
                                oNewAttribut.EMSORCETABLE = RelationNodes.Last().ENTITY_NAME + RelationNodes.Last().SEQUENCE_NUMBER;
                            }
                            oQueryNode.SPAttributs.Add(oNewAttribut);
                            oQueryNode.NODE_TYPE = "SELECTLIST";
                            RelationNodes.Add(oQueryNode);
                        }
                        else if (oNewAttribut.ATTRIBUTIONTYPE.StartsWith("L"))
                        {
                            // A lookup at the end of a path adds a lookup-table node after the
                            // chain. The join column here comes from GetAttributeNameByID, unlike
                            // the direct-attribute branch, which uses GetAttrNameByCorAtt.
                            OrmRecord oLookUpTable = DataPileHelper.Instance.GetLookUpTableByID(oNewAttribut.ATTRIBUTIONTYPE.Substring(1));
                            oQueryNode = new SPQueryNode();
                            oQueryNode.ENTITY = oLookUpTable["EntityNumber"].ToString();
                            oQueryNode.ENTITY_NAME = oLookUpTable["EntityName"].ToString();
                            oQueryNode.SEQUENCE_NUMBER = GetNextIndex();
                            oQueryNode.CORATT_NAME = DataPileHelper.Instance.GetAttributeNameByID(oLookUpTable["Primarykey"].ToString());
                            oQueryNode.METOD = "L";
                            if ((QueryModeProperty == QueryMode.EditMode))
                            {
                                // EditMode history: the first lookup chain of an item is stored. A
                                // later chain of the same item copies sequence numbers position by
                                // position while the entities agree, stopping at the first
                                // difference, and the stored chain's last node is never compared.
                                // For example, stored entities 10, 20, 30 with _1, _2, _3 and a
                                // new chain 10, 20, 40 with _4, _5, _6 become _1, _2, _6.
                                if (!_SPQueryNodeHistoryList.ContainsKey(oNewAttribut.ITEMUniqID))
                                    this._SPQueryNodeHistoryList.Add(RelationNodes.First().UNIQID, RelationNodes);
                                else
                                {
                                    for (int _i = 0; _i < _SPQueryNodeHistoryList[oNewAttribut.ITEMUniqID].Count - 1; _i++)
                                    {
                                        if (!RelationNodes[_i].ENTITY.Equals(_SPQueryNodeHistoryList[oNewAttribut.ITEMUniqID][_i].ENTITY))
                                            break;
                                        RelationNodes[_i].SEQUENCE_NUMBER = _SPQueryNodeHistoryList[oNewAttribut.ITEMUniqID][_i].SEQUENCE_NUMBER;
                                    }
                                }
                                oNewAttribut.EMSORCETABLE = RelationNodes.Last().ENTITY_NAME + RelationNodes.Last().SEQUENCE_NUMBER;

                            }
                            // The lookup attribute's EntityID is the entity at the end of the
                            // path; GetRelationSection passes it when it resolves the lookup
                            // relation.
                            oNewAttribut.EntityID = RelationNodes.Last().ENTITY;
                            oQueryNode.SPAttributs.Add(oNewAttribut);
                            oQueryNode.NODE_TYPE = "LOOKUPTABLE";

                            RelationNodes.Add(oQueryNode);
                        }
                        else
                        {
                            RelationNodes.Last().SPAttributs.Add(oNewAttribut);
                        }

                        // if Last two ItemTypes from same entity
                        if (RelationNodes[RelationNodes.Count - 1].ENTITY.Equals(RelationNodes[RelationNodes.Count - 2].ENTITY))
                        {
                            RelationNodes[RelationNodes.Count - 1].bInRelation = true;
                        }
                        // Grafts the chain onto the tree starting from the item's node, reusing
                        // relation nodes that an earlier attribute already created.
                        ApplyAttributesToQuery(RelationNodes);
                    }
                }
            }

        }


        private SPAttribut CreateNewAttribute(XmlElement oAttribute, XmlElement oItemType)
        {
            SPAttribut _returnAttribut = new SPAttribut();

            // A UniqID from the XML is kept so that callers can match attributes across runs; only
            // a missing one gets a new Guid.
            _returnAttribut.UniqID = string.IsNullOrEmpty(GetXMLAttributeValue(oAttribute, "UniqID")) ? Guid.NewGuid().ToString("N") : GetXMLAttributeValue(oAttribute, "UniqID");
            _returnAttribut.ID = int.Parse(GetXMLAttributeValue(oAttribute, "ID"));
            _returnAttribut.ITEMID = int.Parse(GetXMLAttributeValue(oItemType, "ItemID"));
            _returnAttribut.NAME = GetXMLAttributeValue(oAttribute, "Name");
            _returnAttribut.PATH = GetXMLAttributeValue(oAttribute, "PATH");
            // A PATH without a leading '-' and without '_' is a single hop or "0". For "0" the
            // entity is the item's own; for one relation id it is the other end of that relation,
            // as walked by GetEntityID. Multi-hop and filtered paths instead ask the metadata for
            // the source table of the whole path.
            if (!_returnAttribut.PATH.StartsWith("-") && !_returnAttribut.PATH.Contains("_"))
            {
                _returnAttribut.EntityID = _returnAttribut.PATH.Equals("0") ? GetXMLAttributeValue(oItemType, "EntityID") : GetEntityID(GetXMLAttributeValue(oItemType, "EntityID"), GetPathDirection(GetXMLAttributeValue(oItemType, "EntityID"), _returnAttribut.PATH));
                _returnAttribut.EntityName = DataPileHelper.Instance.GetEntityName(_returnAttribut.EntityID);
            }
            else
            {
                _returnAttribut.EntityID = DataPileHelper.Instance.GetSourceTable(_returnAttribut.PATH);
                _returnAttribut.EntityName = DataPileHelper.Instance.GetEntityName(_returnAttribut.EntityID);
            }
            // Holds the item's entity id only for now; CollectAllAttribute later replaces it with
            // the alias of the node the attribute sits on.
            _returnAttribut.SORCETABLE = GetXMLAttributeValue(oItemType, "EntityID");
            _returnAttribut.UNIQNAME = DataPileHelper.Instance.GetAttrNameByAttID(_returnAttribut.ID);
            _returnAttribut.ITEMUniqID = GetXMLAttributeValue(oItemType, "UniqID");
            XmlNodeList filterXmlNodeList;
            XmlElement filterXmlElement;
            // IsMixedModeLookup is read only in EditMode. bool.Parse throws FormatException when
            // the value is not "True" or "False" in any letter case.
            if (QueryModeProperty == QueryMode.EditMode)
            {
                XmlAttribute xmlAttributeIsMixed = oAttribute.GetAttributeNode("IsMixedModeLookup");
                if (xmlAttributeIsMixed != null && xmlAttributeIsMixed.Value != null)
                {
                    _returnAttribut.IsMixedModeLookup = bool.Parse(xmlAttributeIsMixed.Value);
                }
            }

            // Seq, ID, ItemID and the Attribute's ITEMID must all be numeric, and IsShow must be
            // present. A missing attribute returns an empty string, or a null node for IsShow, and
            // parsing then throws.
            _returnAttribut.Sequence = int.Parse(GetXMLAttributeValue(oAttribute, "Seq"));
            _returnAttribut.IsShow = bool.Parse(oAttribute.GetAttributeNode("IsShow").Value);

            // Resolution chain: ID gives the attribution id, which gives the attribute id and the
            // data type. The first letter of ATTRIBUTIONTYPE (C, E, L, S or another) decides how
            // every later step treats the attribute.
            _returnAttribut.ATTRIBUTIONID = int.Parse(DataPileHelper.Instance.GetAttributionID(_returnAttribut.ID));
            _returnAttribut.ATTRIBUTEID = DataPileHelper.Instance.GetAttributeIDByAttributionID(_returnAttribut.ATTRIBUTIONID);
            _returnAttribut.ATTRIBUTIONTYPE = DataPileHelper.Instance.GetAttributeDataType(_returnAttribut.ATTRIBUTIONID);
            _returnAttribut.DISPLAYNAME = DataPileHelper.Instance.GetAttributionByID(_returnAttribut.ID, false).DISPLAYNAME;

            _returnAttribut.Alias = GetXMLAttributeValue(oAttribute, "Alias").Trim();
            _returnAttribut.ReadOnlyMask = DataPileHelper.Instance.GetReadOnlyMask(_returnAttribut.ID);
            _returnAttribut.DependentAttID = DataPileHelper.Instance.GetDependentAttID(_returnAttribut.ATTRIBUTEID);
            if (!String.IsNullOrEmpty(_returnAttribut.DependentAttID) && !_returnAttribut.DependentAttID.Equals("0"))
                _returnAttribut.DependentAttName = DataPileHelper.Instance.GetAttributeNameByID(_returnAttribut.DependentAttID);
            _returnAttribut.ITEMID = int.Parse(GetXMLAttributeValue(oAttribute, "ITEMID"));
            _returnAttribut.ITEMNAME = GetXMLAttributeValue(oAttribute, "ITEMNAME");
            _returnAttribut.ITEMINDEXNAME = GetXMLAttributeValue(oAttribute, "ITEMINDEXNAME");
            // The first alias is the trimmed Alias, or the trimmed display name when no Alias is
            // given. SetAttributeAliasUniqueness later rebuilds it with its own length rule before
            // any SQL is written.
            if (string.IsNullOrWhiteSpace(_returnAttribut.Alias))
            {
                _returnAttribut.AliasUniqName = _returnAttribut.DISPLAYNAME.Trim();
            }
            else
            {
                _returnAttribut.AliasUniqName = _returnAttribut.Alias.Trim();

            }
            // An alias longer than 30 characters is cut to its first 28; for example, a
            // 35-character alias keeps 28.
            if (_returnAttribut.AliasUniqName.Length > 30)
                _returnAttribut.AliasUniqName = _returnAttribut.AliasUniqName.Substring(0, 28);

            DataPileHelper.Instance.UpdateCodeListsInfo(_returnAttribut);

            _returnAttribut.SortIndex = GetXMLAttributeValue(oAttribute, "SortIndex");
            _returnAttribut.SortSubLength = GetXMLAttributeValue(oAttribute, "SortSubLength");
            _returnAttribut.SortSubStart = GetXMLAttributeValue(oAttribute, "SortSubStart");
            // "1" and "2" map to Ascending and Descending. A missing or other value gives None,
            // which keeps the attribute out of ORDER BY.
            switch (GetXMLAttributeValue(oAttribute, "SortOrder"))
            {
                case "0":
                    _returnAttribut.SortOrder = SPSortOrder.None;
                    break;
                case "1":
                    _returnAttribut.SortOrder = SPSortOrder.Ascending;
                    break;
                case "2":
                    _returnAttribut.SortOrder = SPSortOrder.Descending;
                    break;
                default:
                    _returnAttribut.SortOrder = SPSortOrder.None;
                    break;
            }
            
            // Only the first Filter child is read; any further Filter elements are ignored.
            filterXmlNodeList = oAttribute.SelectNodes("Filter");

            filterXmlElement = null;
            if (filterXmlNodeList != null && filterXmlNodeList.Count > 0)
            {
                filterXmlElement = filterXmlNodeList[0] as XmlElement;
                // Distinct filter values are collected as plain strings in document order.
                foreach (XmlElement filterItem in filterXmlElement.SelectNodes("DistinctFilters/DistinctFilter"))
                {
                    _returnAttribut.Filter.DistinctFilter.Add(GetXMLAttributeValue( filterItem,"Value"));
                }

                //<Filter ID="636f8d76c5214a7fbafedd803bf35f91"
                //  ColumnLogicalOperator="OR
                //  CreatedAtApplicationLevel="True
                //  CreatedAtWoksapceLevel="True">
                //  <DistinctFilters/>
                //</Filter>
                _returnAttribut.Filter.ColumnLogicalOperator = (SPFilterCompositionLogicalOperator)Enum.Parse(typeof(SPFilterCompositionLogicalOperator),
                                                                                         GetXMLAttributeValue(filterXmlElement, "ColumnLogicalOperator"), true);

                //      <FieldFilter ID="a91d9bb7e9494993a8e3aa6661e9ca3f" 
                //                 IsCaseSensitive="False"               -true/false
                //                 LogicalOperator="OR"                  - Enum text
                //                 Operator="LessThanInclusive" -Enum text
                //                 Value="43234" />
                foreach (XmlElement oXmlFieldFilterElement in filterXmlElement.SelectNodes("FieldFilters/FieldFilter"))
                {
                    // IsCaseSensitive is true only for the exact text "True". Operator and
                    // LogicalOperator are parsed as enum names ignoring letter case. Enum.Parse
                    // throws on an empty or unknown name, so both must be present; the same holds
                    // for ColumnLogicalOperator above.
                    _returnAttribut.Filter.FieldFilters.Add(new SPFieldFilter(GetXMLAttributeValue(oXmlFieldFilterElement, "IsCaseSensitive") == "True",
                                                                (SPFilterOperator)Enum.Parse(typeof(SPFilterOperator), GetXMLAttributeValue(oXmlFieldFilterElement, "Operator"), true),
                                                                GetXMLAttributeValue(oXmlFieldFilterElement, "Value"),
                                                                (SPFilterCompositionLogicalOperator)Enum.Parse(typeof(SPFilterCompositionLogicalOperator), GetXMLAttributeValue(oXmlFieldFilterElement, "LogicalOperator"), true)));
                }
            }
            return _returnAttribut;
        }

        /// <summary>
        /// Walks a list of relation ids starting from an entity, moving to the relation's other end
        /// at each hop. For example, start 5 with relation 12 (5→8) gives 8, and then relation 14
        /// (3→8) gives 3. When the current entity is the destination or neither end, the source is
        /// taken.
        /// </summary>
        private string GetEntityID(string sEntityID, string[] sRelIDs)
        {
            string _ret = sEntityID;
            string SOURCE_ENTITY = string.Empty;
            string DEST_ENTITY = string.Empty;
            foreach (string item in sRelIDs)
            {
                var oRelation = DataPileHelper.Instance.GetRelationByID(Convert.ToInt32(item));
                SOURCE_ENTITY = oRelation.SOURCE_ENTITY;
                DEST_ENTITY = oRelation.DEST_ENTITY;

                // Only an exact match on the source moves to the destination; every other case
                // falls through to the source entity.
                if (_ret.Equals(SOURCE_ENTITY))
                {
                    _ret = DEST_ENTITY;
                }
                else
                {
                    _ret = SOURCE_ENTITY;
                }
            }
            return _ret;

        }

        /// <summary>
        /// SQL Text with Fields + Relations + Filters
        /// </summary>
        /// <returns></returns>
        private string GetSQL()
        {
            // No root node means nothing was defined, so no SQL is produced.
            if (_oTreeHelper.Nodes.Count == 0)
            {
                return string.Empty;
            }
            // The tree is flattened again here because ExpMode skips AddPrimaryKeys, the only
            // other place that fills _AllTreeNodes. Nulling first avoids listing nodes twice.
            _AllTreeNodes = null;
            this.GetAllQueryNodes(_oTreeHelper.Nodes[0]);
            String sFields = "";
            StringBuilder sb = new System.Text.StringBuilder();
            if (_SelectDistinct)
            {
                sb.AppendLine("SELECT DISTINCT ");
            }
            else
            {
                sb.AppendLine("SELECT ");
            }
            // Every column ends with " , \r\n". Cutting the last four characters removes ", \r\n"
            // and leaves a trailing space; for example, "T.A AS \"A\" , \r\n" becomes "T.A AS
            // \"A\" ". FROM is written only when at least one column exists.
            sFields = GetFieldsSection();
            if (!string.IsNullOrEmpty(sFields))
            {
                sb.AppendLine(sFields.Substring(0, sFields.Length - 4));
                sb.AppendLine("FROM ");
                sFields = "";
            }

            // The relation section starts with the root table and adds one join per further node,
            // in tree order.
            sb.AppendLine(GetRelationSection());

            // Every condition ends with a connector: attribute filters add " OR " or " AND " from
            // their column operator, and generated checks add " AND ". Only the final connector is
            // cut. "(x) OR " ends in "OR " and loses three characters; "(x) AND " ends in "AND "
            // and loses four. The rest is wrapped in parentheses.
            String sSection = GetWhereConditionSection();
            if (!string.IsNullOrEmpty(sSection))
            {
                sb.AppendLine(" WHERE ");
                if (StringHelper.Right(sSection, 3).ToUpper().Trim().Equals("OR"))
                {
                    sb.AppendLine("(" + sSection.Substring(0, sSection.Length - 3) + ")");
                }
                if (StringHelper.Right(sSection, 4).ToUpper().Trim().Equals("AND"))
                {
                    sb.AppendLine("(" + sSection.Substring(0, sSection.Length - 4) + ")");
                }

            }

            // FirstMode never gets an ORDER BY; in every other mode GetSortSection may still
            // return an empty string.
            if (QueryModeProperty != QueryMode.FirstMode)
            {
                sb.AppendLine(GetSortSection());
            }

            return (sb.ToString());
        }

        /// <summary>
        /// WHERE Clause 
        /// </summary>
        /// <returns></returns>
        private string GetWhereConditionSection()
        {
            // Conditions from all nodes are concatenated in tree order. Each attribute filter is
            // followed by its own ColumnLogicalOperator, so the connector between two filters is
            // the one of the earlier column. FirstMode skips only the attribute filters; the
            // empty-row and level checks still apply.
            StringBuilder oStringBuilder = new StringBuilder();
            foreach (SPQueryTreeNode item in this._AllTreeNodes)
            {
                if (QueryModeProperty != QueryMode.FirstMode && item.QueryNode.SPAttributs != null)
                {
                    foreach (SPAttribut oSPAttribut in item.QueryNode.SPAttributs)
                    {
                        // Only attributes with a non-blank FilterExpression contribute, and each
                        // one is wrapped in its own parentheses.
                        if (!string.IsNullOrWhiteSpace(oSPAttribut.FilterExpression))
                        {
                            oStringBuilder.Append("(" + oSPAttribut.FilterExpression + ")");
                            oStringBuilder.Append(" " + oSPAttribut.Filter.ColumnLogicalOperator.ToString() + " ");
                        }
                    }
                }

                // ExcludeEmptyRow adds one check per index column of the node's entity. Keys typed
                // "S…" must differ from '', and all other keys must be greater than 0, all joined
                // with AND.
                if (item.QueryNode.ExcludeEmptyRow)
                {
                    ObservableCollection<SPAttribut> oEntityIndexList = DataPileHelper.Instance.GetEntityIndexList(item.QueryNode.ENTITY);

                    foreach (SPAttribut oItem in oEntityIndexList)
                    {
                        if (oItem.ATTRIBUTIONTYPE.StartsWith("S"))
                        {
                            oStringBuilder.Append("(");
                            oStringBuilder.Append(OracleTableLength.ToORALength(item.QueryNode.ENTITY_NAME + item.QueryNode.SEQUENCE_NUMBER));
                            oStringBuilder.Append(".");
                            oStringBuilder.Append(oItem.NAME);
                            oStringBuilder.Append(" <> '' ) AND ");
                        }
                        else
                        {
                            oStringBuilder.Append("(");
                            oStringBuilder.Append(OracleTableLength.ToORALength(item.QueryNode.ENTITY_NAME + item.QueryNode.SEQUENCE_NUMBER));
                            oStringBuilder.Append(".");
                            oStringBuilder.Append(oItem.NAME);
                            oStringBuilder.Append(" > 0 ) AND ");
                        }
                    }

                }

                // OnlyItemsFromThisLevel limits three entity ids to the current connection's
                // plant, area or unit id, compared against PLANT_ID, AREA_ID or UNIT_ID. The value
                // is appended as text without quotes, and any other entity adds nothing.
                if (item.QueryNode.OnlyItemsFromThisLevel)
                {
                    switch (item.QueryNode.ENTITY)
                    {
                        case "1330":
                            if (SqlExecuter.Instance.ConnectionInfo.Plant.Length > 0)
                            { oStringBuilder.Append("("); }
                            oStringBuilder.Append(OracleTableLength.ToORALength(item.QueryNode.ENTITY_NAME + item.QueryNode.SEQUENCE_NUMBER));
                            oStringBuilder.Append(".PLANT_ID =");
                            oStringBuilder.Append(SqlExecuter.Instance.ConnectionInfo.Plant);
                            oStringBuilder.Append(") AND ");
                            break;
                        case "1331":
                            if (SqlExecuter.Instance.ConnectionInfo.Area.Length > 0)
                            { oStringBuilder.Append("("); }
                            oStringBuilder.Append(OracleTableLength.ToORALength(item.QueryNode.ENTITY_NAME + item.QueryNode.SEQUENCE_NUMBER));
                            oStringBuilder.Append(".AREA_ID =");
                            oStringBuilder.Append(SqlExecuter.Instance.ConnectionInfo.Area);
                            oStringBuilder.Append(") AND ");
                            break;
                        case "1332":
                            if (SqlExecuter.Instance.ConnectionInfo.Unit.Length > 0)
                            { oStringBuilder.Append("("); }
                            oStringBuilder.Append(OracleTableLength.ToORALength(item.QueryNode.ENTITY_NAME + item.QueryNode.SEQUENCE_NUMBER));
                            oStringBuilder.Append(".UNIT_ID =");
                            oStringBuilder.Append(SqlExecuter.Instance.ConnectionInfo.Unit);
                            oStringBuilder.Append(") AND ");
                            break;
                        default:
                            break;
                    }
                }


            }

            return (oStringBuilder.ToString());
        }

        /// <summary>
        /// Collects the attributes with their node aliases, works out each one's SQL expression for
        /// ORDER BY, assigns unique aliases, then writes the columns in ascending Sequence. Each
        /// column ends with " , \r\n", which GetSQL trims from the last one.
        /// </summary>
        string GetFieldsSection()
        {
            OrmRecord oLookUpTable = null;

            StringBuilder sSection = new System.Text.StringBuilder();

            // Has to run first: it sets SORCETABLE to the node alias, and SetAttributeSQL and the
            // column text below both read that alias.
            this.CollectAllAttribute();

            foreach (KeyValuePair<string, SPAttribut> attribut in _SPAttributCollection)
            {
                this.SetAttributeSQL(attribut.Value);
            }

            this.SetAttributeAliasUniqueness();

            // OrderBy is stable, so attributes with equal Sequence keep their dictionary order.
            foreach (KeyValuePair<string, SPAttribut> attribut in _SPAttributCollection.OrderBy(key => key.Value.Sequence))
            {


                // In Distinct mode hidden columns, such as the key columns from AddPrimaryKeys,
                // are left out so that they do not affect which rows count as distinct.
                if (QueryModeProperty == QueryMode.Distinct && !attribut.Value.IsShow)
                {
                    continue;
                }

                // The code-list text comes from the CODELISTS node, which is this attribute's
                // SORCETABLE because the attribute sits on that node. In EditMode the raw code is
                // also selected from EMSORCETABLE under the display alias, and the text goes under
                // LUTAttributeUniqName.
                if (attribut.Value.ATTRIBUTIONTYPE.ToUpper().StartsWith("E") || attribut.Value.ATTRIBUTIONTYPE.ToUpper().StartsWith("C"))
                {
                    if ((QueryModeProperty == QueryMode.EditMode))
                    {
                        sSection.Append(OracleTableLength.ToORALength(attribut.Value.EMSORCETABLE));
                        sSection.Append(".");
                        sSection.Append(attribut.Value.UNIQNAME);
                        sSection.Append(" AS ");
                        sSection.Append("\"");
                        sSection.Append(attribut.Value.AliasUniqName);
                        sSection.Append("\"");
                        sSection.Append(" , \r\n");
                        sSection.Append(OracleTableLength.ToORALength(attribut.Value.SORCETABLE));
                        sSection.Append(".CODELIST_TEXT AS \"");
                        sSection.Append(attribut.Value.LUTAttributeUniqName);
                        sSection.Append("\" , \r\n");
                    }
                    else
                    {
                    sSection.Append(OracleTableLength.ToORALength(attribut.Value.SORCETABLE));
                    sSection.Append(".CODELIST_TEXT AS \"");
                    sSection.Append(attribut.Value.AliasUniqName);
                    sSection.Append("\" , \r\n");

                    }
                    

                }
                else if (attribut.Value.ATTRIBUTIONTYPE.ToUpper().StartsWith("L"))
                {

                    // The lookup row gives the display column name read from the lookup table's
                    // node.
                    oLookUpTable = DataPileHelper.Instance.GetLookUpTableByID(attribut.Value.ATTRIBUTIONTYPE.Substring(1));
                    if ((QueryModeProperty == QueryMode.EditMode))
                    {
                        sSection.Append(OracleTableLength.ToORALength(attribut.Value.EMSORCETABLE));
                        sSection.Append(".");
                        sSection.Append(attribut.Value.UNIQNAME);
                        sSection.Append(" AS \"");
                        sSection.Append(attribut.Value.LUTAttributeUniqName);
                        sSection.Append("\" , \r\n");
                        // In EditMode the raw value from the owning table is always selected. The
                        // lookup display column is added only for lookups that are not mixed mode,
                        // whose tables GetRelationSection does not join at all.
                        if (attribut.Value.IsMixedModeLookup == false)
                        {
                            sSection.Append(OracleTableLength.ToORALength(attribut.Value.SORCETABLE));
                            sSection.Append(".");
                            sSection.Append(oLookUpTable["AttributeName"].ToString());
                            sSection.Append(" AS \"");
                            sSection.Append(attribut.Value.AliasUniqName);
                            sSection.Append("\" , \r\n");
                        }
                    }
                    else
                    {
                        sSection.Append(OracleTableLength.ToORALength(attribut.Value.SORCETABLE));
                        sSection.Append(".");
                        sSection.Append(oLookUpTable["AttributeName"]);
                        sSection.Append(" AS \"");
                        sSection.Append(attribut.Value.AliasUniqName);
                        sSection.Append("\" , \r\n");
                    }

                    
                }
                else
                {
                    // Plain columns use the display name as alias when no unique alias was
                    // assigned.
                    sSection.Append(OracleTableLength.ToORALength(attribut.Value.SORCETABLE));
                    sSection.Append(".");
                    sSection.Append(attribut.Value.UNIQNAME);
                    sSection.Append(" AS \"");
                    sSection.Append(string.IsNullOrEmpty(attribut.Value.AliasUniqName) ? attribut.Value.DISPLAYNAME : attribut.Value.AliasUniqName);
                    sSection.Append("\" , \r\n");
                }

            }

            return (sSection.ToString());

        }

        /// <summary>
        /// Rebuilds every AliasUniqName from Alias, or from DISPLAYNAME when no Alias is set, and
        /// special characters are then replaced. Letter case is ignored when aliases are compared.
        /// If two attributes share a name, the first one met keeps it and the next gets a counter
        /// suffix: a second "Name" becomes "Name1", a third "Name2". In EditMode the extra lookup
        /// and code-list aliases are reserved in the same set.
        /// </summary>
        private void SetAttributeAliasUniqueness()
        {
            HashSet<string> uniqueAliases = new HashSet<string>();

            int duplicate = 0;
            String baseAlias = string.Empty;
            String candidateAlias = string.Empty;

            foreach (KeyValuePair<string, SPAttribut> attribut in this._SPAttributCollection)
            {
                String _tmpAlias = attribut.Value.Alias;
                if (string.IsNullOrWhiteSpace(_tmpAlias))
                {
                    String _aliasFromDisplayName = attribut.Value.DISPLAYNAME;
                    // More than 27 trimmed characters are cut to 25; for example, a 30-character
                    // name keeps 25. Shorter names are used without trimming.
                    if (_aliasFromDisplayName.Trim().Length > 27)
                    {
                        attribut.Value.AliasUniqName = StringHelper.ReplaceSpecialCharacters(_aliasFromDisplayName.Trim().Substring(0, 25));
                    }
                    else
                    {
                        attribut.Value.AliasUniqName = StringHelper.ReplaceSpecialCharacters(_aliasFromDisplayName);
                    }

                }
                else
                {
                    if (_tmpAlias.Trim().Length > 27)
                    {
                        attribut.Value.AliasUniqName = StringHelper.ReplaceSpecialCharacters(_tmpAlias.Trim().Substring(0, 25));
                    }
                    else
                    {
                        attribut.Value.AliasUniqName = StringHelper.ReplaceSpecialCharacters(_tmpAlias);
                    }

                }

                candidateAlias = attribut.Value.AliasUniqName.ToUpper();
                baseAlias = candidateAlias;
                duplicate = 0;

                // HashSet.Add returns false when the alias is taken, so the counter grows until a
                // free uppercase form is found.
                while (!uniqueAliases.Add(candidateAlias))
                {
                    duplicate++;
                    candidateAlias = string.Format("{0}{1}", baseAlias, duplicate);
                }

                // The suffix goes onto the original-case alias, while uniqueness was checked on
                // the uppercase form.
                if (duplicate > 0)
                {
                    attribut.Value.AliasUniqName = string.Format("{0}{1}", attribut.Value.AliasUniqName, duplicate);
                }

                // EditMode selects a second column for lookups and code lists, so that column's
                // alias has to be unique against the same set.
                if ((QueryModeProperty == QueryMode.EditMode))
                {
                    String attType = attribut.Value.ATTRIBUTIONTYPE;
                    if (attType.ToUpper().StartsWith("L"))
                    {
                        // A lookup's raw-value alias comes from its LUTPrimarykey; duplicates get
                        // the same counter suffix scheme.
                        attribut.Value.LUTAttributeUniqName = StringHelper.ReplaceSpecialCharacters(attribut.Value.LUTPrimarykey);

                        String candidateEditAlias = attribut.Value.LUTAttributeUniqName;
                        baseAlias = candidateEditAlias;
                        duplicate = 0;

                        while (!uniqueAliases.Add(candidateEditAlias))
                        {
                            duplicate++;
                            candidateEditAlias = string.Format("{0}{1}", baseAlias, duplicate);
                        }
                        if (duplicate > 0)
                        {
                            attribut.Value.LUTAttributeUniqName = string.Format("{0}{1}",
                                StringHelper.ReplaceSpecialCharacters(attribut.Value.LUTPrimarykey),
                                duplicate);
                        }

                    }
                    if (attType.ToUpper().StartsWith("E") || attType.ToUpper().StartsWith("C"))
                    {
                        // Every code list's text column starts as "CODELIST_TEXT". The second one
                        // becomes "CODELIST_TEXT1", the third "CODELIST_TEXT2".
                        attribut.Value.LUTAttributeUniqName = "CODELIST_TEXT";
                        String candidateEditAlias = attribut.Value.LUTAttributeUniqName.ToUpper();
                        baseAlias = candidateEditAlias;
                        duplicate = 0;

                        while (!uniqueAliases.Add(candidateEditAlias))
                        {
                            duplicate++;
                            candidateEditAlias = string.Format("{0}{1}",
                                baseAlias, duplicate);
                        }
                        if (duplicate > 0)
                        {
                            attribut.Value.LUTAttributeUniqName = string.Format("{0}{1}",
                                baseAlias,
                                duplicate);
                        }
                    }
                }
            }


        }

        private void CollectAllAttribute()
        {
            // Rebuilt from scratch on each call. Attributes without a UniqID are skipped, and Add
            // throws if the same UniqID sits on two nodes.
            this._SPAttributCollection = new Dictionary<string, SPAttribut>();
            foreach (SPQueryTreeNode oNode in this._AllTreeNodes)
            {
                if (oNode.QueryNode.SPAttributs != null)
                    foreach (SPAttribut oItem in oNode.QueryNode.SPAttributs)
                    {
                        // SORCETABLE is set only for attributes that are collected, since only
                        // those reach the SQL.
                        if (!string.IsNullOrEmpty(oItem.UniqID))
                        {
                            oItem.SORCETABLE = oNode.QueryNode.ENTITY_NAME + oNode.QueryNode.SEQUENCE_NUMBER;
                            this._SPAttributCollection.Add(oItem.UniqID, oItem);
                        }
                    }
            }
        }

        /// <summary>
        /// Create Order by for request
        /// </summary>
        /// <returns></returns>
        private string GetSortSection()
        {
            // Primary-key ordering takes precedence. If any node has OrderByPKs, only its key
            // columns are sorted and all attribute sort settings are ignored.
            int nSubStringLength = 0;

            StringBuilder sSection = new System.Text.StringBuilder("");

            foreach (SPQueryTreeNode oNode in this._AllTreeNodes)
            {
                // Key columns come from the entity's index names split on commas with blank parts
                // dropped. A descending direction adds " DESC"; otherwise no direction is written.
                if (oNode.QueryNode.OrderByPKs)
                {
                    foreach (string item in DataPileHelper.Instance.GetEntityIndexListNames(oNode.QueryNode.ENTITY).Split(',').Where(X => X.Trim().Length > 0))
                    {

                        if (oNode.QueryNode.OrderByPKDirection.Equals(SortOrder.Descending))
                        {
                            sSection.Append(oNode.QueryNode.ENTITY_NAME + oNode.QueryNode.SEQUENCE_NUMBER + "." + item + " DESC,");
                        }
                        else
                        {
                            sSection.Append(oNode.QueryNode.ENTITY_NAME + oNode.QueryNode.SEQUENCE_NUMBER + "." + item + ",");
                        }

                    }
                }
            }

            // Attribute sorting applies only when no node asked for key ordering. Attributes with
            // a SortOrder are ordered by SortIndex, which must be numeric for each of them, or
            // int.Parse throws.
            if (string.IsNullOrEmpty(sSection.ToString()))
            {
                foreach (KeyValuePair<string, SPAttribut> item in this._SPAttributCollection.Where(Key => !Key.Value.SortOrder.Equals(SPSortOrder.None)).OrderBy(key => int.Parse(key.Value.SortIndex)))
                {
                    
                    // A substring sort is used only when SortSubLength is numeric and positive;
                    // SortSubStart is inserted as given.
                    if (StringHelper.IsNumeric(item.Value.SortSubLength))
                    {
                        nSubStringLength = int.Parse(item.Value.SortSubLength);
                    }
                    else
                    {
                        nSubStringLength = 0;
                    }


                    // The DBMS of the current connection picks the function: SUBSTRING for the
                    // Oracle and SQLServer cases, SUBSTR for MySQL and SQLite. Any other
                    // DatabaseType adds nothing for the attribute.
                    switch (SqlExecuter.Instance.ConnectionInfo.DBMS)
                    {
                        case DatabaseType.Oracle:
                        case DatabaseType.SQLServer:
                            {
                                switch (item.Value.SortOrder)
                                {
                                    case SPSortOrder.None:
                                        {
                                            break;
                                        }
                                    case SPSortOrder.Ascending:
                                        {
                                            if (nSubStringLength > 0)
                                            {
                                                sSection.AppendFormat("SUBSTRING({0},{1},{2}) ASC,", item.Value.SQL, item.Value.SortSubStart,
                                                    item.Value.SortSubLength);
                                            }
                                            else
                                            {
                                                sSection.Append(item.Value.SQL);
                                                sSection.Append(" ASC,");
                                            }
                                            break;
                                        }
                                    case SPSortOrder.Descending:
                                        {
                                            if (nSubStringLength > 0)
                                            {
                                                sSection.AppendFormat("SUBSTRING({0},{1},{2}) DESC,", item.Value.SQL, item.Value.SortSubStart,
                                                    item.Value.SortSubLength);
                                            }
                                            else
                                            {
                                                sSection.Append(item.Value.SQL);
                                                sSection.Append(" DESC,");
                                            }
                                            break;
                                        }
                                    default:
                                        {
                                            break;
                                        }
                                }
                                break;
                            }
                        case DatabaseType.MySQL:
                        case DatabaseType.SQLite:
                            {
                                switch (item.Value.SortOrder)
                                {
                                    case SPSortOrder.None:
                                        {
                                            break;
                                        }
                                    case SPSortOrder.Ascending:
                                        {
                                            if (nSubStringLength > 0)
                                            {
                                                sSection.AppendFormat("SUBSTR({0},{1},{2}) ASC,", item.Value.SQL, item.Value.SortSubStart,
                                                    item.Value.SortSubLength);
                                            }
                                            else
                                            {
                                                sSection.Append(item.Value.SQL);
                                                sSection.Append(" ASC,");
                                            }
                                            break;
                                        }
                                    case SPSortOrder.Descending:
                                        {
                                            if (nSubStringLength > 0)
                                            {
                                                sSection.AppendFormat("SUBSTR({0},{1},{2}) DESC,", item.Value.SQL, item.Value.SortSubStart,
                                                    item.Value.SortSubLength);
                                            }
                                            else
                                            {
                                                sSection.Append(item.Value.SQL);
                                                sSection.Append(" DESC,");
                                            }
                                            break;
                                        }
                                }
                                break;
                            }
                    }
                }
                
            }

            string sOrderBy = sSection.ToString();
            if (!string.IsNullOrEmpty(sOrderBy))
            {
                // The trailing comma is removed and the clause is prefixed; for example, "T_1.A
                // ASC,T_2.B DESC," becomes " ORDER BY T_1.A ASC,T_2.B DESC".
                sOrderBy = " ORDER BY " + sOrderBy.Substring(0, sOrderBy.Length - 1);
            }
            return (sOrderBy);
        }

        private void SetAttributeSQL(SPAttribut oSPAttribut)
        {
            // The expression built here is what GetSortSection places in ORDER BY. The type's
            // first letter is compared in upper case.
            String attType = oSPAttribut.ATTRIBUTIONTYPE.ToUpper();
            if (attType.StartsWith("E") || attType.StartsWith("C"))
            {
                oSPAttribut.SQL = oSPAttribut.SORCETABLE + ".CODELIST_TEXT ";
                return;
            }
            // A lookup is sorted by the lookup table's display column on the lookup node; anything
            // else is sorted by its own column.
            if (attType.StartsWith("L"))
            {
                OrmRecord oLookUpTable = DataPileHelper.Instance.GetLookUpTableByID(oSPAttribut.ATTRIBUTIONTYPE.Substring(1));

                oSPAttribut.SQL =
                    OracleTableLength.ToORALength(oSPAttribut.SORCETABLE)
                    + "." + oLookUpTable["AttributeName"].ToString();
                return;
            }
            oSPAttribut.SQL = OracleTableLength.ToORALength(oSPAttribut.SORCETABLE) + "." + oSPAttribut.UNIQNAME;
        }

        /// <summary>
        /// Create tTee Node for Relations
        /// </summary>
        /// <returns></returns>
        private string GetRelationSection()
        {
            string[] oSourceQueryNodePrimaryKeys;

            string sSourceID = String.Empty;
            string sDestID = String.Empty;
            String sSection = "";
            SPAttribut oSPAttribut = null;

            SPQueryTreeNode oSPQueryTreeNode = null;

            foreach (SPQueryTreeNode oNode in this._AllTreeNodes)
            {
                 
                // Mixed-mode lookup nodes produce no join at all; their raw value is selected from
                // the owning table instead.
                if (oNode.QueryNode.IsMixedModeLookup)
                { }
                else
                {
                    // Only the root has no parent. It opens the FROM list as "ENTITY alias", with
                    // commas stripped from the entity name.
                    if (oNode.Parent == null)
                    {
                        sSection += oNode.QueryNode.ENTITY_NAME.Replace(",", "")
                            + " "
                            + OracleTableLength.ToORALength(oNode.QueryNode.ENTITY_NAME.Replace(",", "") + oNode.QueryNode.SEQUENCE_NUMBER);

                    }
                    else
                    {
                        // The parent is kept in oSPQueryTreeNode because the ON clauses below,
                        // including the lookup branch, join against its alias.
                        oSPQueryTreeNode = oNode.Parent as SPQueryTreeNode;

                        sSection += "\r\n" + GetMetod(oNode.QueryNode.METOD);

                        sSection += oNode.QueryNode.ENTITY_NAME.Replace(",", "")
                            + " "
                            + OracleTableLength.ToORALength(oNode.QueryNode.ENTITY_NAME.Replace(",", "") + oNode.QueryNode.SEQUENCE_NUMBER);
                    }
                    if (oNode.Parent != null)
                    {
                        // A code list joins the item's code column to CODELIST_INDEX and fixes
                        // CODELIST_NUMBER to the type without its first letter; for example, type
                        // "C7" gives CODELIST_NUMBER = 7.
                        if (oNode.QueryNode.NODE_TYPE.Equals("SELECTLIST"))
                        {
                            foreach (SPAttribut oItem in oNode.QueryNode.SPAttributs)
                            {
                                oSPQueryTreeNode = oNode.Parent as SPQueryTreeNode;

                                sSection += " ON " + OracleTableLength.ToORALength(oSPQueryTreeNode.QueryNode.ENTITY_NAME.Replace(",", "") + oSPQueryTreeNode.QueryNode.SEQUENCE_NUMBER) + "." + oItem.UNIQNAME + " = " + OracleTableLength.ToORALength(oNode.QueryNode.ENTITY_NAME.Replace(",", "") + oNode.QueryNode.SEQUENCE_NUMBER) + ".CODELIST_INDEX  AND " + OracleTableLength.ToORALength(oNode.QueryNode.ENTITY_NAME.Replace(",", "") + oNode.QueryNode.SEQUENCE_NUMBER) + ".CODELIST_NUMBER = " + oItem.ATTRIBUTIONTYPE.Substring(1);
                            }
                        }
                        else if (oNode.QueryNode.NODE_TYPE.Equals("LOOKUPTABLE"))
                        {
                            // Each attribute of a lookup node gets its own join. From the second
                            // attribute on, the node's SEQUENCE_NUMBER is replaced with a new one
                            // and the table is joined again under that alias.
                            for (int i = 0; i <= oNode.QueryNode.SPAttributs.Count - 1; i++)
                            {
                                oSPAttribut = oNode.QueryNode.SPAttributs[i];

                                if (i > 0)
                                {
                                    // Changing SEQUENCE_NUMBER here changes the alias for every
                                    // later use of this node within the relation section.
                                    oNode.QueryNode.SEQUENCE_NUMBER = (GetNextIndex());

                                    sSection += "\r\n" + GetMetod(oNode.QueryNode.METOD);

                                    sSection += oNode.QueryNode.ENTITY_NAME.Replace(",", "")
                                            + " "
                                            + OracleTableLength.ToORALength(oNode.QueryNode.ENTITY_NAME.Replace(",", "") + oNode.QueryNode.SEQUENCE_NUMBER);
                                }

                                // The lookup relation is looked up from the attribution, the
                                // attribute's EntityID and the lookup entity number. When one
                                // exists, its paired source and destination column lists give the
                                // ON condition.
                                oSPAttribut.LUTRelation = DataPileHelper.Instance.GetLookupTableRelationObj(oSPAttribut.ATTRIBUTIONID, Convert.ToInt32(oSPAttribut.EntityID), Convert.ToInt32(oSPAttribut.LUTEntityNumber));
                                if (oSPAttribut.LUTRelation != null)
                                {

                                    sSection += " ON ";
                                    for (int j = 0; j <= oSPAttribut.LUTRelation.SOURCE_CORATT_NAMES.Length - 1; j++)
                                    {
                                        if (oSPQueryTreeNode.QueryNode.ENTITY.Equals(sDestID))
                                        {
                                            sSection += OracleTableLength.ToORALength(oSPQueryTreeNode.QueryNode.ENTITY_NAME.Replace(",", "") + oSPQueryTreeNode.QueryNode.SEQUENCE_NUMBER) + "." + oSPAttribut.LUTRelation.SOURCE_CORATT_NAMES[j] + " = " + OracleTableLength.ToORALength(oNode.QueryNode.ENTITY_NAME.Replace(",", "") + oNode.QueryNode.SEQUENCE_NUMBER) + "." + oSPAttribut.LUTRelation.DEST_CORATT_NAMES[j];
                                            if (i < oSPAttribut.LUTRelation.SOURCE_CORATT_NAMES.Length - 1)
                                            {
                                                sSection += " AND ";
                                            }
                                        }
                                        else
                                        {
                                            sSection += OracleTableLength.ToORALength(oSPQueryTreeNode.QueryNode.ENTITY_NAME.Replace(",", "") + oSPQueryTreeNode.QueryNode.SEQUENCE_NUMBER) + "." + oSPAttribut.LUTRelation.DEST_CORATT_NAMES[j] + " = " + OracleTableLength.ToORALength(oNode.QueryNode.ENTITY_NAME.Replace(",", "") + oNode.QueryNode.SEQUENCE_NUMBER) + "." + oSPAttribut.LUTRelation.SOURCE_CORATT_NAMES[j];
                                            if (j < oSPAttribut.LUTRelation.SOURCE_CORATT_NAMES.Length - 1)
                                            {
                                                sSection += " AND ";
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Without a relation object, the node's CORATT_NAME minus its
                                    // last character is split on commas. Only a single key column
                                    // produces a condition: "ID," gives "ON parent.ATTR =
                                    // lookup.ID".
                                    oSourceQueryNodePrimaryKeys = oNode.QueryNode.CORATT_NAME.Substring(0, oNode.QueryNode.CORATT_NAME.Length - 1).Split(',');
                                    if (oSourceQueryNodePrimaryKeys.Length == 1)
                                    {
                                        oSPQueryTreeNode = oNode.Parent as SPQueryTreeNode;

                                        sSection += " ON ";

                                        sSection += OracleTableLength.ToORALength(oSPQueryTreeNode.QueryNode.ENTITY_NAME.Replace(",", "") + oSPQueryTreeNode.QueryNode.SEQUENCE_NUMBER) + "." +oSPAttribut.UNIQNAME + " = " + OracleTableLength.ToORALength(oNode.QueryNode.ENTITY_NAME.Replace(",", "") + oNode.QueryNode.SEQUENCE_NUMBER) + "." + oSourceQueryNodePrimaryKeys[0];
                                    }
                                }
                            }
                        }
                        else
                            sSection += " ON " + this.CreateRelationString(oSPQueryTreeNode.QueryNode, oNode.QueryNode);
                    }

                }


            }
            return (sSection);
        }

        private string GetMetod(String sMetod)
        {
            // An empty METOD means INNER JOIN. "I", "L" and "R" map to INNER, LEFT and RIGHT, and
            // any other value returns an empty string.
            if (string.IsNullOrEmpty(sMetod))
                return (" INNER JOIN ");

            string sReturn = "";
            switch (sMetod)
            {
                case "I":
                    sReturn = " INNER JOIN ";
                    break;
                case "L":
                    sReturn = " LEFT JOIN ";
                    break;
                case "R":
                    sReturn = " RIGHT JOIN ";
                    break;
                default:
                    break;
            }
            return (sReturn);
        }

        private SPQueryTreeNode CreateRelTreeNode(SPQueryNode oRel)
        {
            SPQueryTreeNode oSPQueryTreeNode = new SPQueryTreeNode();
            // Generated relation nodes (UNIQID empty or "0") are named ENTITY_REL_NUMBER; for
            // example, ENTITY "40" with REL_NUMBER "12" gives "40_12". ApplyAttributesToQuery
            // searches for exactly this name with Nodes.Find. Item nodes are named by their
            // UniqID.
            if (string.IsNullOrEmpty(oRel.UNIQID) || oRel.UNIQID.Equals("0"))
            {
                oSPQueryTreeNode.Name = oRel.ENTITY + "_" + oRel.REL_NUMBER;
            }
            else
            {
                oSPQueryTreeNode.Name = oRel.UNIQID;
            }

            oSPQueryTreeNode.QueryNode = oRel;
            // The text is only a readable label; nothing searches for it.
            oSPQueryTreeNode.Text = (oSPQueryTreeNode.Name + oSPQueryTreeNode.QueryNode.SEQUENCE_NUMBER + " ( S = " + oSPQueryTreeNode.QueryNode.ENTITY_NAME + ")");
            return (oSPQueryTreeNode);
        }

        private void DoInvertIndex(SPQueryNode oSourceQueryNode, SPQueryNode oDestQueryNode)
        {
            // Both ends are flagged. CreateRelationString swaps the relation columns only when
            // both the parent and the child carry the flag.
            oSourceQueryNode.bInvert = true;
            oDestQueryNode.bInvert = true;
        }

        private delegate void InvertIndex(SPQueryNode oSourceQueryNode, SPQueryNode oDestQueryNode);

        /// <summary>
        /// Signature of the two local builders in GetRelationsByDirection, which create the
        /// source-side and destination-side node of a relation.
        /// </summary>
        private delegate SPQueryNode CreateQueryNode(SPRelation oDataRow);
        /// <summary>
        /// Signature of the local attribute builder in AddAttributionsToSkeleton.
        /// </summary>
        private delegate SPAttribut CreateAttribute(XmlElement oAttribute, XmlElement oItemType);

        /// <summary>
        /// Signature of the local root builder in AddAttributionsToSkeleton.
        /// </summary>
        private delegate void CreateMainNode(XmlElement oAttribute, XmlElement oItemType);

        private ObservableCollection<SPQueryNode> GetRelationsByDirection(XmlElement oXmlElement)
        {
            int[] invertIndexes;
            bool bSwitched = false;
            FilteredRel oFilteredRel = null;

            SPQueryNode o1SPQueryNode = null;
            SPQueryNode o2SPQueryNode = null;

            CreateQueryNode createQueryNode1;
            CreateQueryNode createQueryNode2;

            String rel_1_SourceEntity = "";
            String rel_Dest_Entity = "";

            string sMetod = "";

            String _Relation_Value = "";
            String _Source_Value = "";
            String _Source_UniqID = "";
            String _Destination_UniqID = "";
            String _Rel_Type = "";

            bool bInvertFlag;
            ObservableCollection<SPQueryNode> QueryNodeList = new ObservableCollection<SPQueryNode>();
            

            // With a null element every value stays empty, so the path split below has a single
            // empty segment.
            if (oXmlElement != null)
            {
                _Relation_Value = GetXMLAttributeValue(oXmlElement, "Relation_Value");
                _Source_Value = GetXMLAttributeValue(oXmlElement, "Source_Value");
                _Source_UniqID = GetXMLAttributeValue(oXmlElement, "Source_UniqID");
                _Destination_UniqID = GetXMLAttributeValue(oXmlElement, "Destination_UniqID");
                sMetod = GetXMLAttributeValue(oXmlElement, "Metod");
                _Rel_Type = GetXMLAttributeValue(oXmlElement, "Rel_Type");

            }

            // Rel_Type "INVERT(1,3)" marks the first and third path segments as inverted; any
            // other Rel_Type marks none.
            invertIndexes = this.GetInvertIndexes(_Rel_Type);
            string[] oDirection = this.GetPathDirection(_Source_Value, _Relation_Value);

            foreach (int _Idx in invertIndexes)
            {
                // Indexes are 1-based, so 1 refers to oDirection[0]. The prefix travels with the
                // segment and is read back in the loop below.
                oDirection[_Idx - 1] = "INVERT_" + oDirection[_Idx - 1];
            }

            // Builds the node for a relation's source entity, with a new sequence suffix, the
            // entity's name and index names, the source join columns and the element's METOD. A
            // pending filtered relation is attached here when it belongs to this relation.
            createQueryNode1 = (SPRelation RowData) =>
           {
               String sReturn = "";
               SPQueryNode oSPQueryNode = new SPQueryNode();

               oSPQueryNode.UNIQID = "0";
               oSPQueryNode.SEQUENCE_NUMBER = GetNextIndex();
               oSPQueryNode.REL_NUMBER = RowData.REL_NUMBER;
               oSPQueryNode.ENTITY = RowData.SOURCE_ENTITY;
               oSPQueryNode.ENTITY_NAME = DataPileHelper.Instance.GetEntityName(oSPQueryNode.ENTITY);
               ObservableCollection<SPAttribut> oEntityIndexList = DataPileHelper.Instance.GetEntityIndexList(oSPQueryNode.ENTITY);

               foreach (SPAttribut item in oEntityIndexList)
               {
                   sReturn = sReturn + item.NAME + ",";
               }
               oSPQueryNode.ENTITY_INDEX_NAME = sReturn.Substring(1, sReturn.Length - 1);
               oSPQueryNode.CORATT_NAME = DataPileHelper.Instance.GetAttrNameByCorAtt(RowData.SOURCE_CORATT);

               oSPQueryNode.METOD = sMetod;

               // A pending filter is attached once, to the node whose entity is the filter's item:
               // either this new node or the chain's current last node. It is then cleared so no
               // later node receives it.
               if (oFilteredRel != null && oFilteredRel.RelationshipID.Equals(oSPQueryNode.REL_NUMBER))
               {
                   if (oFilteredRel.ItemID.Equals(oSPQueryNode.ENTITY))
                   {
                       oSPQueryNode.FilteredRel = oFilteredRel;
                       oFilteredRel = null;
                   }
                   else if (QueryNodeList.Count > 0)
                   {
                       if (oFilteredRel.ItemID.Equals(QueryNodeList.Last().ENTITY))
                       {
                           QueryNodeList.Last().FilteredRel = oFilteredRel;
                           oFilteredRel = null;
                       }
                   }

               }
               return (oSPQueryNode);
           };

            createQueryNode2 = (SPRelation RowData) =>
           {
               String sReturn = "";
               SPQueryNode oSPQueryNode = new SPQueryNode();
               oSPQueryNode.UNIQID = "0";
               oSPQueryNode.SEQUENCE_NUMBER = GetNextIndex();
               oSPQueryNode.REL_NUMBER = RowData.REL_NUMBER;
               oSPQueryNode.ENTITY = RowData.DEST_ENTITY;
               oSPQueryNode.ENTITY_NAME = DataPileHelper.Instance.GetEntityName(oSPQueryNode.ENTITY);

               ObservableCollection<SPAttribut> oEntityIndexList = DataPileHelper.Instance.GetEntityIndexList(oSPQueryNode.ENTITY);

               foreach (SPAttribut item in oEntityIndexList)
               {
                   sReturn = sReturn + item.NAME + ",";
               }
               oSPQueryNode.ENTITY_INDEX_NAME = sReturn.Substring(1, sReturn.Length - 1);
               oSPQueryNode.CORATT_NAME = DataPileHelper.Instance.GetAttrNameByCorAtt(RowData.DEST_CORATT);
               oSPQueryNode.METOD = sMetod;

               if (oFilteredRel != null && oFilteredRel.RelationshipID.Equals(oSPQueryNode.REL_NUMBER))
               {
                   if (oFilteredRel.ItemID.Equals(oSPQueryNode.ENTITY))
                   {
                       oSPQueryNode.FilteredRel = oFilteredRel;
                       oFilteredRel = null;
                   }
                   else if (QueryNodeList.Count > 0)
                   {
                       if (oFilteredRel.ItemID.Equals(QueryNodeList.Last().ENTITY))
                       {
                           QueryNodeList.Last().FilteredRel = oFilteredRel;
                           oFilteredRel = null;
                       }
                   }

               }
               return (oSPQueryNode);
           };
            // Set by an inverted segment and cleared as soon as the next pair of nodes has been
            // flagged, so it affects exactly one hop.
            bInvertFlag = false;

            foreach (string item in oDirection)
            {
                // A filter applies only to the hop whose segment defined it, so it is reset for
                // every segment.
                oFilteredRel = null;
                String _relID = item;

                if (_relID.StartsWith("INVERT_"))
                {
                    bInvertFlag = true;
                    _relID = _relID.Replace("INVERT_", string.Empty);
                }

                // A negative segment is a filter row id. The row gives the real relationship id,
                // the filtered item's entity, the attribute and the value used in the join
                // condition.
                if (_relID.Trim().StartsWith("-"))
                {
                    OrmRecord oFilterRow = DataPileHelper.Instance.GetFilterRelByID(_relID.Trim().Substring(1));
                    _relID = oFilterRow["relationshipid"].ToString();

                    oFilteredRel = new FilteredRel();

                    oFilteredRel.ID = oFilterRow["ID"].ToString();
                    oFilteredRel.RelationshipID = oFilterRow["RelationshipID"].ToString();
                    oFilteredRel.Relationship = DataPileHelper.Instance.GetRelationByID(int.Parse(oFilteredRel.RelationshipID));

                    // The row names the filtered item; the joins compare its entity.
                    oFilteredRel.ItemID = DataPileHelper.Instance.GetSourceTable(Convert.ToInt32(oFilterRow["ItemID"]));
                    oFilteredRel.AttributeID = oFilterRow["AttributeID"].ToString();

                    // AttributeValue can carry an operator as "op;value"; for example, ">;5" gives
                    // the operand " > " and the value "5". Without a semicolon the operand is " =
                    // ".
                    String[] operandAndValue = oFilterRow["AttributeValue"].ToString().Split(';');
                    if (operandAndValue.Count() > 1)
                    {
                        oFilteredRel.AttributeValue = operandAndValue[1];
                        oFilteredRel.Operand = String.Format(" {0} ", operandAndValue[0]);
                    }
                    else
                    {
                        oFilteredRel.AttributeValue = oFilterRow["AttributeValue"].ToString();
                        oFilteredRel.Operand = " = ";
                    }

                }

                SPRelation rel1 = DataPileHelper.Instance.GetRelationByID(Convert.ToInt32(_relID));


                rel_1_SourceEntity = rel1.SOURCE_ENTITY;
                rel_Dest_Entity = rel1.DEST_ENTITY;

                // The first hop sets the orientation: the end equal to Source_Value becomes the
                // first node, so the chain starts at the item's entity.
                if (QueryNodeList.Count == 0)
                {
                    if (rel_1_SourceEntity.Equals(_Source_Value))
                    {

                        o2SPQueryNode = createQueryNode2(rel1);
                        o1SPQueryNode = createQueryNode1(rel1);
                    }
                    else if (rel_Dest_Entity.Equals(_Source_Value))
                    {
                        o2SPQueryNode = createQueryNode1(rel1);
                        o1SPQueryNode = createQueryNode2(rel1);
                    }
                    // RelationInfo sits on the node away from the chain start.
                    // CreateRelationString reads the child's RelationInfo to build each join.
                    o2SPQueryNode.RelationInfo = rel1;
                    if (bInvertFlag)
                    {
                        this.DoInvertIndex(o1SPQueryNode, o2SPQueryNode);
                        bInvertFlag = false;
                    }

                    QueryNodeList.Add(o1SPQueryNode);
                    QueryNodeList.Add(o2SPQueryNode);
                }
                else
                {
                    // Later hops continue from the last node. If that node's entity is the
                    // relation's source, the new node is the destination; otherwise it is the
                    // source.
                    o2SPQueryNode = QueryNodeList.Last();

                    if (o2SPQueryNode.ENTITY.Equals(rel1.SOURCE_ENTITY))
                    {
                        o1SPQueryNode = createQueryNode2(rel1);
                    }
                    else if (rel_1_SourceEntity.Equals(rel_Dest_Entity))
                    {
                        // Self-relation that does not continue from the last node: the chain is
                        // reversed so that the new node can hang off the other end. The
                        // RelationInfo of each node is then moved one step down to match the new
                        // order. bSwitched later swaps which end receives the source and
                        // destination UniqIDs.
                        QueryNodeList = new ObservableCollection<SPQueryNode>(QueryNodeList.Reverse());
                        o2SPQueryNode = QueryNodeList.Last();
                        if (o2SPQueryNode.ENTITY.Equals(rel1.SOURCE_ENTITY))
                        {
                            for (int i = QueryNodeList.Count - 1; i >= 1; i--)
                            {
                                QueryNodeList[i].RelationInfo = QueryNodeList[i - 1].RelationInfo;
                                QueryNodeList[i - 1].RelationInfo = null;
                            }
                        }
                        o1SPQueryNode = createQueryNode2(rel1);
                        bSwitched = true;
                    }
                    else
                    {
                        o1SPQueryNode = createQueryNode1(rel1);
                    }

                    // Every node added after the first hop carries the relation that connects it
                    // to the previous node.
                    o1SPQueryNode.RelationInfo = rel1;
                    if (bInvertFlag)
                    {
                        this.DoInvertIndex(o1SPQueryNode, o2SPQueryNode);
                        bInvertFlag = false;
                    }
                    QueryNodeList.Add(o1SPQueryNode);
                }
            }

            // Without a switch, the first node takes the source item's UniqID and the last one the
            // destination's; for attribute paths the destination UniqID is empty.
            if (bSwitched)
            {
                QueryNodeList.First().UNIQID = _Destination_UniqID;
                QueryNodeList.Last().UNIQID = _Source_UniqID;
            }
            else
            {
                QueryNodeList.First().UNIQID = _Source_UniqID;
                QueryNodeList.Last().UNIQID = _Destination_UniqID;
            }

            return (QueryNodeList);
        }

        private int[] GetInvertIndexes(String sRel_Type)
        {
            // Positions are 1-based segment numbers.
            int[] nReturnArray = new int[0];

            if (sRel_Type.StartsWith("INVERT"))
            {
                // "INVERT(2,3)" gives [2, 3]. int.Parse throws if any part inside the parentheses
                // is not an integer.
                nReturnArray = sRel_Type.Replace("INVERT(", string.Empty).Replace(")", string.Empty).Split(',').Select(x => int.Parse(x)).ToArray();
            }

            return (nReturnArray);
        }

        private String[] GetPathDirection(String sSourceID, String sPath)
        {

            String sFirstItem = "";
            // Segments are relation ids, or negative filter ids, separated by '_'.
            String[] oPath = sPath.Split('_');

            sFirstItem = oPath[0];

            if (sFirstItem.Trim().StartsWith("-"))
            {
                OrmRecord oFilter = DataPileHelper.Instance.GetFilterRelByID(sFirstItem.Trim().Substring(1));
                sFirstItem = oFilter["relationshipid"].ToString();
            }

            var oRelation = DataPileHelper.Instance.GetRelationByID(Convert.ToInt32(sFirstItem));

            // The path is returned in walking order from sSourceID. It is kept when the first
            // relation touches the source and reversed when only the last one does. For example,
            // source 9 and path "12_14", with 12 = 5→8 and 14 = 8→9, give ["14", "12"]. It is left
            // unchanged when neither end touches the source.
            if (!oRelation.SOURCE_ENTITY.Equals(sSourceID) && !oRelation.DEST_ENTITY.Equals(sSourceID))
            {
                sFirstItem = oPath.Last();

                if (sFirstItem.Trim().StartsWith("-"))
                {
                    OrmRecord oFilter = DataPileHelper.Instance.GetFilterRelByID(sFirstItem.Trim().Substring(1));
                    sFirstItem = oFilter["relationshipid"].ToString();
                }

                oRelation = DataPileHelper.Instance.GetRelationByID(Convert.ToInt32(sFirstItem));

                if (oRelation.SOURCE_ENTITY.Equals(sSourceID) || oRelation.DEST_ENTITY.Equals(sSourceID))
                    Array.Reverse(oPath);
            }

            return (oPath);
        }

        void ApplyRelationsToQuery(ObservableCollection<SPQueryNode> oRelTreeNodeList)
        {
            SPQueryTreeNode oSPQueryTreeNode = null;
            TreeNode oCurrentTreeNode = null;

            // Creating the tree and map lazily lets the first relation chain build the tree even
            // after InitQueryGenerator or before any attribute.
            if (_oTreeHelper == null)
            {
                _oTreeHelper = new TreeView();
            }

            if (this._oItemTreeNodeDictionary == null)
            {
                this._oItemTreeNodeDictionary = new Dictionary<string, TreeNode>();
            }


            // The first chain becomes the trunk: its first node is the root and every later node
            // is the child of the one before it.
            if (_oTreeHelper.Nodes.Count == 0)
            {
                foreach (SPQueryNode oQueryNode in oRelTreeNodeList)
                {
                    oSPQueryTreeNode = CreateRelTreeNode(oQueryNode);
                    if (_oTreeHelper.Nodes.Count == 0)
                    {
                        _oTreeHelper.Nodes.Add(oSPQueryTreeNode);
                        oCurrentTreeNode = _oTreeHelper.Nodes[0];

                    }
                    else
                    {
                        oCurrentTreeNode.Nodes.Add(oSPQueryTreeNode);
                        oCurrentTreeNode = oSPQueryTreeNode;
                    }
                    // Only UNIQIDs longer than 10 characters are registered, so the placeholder
                    // "0" and the empty string never enter the map.
                    if (oSPQueryTreeNode.QueryNode.UNIQID.Length > 10)
                    {
                        this._oItemTreeNodeDictionary.Add(oSPQueryTreeNode.QueryNode.UNIQID, oSPQueryTreeNode);
                    }
                }
            }
            else
            {
                SPQueryNode[] oQueryNodeArray = oRelTreeNodeList.ToArray();

                int x = 0, i = 0;
                bool IsFound = false;

                // A later chain starts at the node registered under its first UniqID.
                // GetOrderedRelations ensures that this source was reached by an earlier relation.
                oSPQueryTreeNode = this._oItemTreeNodeDictionary[oQueryNodeArray[0].UNIQID] as SPQueryTreeNode;
                // The chain's first node is not added again, so its invert flag is carried over to
                // the existing node instead.
                if (oQueryNodeArray[0].bInvert)
                {
                    oSPQueryTreeNode.QueryNode.bInvert = true;
                }

                // For the same reason a filter on the first node is moved to the second node,
                // which is added.
                if (oQueryNodeArray[0].FilteredRel != null)
                    oQueryNodeArray[1].FilteredRel = oQueryNodeArray[0].FilteredRel;

                // ISContainFilterRel is true for any non-empty chain, so the chain's remaining
                // nodes are added as a new branch going down from the start node.
                if (ISContainFilterRel(oRelTreeNodeList))
                {
                    oCurrentTreeNode = oSPQueryTreeNode;
                    for (i = 1; i < oQueryNodeArray.Length; i++)
                    {
                        oSPQueryTreeNode = CreateRelTreeNode(oQueryNodeArray[i]);

                        oCurrentTreeNode.Nodes.Add(oSPQueryTreeNode);
                        oCurrentTreeNode = oSPQueryTreeNode;
                        // The ContainsKey guard keeps the first node registered for a UniqID when
                        // an item is reached by more than one relation.
                        if (oSPQueryTreeNode.QueryNode.UNIQID.Length > 10 && !this._oItemTreeNodeDictionary.ContainsKey(oSPQueryTreeNode.QueryNode.UNIQID))
                        {
                            this._oItemTreeNodeDictionary.Add(oSPQueryTreeNode.QueryNode.UNIQID, oSPQueryTreeNode);
                        }

                    }
                }
                else
                {

                    for (x = 1; x <= oQueryNodeArray.Length; x++)
                    {
                        IsFound = false;
                        foreach (SPQueryTreeNode oSPQueryTreeNodeChild in oSPQueryTreeNode.Nodes)
                        {
                            if (oSPQueryTreeNodeChild.QueryNode.ENTITY.Equals(oQueryNodeArray[x].ENTITY) &&
                                oSPQueryTreeNodeChild.QueryNode.REL_NUMBER.Equals(oQueryNodeArray[x].REL_NUMBER) && oQueryNodeArray[x].UNIQID == "0")
                            {
                                oSPQueryTreeNode = oSPQueryTreeNodeChild;
                                if (oQueryNodeArray[x].FilteredRel != null)
                                {
                                    oSPQueryTreeNode.QueryNode.FilteredRel = oQueryNodeArray[x].FilteredRel;
                                }
                                IsFound = true;
                                break;
                            }
                        }
                        if (!IsFound)
                        {
                            i = x;
                            break;
                        }
                    }

                    oCurrentTreeNode = oSPQueryTreeNode;
                    for (int x1 = i; x1 < oQueryNodeArray.Length; x1++)
                    {
                        oSPQueryTreeNode = CreateRelTreeNode(oQueryNodeArray[x1]);

                        oCurrentTreeNode.Nodes.Add(oSPQueryTreeNode);
                        oCurrentTreeNode = oSPQueryTreeNode;
                        if (oSPQueryTreeNode.QueryNode.UNIQID.Length > 10 && !this._oItemTreeNodeDictionary.ContainsKey(oSPQueryTreeNode.QueryNode.UNIQID))
                        {
                            this._oItemTreeNodeDictionary.Add(oSPQueryTreeNode.QueryNode.UNIQID, oSPQueryTreeNode);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// apply Attributes to tree node for trecoding
        /// </summary>
        /// <param name="oRelTreeNodeList"></param>
        void ApplyAttributesToQuery(ObservableCollection<SPQueryNode> oRelTreeNodeList)
        {
            TreeNode selectedTreeNode = null;

            TreeNode[] foundTreeNodes = null;

            SPQueryTreeNode oSPQueryTreeNode = null;

            int i = 1;

            // Without a tree there is nothing to attach to.
            if (this._oTreeHelper == null)
            {
                return;
            }

            // Every hop of an attribute path becomes a LEFT JOIN, so item rows without a related
            // row still appear, with nulls in those columns.
            foreach (SPQueryNode item in oRelTreeNodeList)
            {
                item.METOD = "L";
            }

            SPQueryNode[] oQueryNodeArray = oRelTreeNodeList.ToArray();
            // The chain's first UniqID must be in the map; it is the item the attribute belongs
            // to.
            selectedTreeNode = _oItemTreeNodeDictionary[oQueryNodeArray[0].UNIQID];

            bool isCreated = false;
            do
            {
                foundTreeNodes = new TreeNode[0];

                // The search continues only while i is inside the chain and the node has both an
                // entity and a relation number. Nodes without a REL_NUMBER never match, so they
                // are always created.
                if (i <= oQueryNodeArray.Length - 1
                    && !string.IsNullOrEmpty(oQueryNodeArray[i].ENTITY)
                    && !string.IsNullOrEmpty(oQueryNodeArray[i].REL_NUMBER))
                    foundTreeNodes = selectedTreeNode.Nodes.Find(oQueryNodeArray[i].ENTITY + "_" + oQueryNodeArray[i].REL_NUMBER, false);

                if (foundTreeNodes.Length == 0)
                {
                    oSPQueryTreeNode = selectedTreeNode as SPQueryTreeNode;
                    // When the whole chain matched, i is one past the end. Stepping back lets the
                    // last chain node's attributes merge into the matched tree node; for example,
                    // a chain of 3 nodes that fully matched gives i = 3, which becomes 2.
                    if (oQueryNodeArray.Length == i)
                    {
                        i--;
                    }

                    // Attributes merge into the current tree node only when it has the chain
                    // node's entity and the chain node is not flagged bInRelation; otherwise the
                    // rest of the chain is created.
                    if (oSPQueryTreeNode.QueryNode.ENTITY.Equals(oQueryNodeArray[i].ENTITY)
                        && !string.IsNullOrEmpty(oQueryNodeArray[i].ENTITY)
                        && oQueryNodeArray[i].bInRelation.Equals(false))
                    {
                        if (oQueryNodeArray[i].SPAttributs != null)
                        {
                            foreach (SPAttribut item in oQueryNodeArray[i].SPAttributs)
                            {
                                if ((QueryModeProperty == QueryMode.EditMode))
                                {
                                    if (item.ATTRIBUTIONTYPE.StartsWith("E") || item.ATTRIBUTIONTYPE.StartsWith("C") || item.ATTRIBUTIONTYPE.StartsWith("L"))
                                    {
                                        // When merging in EditMode, the raw value of a code list
                                        // or lookup is read from the parent of the node that
                                        // receives the attribute.
                                        item.EMSORCETABLE = (selectedTreeNode.Parent as SPQueryTreeNode).QueryNode.ENTITY_NAME + (selectedTreeNode.Parent as SPQueryTreeNode).QueryNode.SEQUENCE_NUMBER;
                                    }
                                }
                                oSPQueryTreeNode.QueryNode.SPAttributs.Add(item);
                            }
                        }
                        isCreated = true;
                    }
                    else
                    {
                        // From position i onward, each chain node becomes a child of the previous
                        // one. Its attributes travel inside its SPQueryNode. In EditMode each gets
                        // EMSORCETABLE set to the alias of the node it is hung under.
                        for (int x1 = i; x1 <= oQueryNodeArray.Length - 1; x1++)
                        {
                            oSPQueryTreeNode = CreateRelTreeNode(oQueryNodeArray[x1]);

                            if ((QueryModeProperty == QueryMode.EditMode))
                            {
                                foreach (SPAttribut item in oSPQueryTreeNode.QueryNode.SPAttributs)
                                {

                                    if (item.ATTRIBUTIONTYPE.StartsWith("E") || item.ATTRIBUTIONTYPE.StartsWith("C") || item.ATTRIBUTIONTYPE.StartsWith("L"))
                                    {
                                        item.EMSORCETABLE = (selectedTreeNode as SPQueryTreeNode).QueryNode.ENTITY_NAME + (selectedTreeNode as SPQueryTreeNode).QueryNode.SEQUENCE_NUMBER;
                                    }
                                }
                            }
                            selectedTreeNode.Nodes.Add(oSPQueryTreeNode);
                            selectedTreeNode = oSPQueryTreeNode;
                            isCreated = true;

                        }
                    }
                }
                else
                {
                    // A matching child was found, so the search goes one level down and compares
                    // the next chain node.
                    selectedTreeNode = foundTreeNodes[0];
                    i++;
                }
            } while (!isCreated);
        }

        /// <summary>
        /// Get all SPQueryTreeNode in the Tree.
        /// </summary>
        /// <param name="oNode"></param>
        void GetAllQueryNodes(TreeNode oNode)
        {
            // Appends to an existing list, so callers set _AllTreeNodes to null first to avoid
            // listing nodes twice.
            if (_AllTreeNodes == null)
            {
                _AllTreeNodes = new ObservableCollection<TreeNode>();
            }
            // Pre-order: each node comes before its children, which the join text relies on
            // because a join must follow its parent's table.
            _AllTreeNodes.Add(oNode);
            foreach (TreeNode oChildNode in oNode.Nodes)
            {
                GetAllQueryNodes(oChildNode);
            }

        }

        /// <summary>
        /// Builds the ON condition between a parent and its child from the child's RelationInfo,
        /// then adds any filter condition that belongs to this pair.
        /// </summary>
        private string CreateRelationString(SPQueryNode oSourceQueryNode, SPQueryNode oDestQueryNode)
        {
            String s1Item = "";
            String s2Item = "";

            string ResultString = "";
            string[] strSourcePaths;
            string[] strDestPaths;

            String s1 = OracleTableLength.ToORALength(oSourceQueryNode.ENTITY_NAME + oSourceQueryNode.SEQUENCE_NUMBER);
            String s2 = OracleTableLength.ToORALength(oDestQueryNode.ENTITY_NAME + oDestQueryNode.SEQUENCE_NUMBER);

            // When the parent is the relation's source entity, the parent takes the source
            // columns, unless both nodes are inverted, which swaps them. Otherwise the parent
            // takes the destination columns.
            if (oDestQueryNode.RelationInfo.SOURCE_ENTITY.Equals(oSourceQueryNode.ENTITY))
            {
                if (oSourceQueryNode.bInvert && oDestQueryNode.bInvert)
                {
                    s1Item = DataPileHelper.Instance.GetAttrNameByCorAtt(oDestQueryNode.RelationInfo.DEST_CORATT);
                    s2Item = DataPileHelper.Instance.GetAttrNameByCorAtt(oDestQueryNode.RelationInfo.SOURCE_CORATT);
                }
                else
                {
                    s1Item = DataPileHelper.Instance.GetAttrNameByCorAtt(oDestQueryNode.RelationInfo.SOURCE_CORATT);
                    s2Item = DataPileHelper.Instance.GetAttrNameByCorAtt(oDestQueryNode.RelationInfo.DEST_CORATT);
                }
            }
            else
            {
                s2Item = DataPileHelper.Instance.GetAttrNameByCorAtt(oDestQueryNode.RelationInfo.SOURCE_CORATT);
                s1Item = DataPileHelper.Instance.GetAttrNameByCorAtt(oDestQueryNode.RelationInfo.DEST_CORATT);
            }

            // The last character of each column list is dropped before splitting. The two lists
            // are then paired by position; for example, "A,B," and "X,Y," give "P.A = C.X AND P.B
            // = C.Y".
            strSourcePaths = (s1Item.Substring(0, s1Item.Length - 1)).Split(',');
            strDestPaths = (s2Item.Substring(0, s2Item.Length - 1)).Split(',');

            for (int i = 0; i <= strSourcePaths.Length - 1; i++)
            {
                ResultString = ResultString + s1 + "." + strSourcePaths[i] + " = " + s2 + "." + strDestPaths[i];
                if (i < strSourcePaths.Length - 1)
                {
                    ResultString += " AND ";
                }

            }
            // A filter on the child is applied only when the parent and child are the two ends of
            // the filtered relation, in either direction.
            if (oDestQueryNode.FilteredRel != null)
            {
                //Filter in die Beziehungen
                String filterSourceEntity = oDestQueryNode.FilteredRel.Relationship.SOURCE_ENTITY;
                String filterDestEntity = oDestQueryNode.FilteredRel.Relationship.DEST_ENTITY;

                if ((oDestQueryNode.ENTITY.Equals(filterDestEntity) && oSourceQueryNode.ENTITY.Equals(filterSourceEntity)) ||
                   (oDestQueryNode.ENTITY.Equals(filterSourceEntity) && oSourceQueryNode.ENTITY.Equals(filterDestEntity)))
                {

                    // A numeric value is compared as is. Any other value compares UPPER of the
                    // column, and the value is appended exactly as stored, so it must carry its
                    // own quoting.
                    if (StringHelper.IsNumeric(oDestQueryNode.FilteredRel.AttributeValue))
                    {

                        ResultString = ResultString + " AND ";

                        // The filter column belongs to the child for a self-relation, to the
                        // parent when the parent's entity is the filtered item, and to the child
                        // in all other cases.
                        if (oSourceQueryNode.ENTITY.Equals(oDestQueryNode.ENTITY))
                        {
                            ResultString = ResultString + s2 + ".";
                        }
                        else
                            if (oSourceQueryNode.ENTITY.Equals(oDestQueryNode.FilteredRel.ItemID))
                        {
                            ResultString = ResultString + s1 + ".";
                        }
                        else ResultString = ResultString + s2 + ".";

                        ResultString = ResultString +
                            DataPileHelper.Instance.GetAttributeNameByID(oDestQueryNode.FilteredRel.AttributeID).Replace(",", "") +
                              oDestQueryNode.FilteredRel.Operand + oDestQueryNode.FilteredRel.AttributeValue;
                    }
                    else
                    {
                        ResultString = ResultString + " AND  UPPER(";

                        if (oSourceQueryNode.ENTITY.Equals(oDestQueryNode.ENTITY))
                        {
                            ResultString = ResultString + s2 + ".";
                        }
                        else
                            if (oSourceQueryNode.ENTITY.Equals(oDestQueryNode.FilteredRel.ItemID))
                        {
                            ResultString = ResultString + s1 + ".";
                        }
                        else ResultString = ResultString + s2 + ".";

                        ResultString = ResultString +
                            DataPileHelper.Instance.GetAttributeNameByID(oDestQueryNode.FilteredRel.AttributeID).Replace(",", "") +
                             ")" + oDestQueryNode.FilteredRel.Operand + oDestQueryNode.FilteredRel.AttributeValue;
                    }
                }
            }

            // A filter on the parent follows the same end check. For this filter the child's alias
            // is preferred when the child is the filtered item, and text values are compared with
            // UPPER(RTRIM(column)).
            if (oSourceQueryNode.FilteredRel != null)
            {

                String filterSourceEntity = oSourceQueryNode.FilteredRel.Relationship.SOURCE_ENTITY;
                String filterDestEntity = oSourceQueryNode.FilteredRel.Relationship.DEST_ENTITY;
                if ((oDestQueryNode.ENTITY.Equals(filterDestEntity) && oSourceQueryNode.ENTITY.Equals(filterSourceEntity)) ||
                   (oDestQueryNode.ENTITY.Equals(filterSourceEntity) && oSourceQueryNode.ENTITY.Equals(filterDestEntity)))
                {

                    // The numeric test decides only whether UPPER is applied; the operand and
                    // value are appended unchanged in both cases.
                    if (StringHelper.IsNumeric(oSourceQueryNode.FilteredRel.AttributeValue))
                    {
                        ResultString = ResultString + " AND ";

                        if (oSourceQueryNode.ENTITY.Equals(oDestQueryNode.ENTITY))
                            ResultString = ResultString + s2 + ".";
                        else
                            if (oDestQueryNode.ENTITY.Equals(oSourceQueryNode.FilteredRel.ItemID))
                            ResultString = ResultString + s2 + ".";
                        else ResultString = ResultString + s1 + ".";

                        ResultString = ResultString +
                            DataPileHelper.Instance.GetAttributeNameByID(oSourceQueryNode.FilteredRel.AttributeID).Replace(",", "") +
                              oSourceQueryNode.FilteredRel.Operand + oSourceQueryNode.FilteredRel.AttributeValue;
                    }
                    else
                    {
                        // Text values on this side also have trailing blanks removed from the
                        // column before the comparison.
                        ResultString = ResultString + " AND  UPPER(RTRIM(";

                        if (oSourceQueryNode.ENTITY.Equals(oDestQueryNode.ENTITY))
                            ResultString = ResultString + s2 + ".";
                        else
                            if (oDestQueryNode.ENTITY.Equals(oSourceQueryNode.FilteredRel.ItemID))
                            ResultString = ResultString + s2 + ".";
                        else ResultString = ResultString + s1 + ".";

                        ResultString = ResultString +
                            DataPileHelper.Instance.GetAttributeNameByID(oSourceQueryNode.FilteredRel.AttributeID).Replace(",", "") +
                              "))" + oSourceQueryNode.FilteredRel.Operand + oSourceQueryNode.FilteredRel.AttributeValue;
                    }


                }

            }

            return (ResultString);
        }

        #endregion privateMethods

        private string GetXMLAttributeValue(XmlElement oXmlElement, String sName)
        {
            try
            {
                // A missing attribute gives an empty string, and any exception, for example from a
                // null element, also gives an empty string. Callers therefore treat "" as absent.
                if (oXmlElement.HasAttribute(sName))
                {
                    return oXmlElement.GetAttributeNode(sName).Value;
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception )
            {
                return (string.Empty);
            }
        }

        private bool ISContainFilterRel(ObservableCollection<SPQueryNode> oRelTreeNodeList)
        {
            bool _Return = false;

            // Returns true for any non-null list with at least one node; the nodes' filters are
            // not inspected.
            if (oRelTreeNodeList != null)
            {
                if (oRelTreeNodeList.Count > 0)
                {
                    _Return = true;
                }
            }
            return _Return;
        }

        #region "IDisposable Support"

        /// <summary>
        /// Runs the managed cleanup once and tells the garbage collector to skip finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose all Object in the Class
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            // A second call returns at once, so calling Dispose repeatedly is harmless.
            if (this._alreadyDisposed)
                return;

            if (isDisposing)
            {
                if (_oXmlDefinitionDocument != null)
                    _oXmlDefinitionDocument = null;

                // The TreeView is the only member that is disposed; the document, map and node
                // list are only unreferenced.
                if (_oTreeHelper != null)
                    _oTreeHelper.Dispose();

                if (_oItemTreeNodeDictionary != null)
                    _oItemTreeNodeDictionary = null;

                if (_AllTreeNodes != null)
                    _AllTreeNodes = null;
            }

            this._alreadyDisposed = true;
        }
        #endregion "IDisposable Support"
    }
}

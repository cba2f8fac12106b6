/*
 * Loads query-engine metadata from the database through an ORM session and serves it as cached
 * dictionaries of records, a DataSet of named tables, and ObservableCollections of SP* model
 * objects. Dictionary caches fill lazily when their getter finds them empty. DataSet tables are
 * added by PopulateDataPileSet when a caller finds the table missing. One instance is shared
 * through Instance. It listens to SqlExecuter's ConnectionChanged event, and on each change it
 * builds a new OrmExecuter, empties every cache and reloads the eagerly loaded tables. Many
 * lookups catch exceptions, record the message in mdLastErrorMsg and return null, empty text or
 * partial results, while others let the exception reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using Spi.Core.Locale.Localization;
using Spi.DataModel.EntitiesFramework;
using Spi.DataModel.EntitiesFramework.Core;
using Spi.Shared.DataConnection;

namespace JALVAVEL.QueryEngine
{

    /// <summary>
    /// Every query runs on the Session of the current _OrmExecuter, so members that query the
    /// database need a connection that was up when the executor was last created.
    /// </summary>
    public class DataPileHelper
    {
        #region Fields

        /// <summary>
        /// Entity records keyed by ENTITY_NUMBER. As with the other dictionary caches, an empty
        /// dictionary means "not loaded yet", so a table with no rows is queried again on every
        /// read.
        /// </summary>
        private Dictionary<int, OrmRecord> _entities = new Dictionary<int, OrmRecord>();
        /// <summary>
        /// Attribute records keyed by ATTRIBUTE_NUMBER. Each row carries the name, the datatype
        /// code and dependsonid.
        /// </summary>
        private Dictionary<int, OrmRecord> _attributes = new Dictionary<int, OrmRecord>();
        private Dictionary<string, OrmRecord> _correlAtts = new Dictionary<string, OrmRecord>();
        /// <summary>
        /// Item attribution records keyed by ID. Their ATTRIBUTIONID column is a key into
        /// _uniqueAtts.
        /// </summary>
        private Dictionary<int, OrmRecord> _itemAttributions = new Dictionary<int, OrmRecord>();
        /// <summary>
        /// Item records keyed by ID, with NAME, Description, SOURCETABLE (an entity number) and
        /// Display.
        /// </summary>
        private Dictionary<int, OrmRecord> _items = new Dictionary<int, OrmRecord>();
        /// <summary>
        /// Unique attribute records keyed by ID. That ID is the attribution id used by item
        /// attributions and GetAttributeDataType.
        /// </summary>
        private Dictionary<int, OrmRecord> _uniqueAtts = new Dictionary<int, OrmRecord>();
        /// <summary>
        /// Filtered relationship records keyed by ID as text, matching the path pieces that
        /// GetSourceTable receives after a leading '-'.
        /// </summary>
        private Dictionary<string, OrmRecord> _filteredRelationship = new Dictionary<string, OrmRecord>();
        /// <summary>
        /// Relationships grouped by (source entity, destination entity). Several relationships can
        /// share a pair, so each key holds a list in the order rows were read.
        /// </summary>
        private Dictionary<Tuple<int, int>, List<SPRelation>> _relationshipsBySourceDest = new Dictionary<Tuple<int, int>, List<SPRelation>>();
        /// <summary>
        /// Relationships keyed by REL_NUMBER. It is filled in the same pass as
        /// _relationshipsBySourceDest.
        /// </summary>
        private Dictionary<int, SPRelation> _relationshipsByRel = new Dictionary<int, SPRelation>();
        /// <summary>
        /// Lookup-table rows from the joined query in GetLookupTable, keyed by the LookUpTables ID.
        /// </summary>
        private Dictionary<int, OrmRecord> _lookupDictionary = new Dictionary<int, OrmRecord>();
        /// <summary>
        /// Marked volatile so the unlocked null check in Instance sees a fully built object.
        /// </summary>
        private static volatile DataPileHelper _instance;
        #endregion

        #region Constructor

        /// <summary>
        /// Null until a connection is seen; it is replaced on every connection change.
        /// </summary>
        OrmExecuter _OrmExecuter;

        /// <summary>
        /// The constructor is private, so the only instance is created through Instance. If the
        /// connection is down at construction time, nothing loads until ConnectionChanged fires. If
        /// creating the OrmExecuter fails, the error is kept in mdLastErrorMsg and InitDataPileSet
        /// does nothing.
        /// </summary>
        private DataPileHelper()
        {
            // The DataSet is created first, so Tables lookups by name work even when nothing
            // loads.
            mdSPDataSet = new DataSet();
            // The handler is attached before the connection state is checked, so an instance
            // created while disconnected still loads once a connection arrives.
            SqlExecuter.Instance.ConnectionChanged += Instance_ConnectionChanged;
            if (SqlExecuter.Instance.ConnectionInfo != null &&
                SqlExecuter.Instance.Connected)
            {
                try
                {
                    _OrmExecuter = new OrmExecuter();
                }
                catch (Exception ex)
                {
                    mdLastErrorMsg = ex.Message;
                }
                InitDataPileSet();
            }
        }

        #endregion
        #region Data Properties

        /// <summary>
        /// Holds tables named after GetCommandQuery cases (SOURCEDESTOBJECTRELS, CODELISTS,
        /// RELATIONSHIPS, template_query_definition), each added at most once.
        /// </summary>
        public DataSet mdSPDataSet { get; set; }

        /// <summary>
        /// Message of the last caught exception. Nothing here resets it when a later call succeeds,
        /// so it can describe an older failure.
        /// </summary>
        public string mdLastErrorMsg { get; set; }

        #endregion


        #region Clear Buffer

        /// <summary>
        /// A fresh empty DataSet always follows, so table lookups by name stay non-null-safe. The
        /// cached item list and the dictionary caches are reset so their getters read them again.
        /// </summary>
        public void ClearBuffer()
        {
            if (mdSPDataSet != null)
            {
                mdSPDataSet.Clear();
                mdSPDataSet = null;
            }
            mdSPDataSet = new DataSet();
            // Setting the list to null makes GetItemsList build it again from the reloaded Items.
            _oSPItems = null;
            _entities.Clear();
            _attributes.Clear();
            _items.Clear();
            _itemAttributions.Clear();
            _uniqueAtts.Clear();
            _relationshipsBySourceDest.Clear();
            _relationshipsByRel.Clear();
            _filteredRelationship.Clear();
            _lookupDictionary.Clear();
        }

        #endregion

        #region DataSet Initializer

        /// <summary>
        /// Only the SOURCEDESTOBJECTRELS and CODELISTS tables and the lookup dictionary load
        /// eagerly; every other cache waits for its first read.
        /// </summary>
        private void InitDataPileSet()
        {
            if (_OrmExecuter != null)
            {
                // Set up all data specific to the query engine.
                PopulateDataPileSet("SOURCEDESTOBJECTRELS");
                PopulateDataPileSet("CODELISTS");
                PopulateDataPileLookup();
            }
        }

        /// <summary>
        /// One pass over the RELATIONSHIPS query fills both relationship dictionaries. Rows 10
        /// (3→4) and 11 (3→4) give _relationshipsByRel keys 10 and 11 and
        /// _relationshipsBySourceDest[(3,4)] = [10, 11]. If a row throws partway, both dictionaries
        /// stay partly filled and are not reloaded while non-empty.
        /// </summary>
        private void MakeRelationsCollection()
        {
            // Building each relation reads Entities and UniqueAtts through Instance, so the first
            // relationship load also loads those caches.
            PopulateDataPileDictionary("RELATIONSHIPS", "REL_NUMBER", (key, value) =>
            {
                SPRelation spRelation = MakeRelationFromRow(value);
                // The key is ordered (source, destination), so a relation 4→3 is stored under a
                // different key than 3→4.
                Tuple<int, int> dictKey =
                    new Tuple<int, int>(Convert.ToInt32(spRelation.SOURCE_ENTITY),
                        Convert.ToInt32(spRelation.DEST_ENTITY));

                // Add throws on a repeated rel_number, ending the load.
                _relationshipsByRel.Add(Convert.ToInt32(key), spRelation);

                if (_relationshipsBySourceDest.ContainsKey(dictKey))
                {
                    _relationshipsBySourceDest[dictKey].Add(spRelation);
                }
                else 
                {
                    _relationshipsBySourceDest.Add(dictKey, new List<SPRelation>() {spRelation});
                }

                return true;
            });
        }


        private Dictionary<Tuple<int, int>, List<SPRelation>> RelationshipsBySourceDest
        {
            get
            {
                // Either getter triggers the shared load when its own dictionary is empty, and the
                // load fills both.
                if (_relationshipsBySourceDest.Count == 0)
                {
                    MakeRelationsCollection();
                }
                return _relationshipsBySourceDest;
            }
        }

        private Dictionary<int, SPRelation> RelationshipsByRel
        {
            get
            {
                if (_relationshipsByRel.Count == 0)
                {
                    MakeRelationsCollection();
                }
                return _relationshipsByRel;
            }
        }

        /// <summary>
        /// SOURCE_CORATT and DEST_CORATT are comma-separated attribute numbers, possibly with a
        /// trailing comma. For "5,7," the empty piece is skipped, giving {5,7}. An empty or null
        /// column, from a relationship without correlated attributes, gives no attributes.
        /// </summary>
        private SPRelation MakeRelationFromRow(OrmRecord value)
        {
            SPRelation spRelation = new SPRelation();
            // Column names match the aliases in the RELATIONSHIPS raw query, where source_coratt
            // and dest_coratt hold the attribute list of the joined correlatts row.
            spRelation.REL_NUMBER = value["rel_number"].ToString();
            spRelation.SOURCE_ENTITY = value["source_entity"].ToString();
            spRelation.DEST_ENTITY = value["dest_entity"].ToString();
            spRelation.SOURCE_CORATT = value["Source_coratt"].ToString();

            HashSet<int> SourceAttributes = new HashSet<int>();
            foreach (string sourceCorAttID in spRelation.SOURCE_CORATT.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                SourceAttributes.Add(Convert.ToInt32(sourceCorAttID));
            }

            spRelation.DEST_CORATT = value["dest_coratt"].ToString();
            HashSet<int> DestAttributes = new HashSet<int>();
            foreach (string destCorAttID in spRelation.DEST_CORATT.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                DestAttributes.Add(Convert.ToInt32(destCorAttID));
            }

            // Names are resolved through Instance, which is this object once construction has
            // finished.
            spRelation.SOURCE_ENTITY_NAME = Instance.GetEntityName(spRelation.SOURCE_ENTITY);
            spRelation.DEST_ENTITY_NAME = Instance.GetEntityName(spRelation.DEST_ENTITY);
            // GetAttrNameByCorAtt returns null for empty input, hence the ?? "". Its trailing
            // comma leaves an empty piece that RemoveEmptyEntries drops. For "5,7," the names text
            // "n5,n7," becomes {n5, n7}.
            spRelation.SOURCE_CORATT_NAMES = (Instance.GetAttrNameByCorAtt(spRelation.SOURCE_CORATT) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            spRelation.DEST_CORATT_NAMES = (Instance.GetAttrNameByCorAtt(spRelation.DEST_CORATT) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // The attribute sets are compared by number in GetLookUpTableRelationEx to pick a
            // relation.
            spRelation.DestAttributes = DestAttributes;
            spRelation.SourceAttributes = SourceAttributes;
            return spRelation;
        }

        private Dictionary<string, OrmRecord> FilteredRelationship
        {
            get
            {
                if (_filteredRelationship.Count == 0)
                {
                    // Keys are stored as text so path pieces can be looked up without parsing.
                    PopulateDataPileDictionary("FILTEREDRELATIONSHIP", "ID", (key, value) =>
                    {
                        _filteredRelationship.Add(key.ToString(), value);
                        return true;
                    });
                }
                return _filteredRelationship;
            }
        }

        public Dictionary<int, OrmRecord> UniqueAtts { get
        {
            // The key is the unique-attribute ID, which other members treat as the attribution id.
            // The attribute number is a separate column.
            if (_uniqueAtts.Count == 0)
            {
                PopulateDataPileDictionary("UNIQUEATTS", "ID", (key, value) =>
                {
                    _uniqueAtts.Add(Convert.ToInt32(key), value);
                    return true;
                });
            }
            return _uniqueAtts;
        }
        }

        public Dictionary<int, OrmRecord> Entities { get {

            
            
            // Each entity row carries primarykey, a comma list of attribute numbers that
            // GetEntityIndexList splits.
            if (_entities.Count == 0)
            {
                PopulateDataPileDictionary("ENTITIES", "ENTITY_NUMBER", (key, value) =>
                {
                    _entities.Add(Convert.ToInt32(key), value);
                    return true;
                });
            }
            return _entities;
        }
        }

        public Dictionary<int, OrmRecord> Items {
            get {
                if (_items.Count == 0)
                {
                    PopulateDataPileDictionary("ITEM", "ID", (key, value) =>
                    {
                        _items.Add(Convert.ToInt32(key), value);
                        return true;
                    });
                }
                return _items;
            }
        }

        public Dictionary<int, OrmRecord> Attributes { get
        {
            if (_attributes.Count == 0)
            {
                // Attribute rows are fetched with dependsonid, which GetDependentAttID returns as
                // stored.
                PopulateDataPileDictionary("ATTRIBUTES", "ATTRIBUTE_NUMBER", (key, value) =>
                {
                    _attributes.Add(Convert.ToInt32(key), value);
                    return true;
                });
                
            }
            return _attributes;
        }}

        private OrmRecord GetLookupTableById(int key)
        {
            OrmRecord lookupRecord = null;
            // This ensures the lookup dictionary is loaded; an id that is not present gives null.
            PopulateDataPileLookup();
            if (_lookupDictionary.ContainsKey(key))
            {
                _lookupDictionary.TryGetValue(key, out lookupRecord);
            }
            return lookupRecord;
        }

        private void PopulateDataPileLookup()
        {
            // If the load fails or returns nothing, the dictionary stays empty and the query runs
            // again on the next call.
            if (_lookupDictionary.Count == 0)
            {
                GetLookupTable();
            }
        }

        private void GetLookupTable()
        {
            StringBuilder lookupQuery = new StringBuilder();
            // Each lookup table is joined to its entity and to that entity's identifying attribute
            // (Entity_Iden_Atts), giving one row per lookup table with the entity's primary-key
            // list, name and number, and the identifying attribute's number and name.
            lookupQuery.Append("SELECT E.Primarykey AS Primarykey,E.Entity_Name AS EntityName,E.entity_number AS EntityNumber,A.attribute_number AS attribute_number,A.Attribute_Name AS AttributeName,LUT.AppSchema AS AppSchema, LUT.ID AS LutId, ");
            lookupQuery.Append("LUT.DisplayUsage AS DisplayUsage ");
            lookupQuery.Append(" FROM Entities E INNER JOIN LookUpTables LUT ON " + " LUT.Entity_Number = E.Entity_Number");
            lookupQuery.Append(" INNER JOIN " + " Attributes A ON " + " E.Entity_Iden_Atts = A.Attribute_Number");
            
            try
            {
                var lookupTables = OrmCommandRawHelper.Raw(_OrmExecuter.Session, lookupQuery.ToString());
                if (lookupTables != null)
                {
                    foreach (OrmRecord row in lookupTables)
                    {
                        var value = row["LutId"];
                        // A repeated LutId makes Add throw into the catch, leaving the dictionary
                        // partly filled with the message recorded.
                        _lookupDictionary.Add(Convert.ToInt32(value), row);
                    }
                    lookupTables.Dispose();
                }
            }
            catch(Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
        }
        public Dictionary<int, OrmRecord> ItemAttributions {

            get
            {
                if (_itemAttributions.Count == 0)
                {
                    PopulateDataPileDictionary("ITEMATTRIBUTIONS", "ID", (key, value) =>
                    {
                        _itemAttributions.Add(Convert.ToInt32(key), value);
                        return true;
                    });
                }
                return _itemAttributions;
            }


        }

        /// <summary>
        /// Every row is handed to the callback with the value of keyName. The dictionary callbacks
        /// use Add, so a duplicate key throws out of the getter and leaves the cache partly filled;
        /// the command is disposed either way.
        /// </summary>
        private void PopulateDataPileDictionary(string tableName, string keyName, Func<object, OrmRecord, bool> addToDictionary)
        {
            // GetCommandQuery returns null for a name it does not know, and then nothing is
            // loaded.
            IOrmCommandEnumerable tbl_data = GetCommandQuery(tableName);
            if (tbl_data != null)
            {
                try
                {
                    foreach (OrmRecord row in tbl_data)
                    {
                        var value = row[keyName];
                        addToDictionary(value, row);
                    }
                }
                finally
                {
                    tbl_data.Dispose();
                }
            }
        }

        #endregion

        #region DataSet Helpers

        /// <summary>
        /// A query that returns no rows adds no table. Callers then see the table as still missing
        /// and query again on every call.
        /// </summary>
        private void PopulateDataPileSet(string sName)
        {
            // The query result is copied into a DataTable, then the command is disposed.
            IOrmCommandEnumerable tbl_data = GetCommandQuery(sName);
        if (tbl_data != null)
		{
            DataTable tb = tbl_data.GetDataTable();
            if (tb.Rows.Count == 0)
            {
                tbl_data.Dispose();
                return;
            }
            // Turning off case sensitivity makes the string filters used with Select, such as "ID
            // ='5'", compare text without regard to case.
            tb.CaseSensitive = false;
            // The table is named after the query name, so callers find it with Tables[sName].
            tb.TableName = sName;
            // If a table of that name already exists, the new one is discarded and the existing
            // one kept.
            if (!mdSPDataSet.Tables.Contains(sName))
            {
                // Adding to the table collection happens under syncObject.
                lock (syncObject)
                {
                    mdSPDataSet.Tables.Add(tb);
                }
            }
            tbl_data.Dispose();
		}
        }

        private IOrmCommandEnumerable GetCommandQuery(string sName)
        {
            IOrmCommandEnumerable tbl_data = null;
            // Each supported name maps to one ORM query. Any name not listed leaves the result
            // null.
            switch (sName)
            {
                case "template_query_definition":
                    // Only definitions with an id above 20000 are read, ordered by
                    // template_query_name.
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session,
                            x => x.template_query_definition).Where(x => x.template_query_definition_id > 20000, true).OrderBy(
                                x => x.template_query_name, true);
                    break;
                case "ENTITIES":
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session, x => x.ENTITIES).Select(
                        x => x.ENTITY_NUMBER, x => x.ENTITY_NAME, x => x.primarykey);
                    break;
                case "ATTRIBUTES":
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session, x => x.ATTRIBUTES).Select(
                            x => x.attribute_number, x => x.attribute_name, x => x.ATTRIBUTE_DATATYPE, x => x.dependsonid);
                    break;
                case "ITEM":
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session, x => x.ITEM).Select(x => x.ID, x => x.NAME,
                            x => x.Description, x => x.SOURCETABLE, x => x.Display).OrderBy(x => x.NAME, true);
                    break;
                case "ITEMATTRIBUTIONS":
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session, x => x.ITEMATTRIBUTIONS).Select(x => x.ID,
                            x => x.ITEMID, x => x.READONLYMASK, x => x.ATTRIBUTIONID, x => x.Name, x => x.PATH,
                            x => x.DISPLAYNAME).OrderBy(x => x.DISPLAYNAME, true);
                    break;
                case "SOURCEDESTOBJECTRELS":
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session, x => x.SOURCEDESTOBJECTRELS)
                            .Select(x => x.ID, x => x.NAME, x => x.PARENTITEMID, x => x.CHILDITEMID, x => x.DISPLAYNAME,
                                x => x.PATH, x => x.rel_type)
                            .OrderBy(x => x.NAME, true);
                    break;
                case "RELATIONSHIPS":
                    // Both correlatts joins are left joins, so a relationship with no correlated
                    // attributes still appears, with null attribute lists.
                    tbl_data =
                        OrmCommandRawHelper.Raw(_OrmExecuter.Session,
                            "select relationships.rel_number, relationships.rel_type, relationships.source_entity, relationships.dest_entity, sourcecoratts.attributes source_coratt, destcoratts.attributes dest_coratt from relationships left join correlatts sourcecoratts on relationships.source_coratt = sourcecoratts.correlatt_number left join correlatts destcoratts on relationships.dest_coratt = destcoratts .correlatt_number ");
                    break;
                case "CODELISTS":
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session, x => x.CODELISTS).Select(x => x.codelist_number,
                            x => x.codelist_index, x => x.codelist_text);
                    break;
                case "UNIQUEATTS":
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session, x => x.UNIQUEATTS).Select(x => x.ID,
                            x => x.entity_number, x => x.attribute_number, x => x.category, x => x.unique_name);
                    break;
                case "CORRELATTS":
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session, x => x.CORRELATTS).Select(x => x.CORRELATT_NUMBER, x => x.ATTRIBUTES);
                    break;
                case "FILTEREDRELATIONSHIP":
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session, x => x.FILTEREDRELATIONSHIP);
                    break;
                case "LOOKUPTABLES":
                    tbl_data =
                        OrmCommandQueryHelper.From(_OrmExecuter.Session, x => x.LOOKUPTABLES);
                    break;

            }
            return tbl_data;
        }
 
        #endregion

        /// <summary>
        /// A connection change discards the cached DataSet, item list and dictionary caches, then
        /// reloads.
        /// </summary>
        private void Instance_ConnectionChanged()
        {
            try
            {
                _OrmExecuter = new OrmExecuter();
                ClearBuffer();
                InitDataPileSet();
            }
            catch
            {
            }

        }

        #region General Helpers

        /// <summary>
        /// An unknown id raises KeyNotFoundException in the dictionary lookup, which is caught
        /// here, so the result is null with the message recorded.
        /// </summary>
        public OrmRecord GetFilterRelByID(string sID)
        {
            try
            {
                return FilteredRelationship[sID];
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Same result as GetLookUpTableRelationEx.
        /// </summary>
        public SPRelation GetLookupTableRelationObj(int attributionId, int entityId, int lookupEntityNumber)
        {
            return GetLookUpTableRelationEx(attributionId, entityId, lookupEntityNumber);
        }

        /// <summary>
        /// The attribution id is mapped to its attribute number through UniqueAtts. Relations from
        /// the lookup entity to the given entity are then searched for the first whose destination
        /// attributes include that number. With attribution 42 → attribute 7 and relations (12,30)
        /// = [A dest {5}, B dest {7,9}], the result is B. The reverse pair (30,12) is not searched.
        /// </summary>
        public SPRelation GetLookUpTableRelationEx(int attributionId, int entityId, int lookupEntityNumber)
        {

            // An attribution id missing from UniqueAtts throws KeyNotFoundException to the caller.
            int attributeNumber = Convert.ToInt32(UniqueAtts[attributionId]["attribute_number"]);
            Tuple<int, int> relationKey = new Tuple<int, int>(lookupEntityNumber, entityId);
            if (RelationshipsBySourceDest.ContainsKey(relationKey))
            {
                var spRelation = RelationshipsBySourceDest[relationKey].FirstOrDefault(rel => rel.DestAttributes.Contains(attributeNumber));

                if (spRelation != null)
                {
                    return spRelation;
                }
            }
            return null;
        }

        public SPRelation GetLookUpTableRelation(SPAttribut oSPAttribut)
        {
            // EntityID and LUTEntityNumber must hold numeric text. LUTEntityNumber is set by
            // UpdateCodeListsInfo or GetCodeLists.
            return GetLookUpTableRelationEx(oSPAttribut.ATTRIBUTIONID, 
                Convert.ToInt32(oSPAttribut.EntityID),
                Convert.ToInt32(oSPAttribut.LUTEntityNumber));
        }

        public OrmRecord GetLookUpTableByID(string sID)
        {
            // Non-numeric text throws FormatException to the caller rather than returning null.
            return GetLookupTableById(Convert.ToInt32(sID));
        }

        /// <summary>
        /// Each call builds a new SPItem with a fresh ItemUniqID (a GUID as 32 hex digits), so two
        /// calls for the same item give different uniq ids. entity_iden_att is not filled here. An
        /// unknown id returns null.
        /// </summary>
        public SPItem GetItemByID(int sID)
        {
            SPItem oSPItem = null;
            try
            {
                OrmRecord item = Items[sID];
                oSPItem = new SPItem();
                oSPItem.ItemID = item["ID"].ToString();
                oSPItem.ItemUniqID = Guid.NewGuid().ToString("N");
                oSPItem.Name = item["NAME"].ToString();
                oSPItem.Description = item["Description"].ToString();
                oSPItem.EntityID = item["SOURCETABLE"].ToString();
                oSPItem.display = item["display"].ToString();
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
            return oSPItem;
        }


        public SPItem GetItemByName(string sName)
        {
            SPItem oSPItem = null;
            try
            {
                // The column index is taken from the first record's schema and used for all
                // records. With no items, ElementAt(0) throws and the method returns null.
                var nameColumn = Items.Values.ElementAt(0).Schema.IndexOf("name");
                // The stored value is compared exactly with sName, and the first match wins. With
                // no match, item is null and the next lines throw into the catch, giving null.
                OrmRecord item = Items.Values.FirstOrDefault(record => record[nameColumn].Equals(sName));
                oSPItem = new SPItem();
                oSPItem.ItemID = item["ID"].ToString();
                oSPItem.ItemUniqID = Guid.NewGuid().ToString("N");
                oSPItem.Name = item["NAME"].ToString();
                oSPItem.Description = item["Description"].ToString();
                oSPItem.EntityID = item["SOURCETABLE"].ToString();
                oSPItem.display = item["display"].ToString();
            }
            catch (Exception ex)
            {
                oSPItem = null;
                mdLastErrorMsg = ex.Message;
            }
            return oSPItem;
        }

        public SPSourceDest GetSourceDestByID(string sID)
        {
            SPSourceDest oSPSourceDest = null;
            try
            {
                // The table may be missing because it was never loaded or because an earlier load
                // returned no rows.
                if (mdSPDataSet.Tables["SOURCEDESTOBJECTRELS"] == null)
                {
                    PopulateDataPileSet("SOURCEDESTOBJECTRELS");
                }
                // If several rows share the ID, the loop keeps the last one. With no row, the
                // result is null.
                DataRow[] row = mdSPDataSet.Tables["SOURCEDESTOBJECTRELS"].Select("ID ='" + sID + "'");

                foreach (DataRow item in row)
                {
                    oSPSourceDest = new SPSourceDest();
                    oSPSourceDest.ID = item["ID"].ToString();
                    oSPSourceDest.NAME = item["NAME"].ToString();
                    oSPSourceDest.PARENTITEMID = item["PARENTITEMID"].ToString();
                    oSPSourceDest.CHILDITEMID = item["CHILDITEMID"].ToString();
                    oSPSourceDest.DISPLAYNAME = item["DISPLAYNAME"].ToString();
                    oSPSourceDest.PATH = item["PATH"].ToString();
                    oSPSourceDest.Rel_Type = item["rel_type"].ToString().Trim();
                }
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
            return oSPSourceDest;
        }

        /// <summary>
        /// With bAbridged set, the four lookups that touch UniqueAtts, Attributes and the
        /// relationship tables are skipped. An unknown id returns null. A failure after the object
        /// is created returns it with the fields set so far.
        /// </summary>
        public SPAttribut GetAttributionByID(int id, bool bAbridged = false)
        {
            SPAttribut oSPAttribut = null;
            try
            {
                OrmRecord item = ItemAttributions[id];
                oSPAttribut = new SPAttribut();
                oSPAttribut.ID = int.Parse(item["ID"].ToString());
                oSPAttribut.ITEMID = int.Parse(item["ITEMID"].ToString());
                // An empty READONLYMASK counts as 0.
                oSPAttribut.ReadOnlyMask = string.IsNullOrEmpty(item["READONLYMASK"].ToString()) ? 0 : int.Parse(item["READONLYMASK"].ToString());
                oSPAttribut.ATTRIBUTIONID = int.Parse(item["ATTRIBUTIONID"].ToString());
                oSPAttribut.NAME = item["Name"].ToString();
                oSPAttribut.PATH = item["PATH"].ToString();
                oSPAttribut.DISPLAYNAME = item["DISPLAYNAME"].ToString();

                if (!bAbridged)
                {
                    oSPAttribut.ATTRIBUTEID = GetAttributeIDByAttributionID(oSPAttribut.ATTRIBUTIONID);
                    oSPAttribut.ATTRIBUTIONTYPE = GetAttributeDataType(Convert.ToInt32(item["ATTRIBUTIONID"]));
                    // UNIQNAME is resolved in two steps: this attribution's ATTRIBUTIONID, then
                    // that unique attribute's unique_name.
                    oSPAttribut.UNIQNAME = GetAttrNameByAttID(oSPAttribut.ID);
                    // The source table comes from the last piece of PATH, as worked out by
                    // GetSourceTable.
                    oSPAttribut.SORCETABLE = GetSourceTable(oSPAttribut.PATH);
                }
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
            return oSPAttribut;
        }

        public SPAttribut GetAttributionByName(string sName, string sItemID)
        {
            SPAttribut oSPAttribut = null;
            try
            {
                var idColumn = ItemAttributions.Values.ElementAt(0).Schema.IndexOf("ITEMID");
                var nameColumn = ItemAttributions.Values.ElementAt(0).Schema.IndexOf("NAME");
                // Both inputs and both compared columns are trimmed, so " 5" matches "5". A null
                // argument throws here and the method returns null.
                sName = sName.Trim();
                sItemID = sItemID.Trim();
                var items = from row in ItemAttributions.Values
                    where row[idColumn].ToString().Trim().Equals(sItemID) && row[nameColumn].ToString().Trim().Equals(sName)
                    select row;
                // If several rows match, the last one is returned.
                foreach (OrmRecord item in items)
                {
                    oSPAttribut = new SPAttribut();
                    oSPAttribut.ID = int.Parse(item["ID"].ToString());
                    oSPAttribut.ITEMID = int.Parse(item["ITEMID"].ToString());
                    oSPAttribut.ReadOnlyMask = string.IsNullOrEmpty(item["READONLYMASK"].ToString()) ? 0 : int.Parse(item["READONLYMASK"].ToString());
                    oSPAttribut.ATTRIBUTIONID = int.Parse(item["ATTRIBUTIONID"].ToString());
                    oSPAttribut.ATTRIBUTIONTYPE = GetAttributeDataType(Convert.ToInt32(item["ATTRIBUTIONID"]));
                    oSPAttribut.NAME = item["Name"].ToString();
                    oSPAttribut.PATH = item["PATH"].ToString();
                    oSPAttribut.UNIQNAME = GetAttrNameByAttID(oSPAttribut.ID);
                    oSPAttribut.SORCETABLE = GetSourceTable(oSPAttribut.PATH);
                    oSPAttribut.DISPLAYNAME = item["DISPLAYNAME"].ToString();
                }
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
            return oSPAttribut;
        }

        public SPRelation GetRelationByID(int sID)
        {
            // An unknown relation number returns null instead of throwing.
            if (RelationshipsByRel.ContainsKey(sID))
            {
                return RelationshipsByRel[sID];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// This reads the RELATIONSHIPS DataSet table, which loads separately from the relationship
        /// dictionaries. It matches the pair in either direction and returns the first matching
        /// row, or null.
        /// </summary>
        public DataRow GetRelationBySorceDest(string sSource, string sDest)
        {
            DataRow oDataRow = null;
            if (mdSPDataSet.Tables["RELATIONSHIPS"] == null)
            {
                // If this query returns no rows, the table stays missing and the Select below
                // throws NullReferenceException to the caller.
                PopulateDataPileSet("RELATIONSHIPS");
            }
            DataRow[] row =
                mdSPDataSet.Tables["RELATIONSHIPS"].Select("(source_entity='" + sSource + "' AND dest_entity='" + sDest +
                                                           "') Or (source_entity='" + sDest +
                                                           "' AND dest_entity='" + sSource + "')");
            if (row != null && row.Count() > 0)
            {
                oDataRow = row[0];
            }

            return oDataRow;
        }

        #endregion

        #region Lists

        /// <summary>
        /// Every read runs the row loop again and returns a new collection. A failure before the
        /// collection exists gives null; a later one gives the items added so far.
        /// </summary>
        public ObservableCollection<SPQuryItem> GetQueryList
        {
            get
            {
                ObservableCollection<SPQuryItem> oSPQuryItems = null;
                try
                {
                    if (mdSPDataSet.Tables["template_query_definition"] == null)
                    {
                        PopulateDataPileSet("template_query_definition");
                    }
                    SPQuryItem oSPQuryItem = null;
                    oSPQuryItems = new ObservableCollection<SPQuryItem>();

                    foreach (DataRow item in mdSPDataSet.Tables["template_query_definition"].Rows)
                    {
                        oSPQuryItem = new SPQuryItem();
                        oSPQuryItem.QueryID = item["template_query_definition_id"].ToString();
                        oSPQuryItem.QueryName = item["template_query_name"].ToString();
                        oSPQuryItems.Add(oSPQuryItem);
                        
                    }

                }
                catch (Exception ex)
                {
                    mdLastErrorMsg = ex.Message;
                }
                return oSPQuryItems;
            }

        }

        /// <summary>
        /// Cached result of GetItemsList. ClearBuffer resets it to null.
        /// </summary>
        private ObservableCollection<SPItem> _oSPItems;
        
        public ObservableCollection<SPItem> GetItemsList
        {
            get
            {
                try
                {
                    SPItem oSPItem = null;
                    // The list is built only while null. If building throws partway, the partial
                    // list stays cached and later reads return it unchanged.
                    if (_oSPItems == null)
                    {
                        _oSPItems = new ObservableCollection<SPItem>();
                        foreach (OrmRecord item in Items.Values)
                        {
                            oSPItem = new SPItem();
                            oSPItem.ItemID = item["ID"].ToString();
                            oSPItem.ItemUniqID = Guid.NewGuid().ToString("N");
                            oSPItem.Name = item["NAME"].ToString();
                            oSPItem.Description = item["Description"].ToString();
                            oSPItem.EntityID = item["SOURCETABLE"].ToString();
                            oSPItem.display = item["display"].ToString();
                            // This runs one database query per item while the list is built.
                            oSPItem.entity_iden_att = GetEntityIdenAtt(oSPItem.EntityID);
                            _oSPItems.Add(oSPItem);
                        }
                    }
                }
                catch (Exception ex)
                {
                    mdLastErrorMsg = ex.Message;
                }
                return _oSPItems;
            }
        }

        public string GetEntityIdenAtt(string sEntityID)
        {
            string entityIden = string.Empty;
            // The query finds the item attribution whose unique attribute is the entity's
            // identifying attribute (entity_iden_atts), for items sourced from that entity. The id
            // goes through Convert.ToInt32 first, so non-numeric text throws FormatException
            // before any query runs, and null becomes 0.
            string sSql = "SELECT ITEMATTRIBUTIONS.ID FROM ENTITIES INNER JOIN UNIQUEATTS ON UNIQUEATTS.entity_number=ENTITIES.entity_number INNER JOIN ATTRIBUTES ON ATTRIBUTES.attribute_number=UNIQUEATTS.attribute_number INNER JOIN ITEMATTRIBUTIONS ON ITEMATTRIBUTIONS.attributionid=UNIQUEATTS.id INNER JOIN ITEM ON ENTITIES.entity_number=ITEM.sourcetable WHERE UNIQUEATTS.entity_number=" + Convert.ToInt32(sEntityID) + " AND UNIQUEATTS.attribute_number=ENTITIES.entity_iden_atts AND ITEMATTRIBUTIONS.itemid=item.id";
            var result = OrmCommandRawHelper.Raw(_OrmExecuter.Session, sSql);
            DataTable oDataTable = result.GetDataTable();
            result.Dispose();
            // With several rows the last ID is kept. With none, the result is the empty string.
            foreach (DataRow row in oDataTable.Rows)
            {
                entityIden = row["ID"].ToString();
            }

            return entityIden;
        }

        /// <summary>
        /// sSelectedIds is a comma list of item ids. The method returns the items related to them,
        /// excluding the selected items themselves unless an item is related to itself. The result
        /// is sorted by Description. Only a null argument gives null; failures give an empty
        /// collection.
        /// </summary>
        public ObservableCollection<SPItem> GetSourceDestRelationList(string sSelectedIds)
        {
            ObservableCollection<string> oSPSourceDests = null;
            ObservableCollection<SPItem> oSPItems = null;
            if (sSelectedIds == null)
            {
                return null;
            }
            Dictionary<string, string> oHashIds = new Dictionary<string, string>();
            try
            {
                if (mdSPDataSet.Tables["SOURCEDESTOBJECTRELS"] == null)
                {
                    PopulateDataPileSet("SOURCEDESTOBJECTRELS");
                }

                // The id list is placed directly inside the IN (...) of the DataTable filter, so
                // it must already be valid filter syntax, such as 1,2 or '1','2'.
                DataRow[] row = mdSPDataSet.Tables["SOURCEDESTOBJECTRELS"].Select("(((ParentItemID) In (" + sSelectedIds + "))) OR (((ChildItemID) In (" + sSelectedIds + ")))");

                // Pieces are not trimmed, so "1, 2" yields " 2", which will not match a stored id
                // when selected ids are removed below.
                string[] sSelectedItemIds = sSelectedIds.Split(',');
                foreach (DataRow item in row)
                {
                    oHashIds[item["ParentItemID"].ToString()] = item["ParentItemID"].ToString();
                    oHashIds[item["ChildItemID"].ToString()] = item["ChildItemID"].ToString();
                }
                // With selected "1,2" and rows (1,3), (2,2), (4,1), the collected ids {1,3,2,4}
                // become {3,4} here. The self-relation pass then adds 2 back, giving {3,4,2}.
                foreach (string id in sSelectedItemIds)
                {
                    oHashIds.Remove(id);
                }
                foreach (DataRow item in row)
                {
                    if (item["ParentItemID"].ToString().Equals(item["ChildItemID"].ToString()))
                    {
                        oHashIds[item["ParentItemID"].ToString()] = item["ParentItemID"].ToString();
                        oHashIds[item["ChildItemID"].ToString()] = item["ChildItemID"].ToString();
                    }
                }

                oSPSourceDests = new ObservableCollection<string>(oHashIds.Keys);
                // With no items, ElementAt(0) throws, and the caught failure leads to an empty
                // result.
                var idColumn = Items.Values.ElementAt(0).Schema.IndexOf("ID");
                var items =
                    from item in Items.Values
                    where
                        oSPSourceDests.Any(
                            sourceDest => sourceDest.Equals(item[idColumn]
                                .ToString()))
                    select item;
                SPItem oSPItem = null;
                oSPItems = new ObservableCollection<SPItem>();
                foreach (OrmRecord item in items)
                {
                    oSPItem = new SPItem();
                    oSPItem.ItemID = item["ID"].ToString();
                    oSPItem.ItemUniqID = Guid.NewGuid().ToString("N");
                    oSPItem.Name = item["NAME"].ToString();
                    oSPItem.Description = item["Description"].ToString();
                    oSPItem.EntityID = item["SOURCETABLE"].ToString();
                    // One extra query runs per returned item.
                    oSPItem.entity_iden_att = GetEntityIdenAtt(oSPItem.EntityID);
                    oSPItem.display = item["display"].ToString();
                    oSPItems.Add(oSPItem);
                }

            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
            if (oSPItems != null)
            {
                oSPItems = new ObservableCollection<SPItem>(oSPItems.OrderBy(x => x.Description).ToList());
            }
            else
            {
                oSPItems = new ObservableCollection<SPItem>();
            }
            return oSPItems;
        }

        public ObservableCollection<SPAttribut> GetItemAttributsList(string sItemID, string sItemUniqID)
        {

            // A single joined query gathers each attribution with its attribute's datatype and
            // dependency, the unique name and number, and the category text from code list 55.
            // Rows with READONLYMASK 9 are excluded. Left joins keep attributions that lack any of
            // these.
            string strSql =
                "SELECT ITEMATTRIBUTIONS.ID,ITEMATTRIBUTIONS.NAME,ITEMATTRIBUTIONS.ITEMID,ITEMATTRIBUTIONS.ATTRIBUTIONID,ITEMATTRIBUTIONS.PATH,ITEMATTRIBUTIONS.DISPLAYNAME,ITEMATTRIBUTIONS.READONLYMASK,ATTRIBUTES.ATTRIBUTE_DATATYPE,ATTRIBUTES.DEPENDSONID,UNIQUEATTS.UNIQUE_NAME,UNIQUEATTS.ATTRIBUTE_NUMBER,CODELISTS.CODELIST_TEXT,UNIQUEATTS.entity_number,UNIQUEATTS.CATEGORY FROM ITEMATTRIBUTIONS LEFT JOIN UNIQUEATTS ON UNIQUEATTS.ID=ITEMATTRIBUTIONS.ATTRIBUTIONID LEFT JOIN ATTRIBUTES ON ATTRIBUTES.ATTRIBUTE_NUMBER=UNIQUEATTS.ATTRIBUTE_NUMBER LEFT JOIN CODELISTS ON CODELISTS.CODELIST_NUMBER='55' AND CODELISTS.CODELIST_INDEX=UNIQUEATTS.CATEGORY WHERE ITEMATTRIBUTIONS.ITEMID='"
                + QuoteFix(sItemID) + "' AND ITEMATTRIBUTIONS.READONLYMASK <> 9 ORDER BY ITEMATTRIBUTIONS.DISPLAYNAME";


            ObservableCollection<SPAttribut> oSPAttributs = null;
            try
            {
                var cmd =
                    OrmCommandRawHelper.Raw(_OrmExecuter.Session, strSql);
                DataTable tbl_data = cmd.GetDataTable();
                cmd.Dispose();
                // GetItemByID returns null for an unknown item. The first row then throws on
                // oSPItem.Name, and the method returns an empty collection.
                SPItem oSPItem = GetItemByID(Convert.ToInt32(sItemID));
                SPAttribut oSPAttribut = null;
                oSPAttributs = new ObservableCollection<SPAttribut>();

                foreach (DataRow item in tbl_data.Rows)
                {
                    oSPAttribut = new SPAttribut();
                    oSPAttribut.UniqID = Guid.NewGuid().ToString("N");
                    oSPAttribut.ITEMUniqID = sItemUniqID;
                    oSPAttribut.ID = int.Parse(item["ID"].ToString());
                    oSPAttribut.ITEMID = int.Parse(item["ITEMID"].ToString());
                    oSPAttribut.ITEMNAME = oSPItem.Name;
                    oSPAttribut.ATTRIBUTIONID = int.Parse(item["ATTRIBUTIONID"].ToString());
                    oSPAttribut.NAME = item["Name"].ToString();
                    oSPAttribut.PATH = item["PATH"].ToString();
                    oSPAttribut.DISPLAYNAME = item["DISPLAYNAME"].ToString();
                    oSPAttribut.ReadOnlyMask = string.IsNullOrEmpty(item["READONLYMASK"].ToString()) ? 0 : int.Parse(item["READONLYMASK"].ToString());
                    oSPAttribut.ATTRIBUTIONTYPE = item["ATTRIBUTE_DATATYPE"].ToString();
                    oSPAttribut.UNIQNAME = item["UNIQUE_NAME"].ToString();
                    oSPAttribut.ATTRIBUTEID = item["ATTRIBUTE_NUMBER"].ToString();
                    oSPAttribut.SORCETABLE = item["entity_number"].ToString();
                    oSPAttribut.Category = item["CODELIST_TEXT"].ToString();
                    oSPAttribut.DependentAttID = item["DEPENDSONID"].ToString();
                    // Empty text and "0" both mean the attribute has no dependency.
                    if (!string.IsNullOrEmpty(oSPAttribut.DependentAttID) && !oSPAttribut.DependentAttID.Equals("0"))
                    {
                        // The name text comes from GetAttributeNameByID and keeps its trailing
                        // comma, for example "name3,".
                        oSPAttribut.DependentAttName = GetAttributeNameByID(oSPAttribut.DependentAttID);
                    }

                    oSPAttributs.Add(oSPAttribut);

                }
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
            // The collection is null only if the query itself failed. Callers still receive an
            // empty collection.
            if (oSPAttributs == null)
            {
                return new ObservableCollection<SPAttribut>();
            }
            // Sorting by Category and then DISPLAYNAME replaces the query's order.
            oSPAttributs =
                new ObservableCollection<SPAttribut>(
                    oSPAttributs.OrderBy(element => element.Category).ThenBy(element => element.DISPLAYNAME).ToList());
            return oSPAttributs;
        }

        /// <summary>
        /// Finds the unique attribute for the entity and attribute number, then its category text
        /// in code list 55. Any failure, including no match or no code-list row, yields "General".
        /// </summary>
        private string GetCategory(string sSORCETABLE, string sATTRIBUTEID)
        {
            string sCategory = "";
            if (mdSPDataSet.Tables["CODELISTS"] == null)
            {
                PopulateDataPileSet("CODELISTS");
            }
            try
            {
                var entityNumberColumn = UniqueAtts.Values.ElementAt(0).Schema.IndexOf("entity_number");
                var attributeNumberColumn = UniqueAtts.Values.ElementAt(0).Schema.IndexOf("attribute_number");
                sCategory =
                    UniqueAtts.Values.FirstOrDefault(
                        x => x[entityNumberColumn].Equals(sSORCETABLE) && x[attributeNumberColumn].Equals(sATTRIBUTEID))[
                            "category"].ToString() ?? "";

                sCategory = mdSPDataSet.Tables["CODELISTS"].Select("codelist_number='55' AND codelist_index='" + sCategory + "'")[0]["codelist_text"].ToString();
            }
            catch
            {
                sCategory = "General";
            }
            return sCategory;
        }

        #endregion

        #region SourceDest RelationShip

        /// <summary>
        /// Returns the source/destination rows linking the two items in either direction. Rows are
        /// de-duplicated on PATH plus trimmed rel_type, and the first of each is kept. A failure
        /// before the collection exists gives null.
        /// </summary>
        public ObservableCollection<SPSourceDest> GetSourceDestRelation(string sParentItemID, string sChildItemID)
        {
            Dictionary<string, string> oHashSourceDestIds = new Dictionary<string, string>();
            ObservableCollection<SPSourceDest> oSPSourceDests = null;
            try
            {
                if (mdSPDataSet.Tables["SOURCEDESTOBJECTRELS"] == null)
                {
                    PopulateDataPileSet("SOURCEDESTOBJECTRELS");
                }

                string sSelect = "((PARENTITEMID ='" + sParentItemID + "' AND CHILDITEMID='" + sChildItemID +
                                 "') OR (PARENTITEMID ='" + sChildItemID + "' AND CHILDITEMID='" + sParentItemID + "'))";

                DataRow[] row = mdSPDataSet.Tables["SOURCEDESTOBJECTRELS"].Select(sSelect);

                SPSourceDest oSPSourceDest = null;
                oSPSourceDests = new ObservableCollection<SPSourceDest>();
                foreach (DataRow item in row)
                {
                    // The key joins PATH and trimmed rel_type, so "10_11" with "A " and "10_11"
                    // with "A" count as the same relation.
                    if (!oHashSourceDestIds.ContainsKey(item["PATH"].ToString() + item["rel_type"].ToString().Trim()))
                    {
                        oHashSourceDestIds.Add(item["PATH"].ToString() + item["rel_type"].ToString().Trim(),
                            item["PATH"].ToString());
                        oSPSourceDest = new SPSourceDest();
                        oSPSourceDest.ID = item["ID"].ToString();
                        oSPSourceDest.NAME = item["NAME"].ToString();
                        oSPSourceDest.DISPLAYNAME = item["DISPLAYNAME"].ToString();
                        oSPSourceDest.PARENTITEMID = item["PARENTITEMID"].ToString();
                        oSPSourceDest.CHILDITEMID = item["CHILDITEMID"].ToString();
                        oSPSourceDest.PATH = item["PATH"].ToString();
                        oSPSourceDest.Rel_Type = item["rel_type"].ToString().Trim();
                        oSPSourceDests.Add(oSPSourceDest);
                    }
                }

            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
            return oSPSourceDests;
        }

        #endregion
        #region Helpers for Get entity and attribute fields

        /// <summary>
        /// This is a two-step lookup: the item attribution's ATTRIBUTIONID, then that unique
        /// attribute's unique_name. An unknown id throws KeyNotFoundException to the caller.
        /// </summary>
        public string GetAttrNameByAttID(int sAtt)
        {
            OrmRecord row = ItemAttributions[sAtt];
            return UniqueAtts[Convert.ToInt32(row["ATTRIBUTIONID"])]["unique_name"].ToString();
        }

        public string GetAttributeNameByID(string sID)
        {
            if (string.IsNullOrEmpty(sID))
            {
                return string.Empty;
            }
            if (sID.Equals("0"))
            {
                return string.Empty;
            }
            string retVal = "";

            // Each piece must parse as an int. "3,8" returns "name3,name8," with a trailing comma
            // that callers cut off. An empty piece such as the one after "3," throws
            // FormatException.
            string[] sAtts = sID.Split(',');
            foreach (string item in sAtts)
            {
                retVal += Attributes[Convert.ToInt32(item)]["attribute_name"] + ",";
            }

            return retVal;
        }

        public string GetAttrNameByCorAtt(string sCorAtt)
        {
            // Starting from null means empty input returns null. Concatenating onto null treats it
            // as empty text.
            string retVal = null;
            if (!string.IsNullOrEmpty(sCorAtt))
            {
                string[] sAtts = sCorAtt.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Unique attributes are matched on attribute_number, and only the first one with
                // that number is used. No match throws NullReferenceException to the caller.
                var attributeNumberColumn = UniqueAtts.Values.ElementAt(0).Schema.IndexOf("attribute_number");
                foreach (string item in sAtts)
                {
                    var attributeNumber = Convert.ToInt32(item);
                    retVal += UniqueAtts.Values.FirstOrDefault(x => Convert.ToInt32(x[attributeNumberColumn]) == attributeNumber)[
                        "unique_name"] + ",";
                }
            }
            return retVal;
        }

        /// <summary>
        /// Only the last underscore-separated piece of the path counts. "4_17" gives the
        /// destination entity of relationship 17. "4_-3" gives the source table of the item behind
        /// filtered relationship 3. A final piece of "0" gives "". Unknown ids and non-numeric
        /// pieces throw to the caller.
        /// </summary>
        public string GetSourceTable(string sPath)
        {
            string retVal = "";
            if (sPath == null)
            {
                return "";
            }

            // This reads the RELATIONSHIPS DataSet table rather than the relationship
            // dictionaries.
            if (mdSPDataSet.Tables["RELATIONSHIPS"] == null)
            {
                PopulateDataPileSet("RELATIONSHIPS");
            }

            string[] sRelIDs = sPath.Split('_');
            DataRow row = null;
            OrmRecord entity = null;
            if (sRelIDs[sRelIDs.GetUpperBound(0)].StartsWith("-"))
            {

                OrmRecord oRow = GetFilterRelByID(sRelIDs[sRelIDs.GetUpperBound(0)].Substring(1));
                // An unknown filtered id makes GetFilterRelByID return null, and the index on oRow
                // then throws NullReferenceException.
                retVal = GetSourceTable(int.Parse(oRow["itemid"].ToString()));
            }
            else
            {
                if (int.Parse(sRelIDs[sRelIDs.GetUpperBound(0)]) > 0)
                {
                    // A relation number absent from the table makes [0] throw
                    // IndexOutOfRangeException.
                    row =
                        mdSPDataSet.Tables["RELATIONSHIPS"].Select("REL_NUMBER='" + sRelIDs[sRelIDs.GetUpperBound(0)] +
                                                                   "'")[0];
                    // The entity must be in Entities, or KeyNotFoundException is thrown. The
                    // returned ENTITY_NUMBER equals the dictionary key.
                    entity = Entities[Convert.ToInt32(row["DEST_ENTITY"])];
                }

                if (entity != null)
                    retVal = entity["ENTITY_NUMBER"].ToString();
                else
                    retVal = "";
            }
            return retVal;
        }

        public string GetSourceTable(int nITEMID)
        {
            string retVal = "";
            try
            {
                // An unknown item id gives "" with the message recorded.
                retVal = Items[nITEMID]["sourcetable"].ToString();
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
            return retVal;
        }

        public string GetEntityName(string sEntity)
        {
            // An unknown or non-numeric entity number throws to the caller.
            return Entities[Convert.ToInt32(sEntity)]["ENTITY_NAME"].ToString();
        }

        public ObservableCollection<SPAttribut> GetEntityIndexList(string sEntity)
        {
            ObservableCollection<SPAttribut> oSPAttributs = new ObservableCollection<SPAttribut>();
            SPAttribut oSPAttribut = null;
            // The entity's primarykey column is a comma list of attribute numbers. "3,8" yields
            // two entries, each with the attribute's name and datatype. An unknown attribute
            // throws KeyNotFoundException.
            string[] idNumbers = Entities[Convert.ToInt32(sEntity)]["primarykey"].ToString().Split(',');

            foreach (string id in idNumbers)
            {
                OrmRecord foundRow = Attributes[Convert.ToInt32(id)];

                oSPAttribut = new SPAttribut();
                oSPAttribut.ATTRIBUTEID = id;
                oSPAttribut.NAME = foundRow["attribute_name"].ToString();
                oSPAttribut.ATTRIBUTIONTYPE = foundRow["ATTRIBUTE_DATATYPE"].ToString();

                oSPAttributs.Add(oSPAttribut);

            }

            return oSPAttributs;
        }

        public string GetEntityIndexListNames(string sEntity)
        {

            ObservableCollection<SPAttribut> oSPAttributs =
                GetEntityIndexList(sEntity);
            string retVal = string.Empty;
            foreach (SPAttribut item in oSPAttributs)
            {
                // The names are joined with a trailing comma, for example "id,code,".
                retVal += item.NAME + ",";
            }
            return retVal;
        }

        public string GetAttributionID(int sID)
        {
            // An unknown id throws KeyNotFoundException to the caller.
            return ItemAttributions[sID]["AttributionID"].ToString();
        }

        public string GetAttributeDataType(int AttributionID)
        {
            string retVal = null;
            try
            {
                // The unique attribute gives the attribute number, and that attribute's record
                // gives the datatype code.
                retVal = UniqueAtts[AttributionID]["ATTRIBUTE_NUMBER"].ToString();
                retVal = Attributes[Convert.ToInt32(retVal)]["ATTRIBUTE_DATATYPE"].ToString();
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }

            return retVal;
        }

        public string GetAttributeIDByAttributionID(int AttributionID)
        {
            string retVal = null;
            try
            {
                // An unknown attribution id gives null with the message recorded.
                retVal = UniqueAtts[AttributionID]["ATTRIBUTE_NUMBER"].ToString();
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// The record value is compared as text. With no match the null result throws and is
        /// logged.
        /// </summary>
        public string GetAttributionIDByAttributeID(string AttributeID)
        {
            string retVal = null;
            try
            {
                // With no unique attributes, ElementAt(0) throws and the method returns null.
                // Otherwise the first row whose number text matches is used.
                var attributeNumberColumn = UniqueAtts.Values.ElementAt(0).Schema.IndexOf("ATTRIBUTE_NUMBER");
                retVal = UniqueAtts.Values.FirstOrDefault(x => x[attributeNumberColumn].ToString().Equals(AttributeID))["ID"].ToString();
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }

            return retVal;
        }

        /// <summary>
        /// Fills the lookup fields of the attribute from its datatype code, without querying row
        /// values. "L12" uses lookup table 12, and an "E" or "C" code marks a code list keyed by
        /// codelist_index. Other codes are left untouched, and all exceptions, including a null
        /// ATTRIBUTIONTYPE, are swallowed.
        /// </summary>
        public void UpdateCodeListsInfo(SPAttribut oSPAttribut)
        {
            try
            {
                if (oSPAttribut != null)
                {
                    if (oSPAttribut.ATTRIBUTIONTYPE.StartsWith("L"))
                    {
                        OrmRecord row = GetLookUpTableByID(oSPAttribut.ATTRIBUTIONTYPE.Substring(1));
                        if (row != null)
                        {
                            // The lookup entity's primary-key attribute numbers become names, and
                            // Substring then removes the trailing comma. An empty key list leaves
                            // "", so Substring(0, -1) throws and the catch swallows it.
                            string sPrimarykey = GetAttributeNameByID(row["Primarykey"].ToString());
                            sPrimarykey = sPrimarykey.Substring(0, sPrimarykey.Length - 1);
                            string sAttributeName = row["AttributeName"].ToString();
                            string sEntityName = row["EntityName"].ToString();
                            string sEntityNumber = row["EntityNumber"].ToString();
                            string sAppSchema = row["AppSchema"].ToString();
                            string sDisplayUsage = string.Empty;
                            // DisplayUsage stays empty when the record returns null for it.
                            if (row["DisplayUsage"] != null)
                            {
                                sDisplayUsage = row["DisplayUsage"].ToString();
                            }

                            oSPAttribut.LUTEntityNumber = sEntityNumber;
                            oSPAttribut.LUTAttributeNumber = row["attribute_number"].ToString();
                            oSPAttribut.LUTPrimarykeyNumber = row["Primarykey"].ToString();
                            oSPAttribut.LUTEntityName = sEntityName;
                            oSPAttribut.LUTAttributeName = sAttributeName;
                            oSPAttribut.LUTPrimarykey = sPrimarykey;
                            oSPAttribut.LUTDisplayUsage = sDisplayUsage;
                            oSPAttribut.LUTAppSchema = sAppSchema;
                        }
                    }
                    else if (oSPAttribut.ATTRIBUTIONTYPE.StartsWith("E") || oSPAttribut.ATTRIBUTIONTYPE.StartsWith("C"))
                    {
                        oSPAttribut.LUTEntityName = "CODELISTS";
                        oSPAttribut.LUTAttributeName = oSPAttribut.NAME;
                        oSPAttribut.LUTPrimarykey = "codelist_index";
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lookup types are queried from the lookup entity's own table, and code-list types from
        /// CODELISTS with the number after the type letter. Any failure returns the items gathered
        /// so far, with its message in mdLastErrorMsg.
        /// </summary>
        public ObservableCollection<EnumItem> GetCodeLists(SPAttribut oSPAttribut)
        {
            ObservableCollection<EnumItem> oCodeLists = new ObservableCollection<EnumItem>();
            try
            {
                if (oSPAttribut != null)
                {
                    if (oSPAttribut.ATTRIBUTIONTYPE.StartsWith("L"))
                    {

                        // The text after the type letter is the lookup table id, parsed as an int.
                        OrmRecord row = GetLookUpTableByID(oSPAttribut.ATTRIBUTIONTYPE.Substring(1));
                        if (row == null)
                        {
                            return oCodeLists;
                        }
                        string sPrimarykey = GetAttributeNameByID(row["Primarykey"].ToString());
                        sPrimarykey = sPrimarykey.Substring(0, sPrimarykey.Length - 1);
                        string sAttributeName = row["AttributeName"].ToString();
                        string sEntityName = row["EntityName"].ToString();
                        string sEntityNumber = row["EntityNumber"].ToString();
                        string sAppSchema = row["AppSchema"].ToString();
                        string sDisplayUsage = string.Empty;
                        if (row["DisplayUsage"] != null)
                        {
                            sDisplayUsage = row["DisplayUsage"].ToString();
                        }

                        oSPAttribut.LUTEntityNumber = sEntityNumber;
                        oSPAttribut.LUTAttributeNumber = row["attribute_number"].ToString();
                        oSPAttribut.LUTPrimarykeyNumber = row["Primarykey"].ToString();
                        oSPAttribut.LUTEntityName = sEntityName;
                        oSPAttribut.LUTAttributeName = sAttributeName;
                        oSPAttribut.LUTPrimarykey = sPrimarykey;
                        oSPAttribut.LUTDisplayUsage = sDisplayUsage;
                        oSPAttribut.LUTAppSchema = sAppSchema;


                        string query = string.Empty;

                        switch (oSPAttribut.ATTRIBUTIONTYPE)
                        {
                            // One lookup type, matched by its exact text, adds a fixed dwg_type_id
                            // filter to its query.
                            case "L1131":
                                query = "SELECT " + sPrimarykey + "," + sAttributeName + " FROM " + sEntityName +
                                        " WHERE dwg_type_id='1' order by " + sAttributeName;
                                    break;
                            default:

                                // When the key and display attribute are the same column, it is
                                // selected once.
                                if (sPrimarykey.Equals(sAttributeName))
                                {
                                    query = "SELECT " + sAttributeName + " FROM " + sEntityName + " order by " +
                                            sAttributeName;
                                }
                                else
                                {
                                    query = "SELECT " + sPrimarykey + "," + sAttributeName + " FROM " + sEntityName +
                                            " order by " + sAttributeName;
                                }
                                    break;
                        }
                            
                        
                        var result = OrmCommandRawHelper.Raw(_OrmExecuter.Session, query);
                        DataTable lookupTable = result.GetDataTable();
                        result.Dispose();
                        EnumItem item = null;

                        foreach (DataRow lookupRow in lookupTable.Rows)
                        {
                            item = new EnumItem();
                            // Each row becomes an EnumItem with the key column as ID and the
                            // display attribute as Value.
                            item.ID = lookupRow[sPrimarykey].ToString();
                            item.Value = lookupRow[sAttributeName].ToString();
                            oCodeLists.Add(item);
                        }
                        }
                        else if (oSPAttribut.ATTRIBUTIONTYPE.StartsWith("E") || oSPAttribut.ATTRIBUTIONTYPE.StartsWith("C") )
                        {
                            oSPAttribut.LUTEntityName = "CODELISTS";
                            oSPAttribut.LUTAttributeName = oSPAttribut.NAME;
                        oSPAttribut.LUTPrimarykey = "codelist_index";

                        // The code-list number is the text after the type letter, parsed as an
                        // int, so "E55" reads codelist_number 55 ordered by codelist_text.
                        string sqlAllCodeListsString = "SELECT * FROM CODELISTS WHERE codelist_number=" +
                                                           Convert.ToInt32(oSPAttribut.ATTRIBUTIONTYPE.Substring(1)) +
                                                           " Order By codelist_text";

                        var cmd =
                            OrmCommandRawHelper.Raw(_OrmExecuter.Session, sqlAllCodeListsString);
                        DataTable tbl_data = cmd.GetDataTable();
                        cmd.Dispose();

                        EnumItem item = null;
                        foreach (DataRow row in tbl_data.Rows)
                        {
                            item = new EnumItem();
                            item.ID = row["codelist_index"].ToString();
                            item.Value = row["codelist_text"].ToString();
                            oCodeLists.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }

            return oCodeLists;
        }

        public string GetDependentAttID(string sID)
        {
            if (string.IsNullOrEmpty(sID))
            {
                return string.Empty;
            }
            // An unknown attribute number throws KeyNotFoundException to the caller.
            return Attributes[Convert.ToInt32(sID)]["dependsonid"].ToString();
        }

        public int GetReadOnlyMask(int attributeid)
        {
           // An empty mask counts as 0. An unknown id throws KeyNotFoundException.
           string sMask = ItemAttributions[attributeid]["ReadOnlyMask"].ToString();
           return string.IsNullOrEmpty(sMask) ? 0 : int.Parse(sMask);
        }
        
        #endregion

        #region SourceDest Path Check
        /// <summary>
        /// Returns the source/destination rows whose non-empty PATH fails CheckPath. Each result is
        /// rebuilt through GetSourceDestByID.
        /// </summary>
        public ObservableCollection<SPSourceDest> CheckSourceDestPath()
        {
            if (mdSPDataSet.Tables["SOURCEDESTOBJECTRELS"] == null)
            {
                PopulateDataPileSet("SOURCEDESTOBJECTRELS");
            }
            ObservableCollection<SPSourceDest> SPSourceDests = new ObservableCollection<SPSourceDest>();

            foreach (DataRow item in mdSPDataSet.Tables["SOURCEDESTOBJECTRELS"].Rows)
            {
                if (item["PATH"].ToString().Length > 0 && !CheckPath(item))
                SPSourceDests.Add(GetSourceDestByID(item["ID"].ToString()));
            }
            return SPSourceDests;
        }

        /// <summary>
        /// Paths containing '-' pass without checking. Otherwise the path's relations must link the
        /// two items' entities. With parent entity 5, child 9 and path "20_21" where relation 20 is
        /// 5→7 and 21 is 7→9, the first relation touches 5 and the last touches 9, so it passes.
        /// </summary>
        private bool CheckPath(DataRow oDataRow)
        {
            ObservableCollection<SPRelation> oSPRelations = new ObservableCollection<SPRelation>();
            string sParentEntity = GetItemByID(Convert.ToInt32(oDataRow["PARENTITEMID"])).EntityID;
            string sChildEntity = GetItemByID(Convert.ToInt32(oDataRow["CHILDITEMID"])).EntityID;
            string sPath = oDataRow["PATH"].ToString();
            bool bCheckPathStatus = true;
            bool bSourceMatchStatus = true;
            if (!sPath.Contains('-'))
            {
                foreach (string item in sPath.Split('_'))
                {
                    // An unknown relation number gives null, and the checks below then throw
                    // NullReferenceException out of CheckSourceDestPath.
                    oSPRelations.Add(GetRelationByID(Convert.ToInt32(item)));
                }
                bCheckPathStatus = false;
                bSourceMatchStatus = false;
                if (oSPRelations.First().SOURCE_ENTITY.Equals(sParentEntity) || oSPRelations.First().DEST_ENTITY.Equals(sParentEntity))
                {
                    bSourceMatchStatus = true;
                    if (oSPRelations.Last().SOURCE_ENTITY.Equals(sChildEntity) || oSPRelations.Last().DEST_ENTITY.Equals(sChildEntity))
                    {
                        bCheckPathStatus = true;
                    }
                }
                // The reversed check (last touches parent, first touches child) runs only when the
                // first relation does not touch the parent at all.
                if (!bCheckPathStatus && !bSourceMatchStatus)
                {
                    if (oSPRelations.Last().SOURCE_ENTITY.Equals(sParentEntity) || oSPRelations.Last().DEST_ENTITY.Equals(sParentEntity))
                    {
                        if (oSPRelations.First().SOURCE_ENTITY.Equals(sChildEntity) || oSPRelations.First().DEST_ENTITY.Equals(sChildEntity))
                        {
                            bCheckPathStatus = true;
                        }
                    }
                }
            }
            return bCheckPathStatus;
        }
        #endregion
        
        #region Entity|view Updater

        private static readonly object _padlock = new object();

        /// <summary>
        /// Double-checked locking builds the instance once. The first access can query the
        /// database, because the constructor loads data when a connection is up.
        /// </summary>
        public static DataPileHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_padlock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DataPileHelper();
                        }
                    }
                }

                return _instance;
            }
        }

        #endregion

        public bool isMSSNtextField(string sFieldName, string sEntityNumber)
        {
            // Any database type other than SQL Server gives false without a query. A null
            // ConnectionInfo throws to the caller.
            if (!SqlExecuter.Instance.ConnectionInfo.DBMS.Equals(DatabaseType.SQLServer))
            {
                return false;
            }
            DataRow oDataRow = null;
            try
            {
                // The column type is read from information_schema for the table named after the
                // entity. Both names go through QuoteFix.
                var query =
                    String.Format(@"SELECT data_type FROM  information_schema.columns WHERE table_name = '{0}' AND  column_name='{1}'",
                        QuoteFix(GetEntityName(sEntityNumber)), QuoteFix(sFieldName));

                DataTable oTable;
                using (var res = OrmCommandRawHelper.Raw(_OrmExecuter.Session, query))
                {
                    oTable = res.GetDataTable();
                }

                if (oTable != null && oTable.Rows.Count > 0)
                {
                    oDataRow = oTable.Rows[0];
                }
            }
            catch (Exception ex)
            {
                mdLastErrorMsg = ex.Message;
            }
            // The result is true only when a row was found and its data_type is NTEXT in any
            // letter case. Failures give false.
            return oDataRow != null && oDataRow["data_type"].ToString().ToUpper().Equals("NTEXT");
        }

        private static string QuoteFix(string value)
        {
            // Single quotes are doubled for use inside a SQL string literal, so "a'b" becomes
            // "a''b". Null passes through unchanged.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Lock used when PopulateDataPileSet adds a table to mdSPDataSet.
        /// </summary>
        private static readonly object syncObject = new object();
    }
}

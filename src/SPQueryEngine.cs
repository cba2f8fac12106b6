/*
 * Turns query objects into SQL. For each one GenerateQuery resets the QueryGenerator, lets
 * ConsummateXML parse the definition XML and write resolved IDs, entity IDs, names, paths and
 * relation values into it from the DataPileHelper singleton, and then hands that document to the
 * generator for the SQL and the attribute structure. The generator and the last parsed document
 * live in fields shared by every call on an instance. Errors do not propagate: GenerateQuery
 * stores the message in LastErrorMessage and returns null. Disposing the engine disposes the
 * generator.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SP.QueryObject;

namespace JALVAVEL.QueryEngine
{
    /// <summary>
    /// Main class invoking the Query Engine. Call Class.GenerateQuery to build the SQL
    /// </summary>
    public sealed class SPQueryEngine : IDisposable
    {
        /// <summary>
        /// Makes Dispose idempotent; a second call returns at once.
        /// </summary>
        private bool alreadyDisposed = false;
        private string _LastErrorMessage = string.Empty;
        /// <summary>
        /// Replaced by ConsummateXML on each query, so each QueryResult keeps its own document.
        /// </summary>
        private XmlDocument _oXmlDocument = new XmlDocument();
        /// <summary>
        /// One generator serves every query of this engine; InitQueryGenerator resets it before
        /// each use.
        /// </summary>
        private QueryGenerator _oQueryGenerator = new QueryGenerator();

        /// <summary>
        /// Hands back the process-wide singleton, so all engines read the same lookup data.
        /// </summary>
        public DataPileHelper mdDataPileHelper
        {
            get
            {
                return DataPileHelper.Instance;
            }
        }

        /// <summary>
        /// Gives back the last error message
        /// </summary>
        /// <value></value>
        /// <returns>last error message</returns>
        /// <remarks></remarks>
        public string LastErrorMessage
        {
            get
            {
                return _LastErrorMessage;
            }
            set
            {
                _LastErrorMessage = value;
            }
        }

        /// <summary>
        /// Generate the queries of several query objects
        /// </summary>
        /// <param name="oSPQueryObjects">
        /// The query objects holding the XML definitions of the queries.
        /// </param>
        /// <returns>One query result per query object</returns>
        /// <remarks>If error on query building see this.LastErrorMessage</remarks>
        public ObservableCollection<QueryResult> GenerateQuerys(ObservableCollection<SPQueryObject> oSPQueryObjects, QueryMode eQueryMode)
        {
            // The result has one entry per query object in input order, and a failed query adds
            // null, so callers check each entry and LastErrorMessage. A null collection gives an
            // empty result.
            ObservableCollection<QueryResult> oQueryResultCollection = new ObservableCollection<QueryResult>();
            if (oSPQueryObjects != null)
            {
                foreach (var oSPQueryObject in oSPQueryObjects)
                {
                    oQueryResultCollection.Add(GenerateQuery(oSPQueryObject, eQueryMode));
                }
            }
            return oQueryResultCollection;
        }

        /// <summary>
        /// Generate the query of a query object
        /// </summary>
        /// <param name="oSPQueryObject">
        /// The query object holding the XML definition of the query.
        /// </param>
        /// <returns>The query result, or null on error</returns>
        /// <remarks>If error on query building see this.LastErrorMessage</remarks>
        public QueryResult GenerateQuery(SPQueryObject oSPQueryObject, QueryMode eQueryMode, bool isReorder = true)
        {
            try
            {
                // Resets before the null check, so even an empty result clears state left by the
                // previous query.
                _oQueryGenerator.InitQueryGenerator();
                var oQueryResult = new QueryResult();
                // A null query object yields an empty result: SQL and QueryDefinitionXML stay null
                // and the dictionary is empty.
                if (oSPQueryObject != null)
                {
                    _oQueryGenerator.QueryModeProperty = eQueryMode;
                    // Must run before GenerateSQL, which reads the _oXmlDocument field that this
                    // call rebuilds with resolved IDs and values.
                    ConsummateXML(oSPQueryObject.QueryDefinitionXml);
                    oQueryResult.SQL = _oQueryGenerator.GenerateSQL(_oXmlDocument);

                    // Copied key by key into the result's own dictionary; the SPAttribut values
                    // are the same objects, so SetDisplayIndex changes them as the generator sees
                    // them. A duplicate key throws and ends as a null result.
                    var QueryDictionaryAttributs = _oQueryGenerator.GenerateQuerystructure();
                    foreach (KeyValuePair<string, SPAttribut> keyValuePair in QueryDictionaryAttributs)
                    {
                        oQueryResult.QueryStructureDic.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                    oQueryResult.QueryDefinitionXML = _oXmlDocument;
                    // With isReorder false the Sequence values stay as the generator left them.
                    if (isReorder)
                    { SetDisplayIndex(oQueryResult); }
                    return oQueryResult;
                }
                return oQueryResult;
            }
            catch (Exception ex)
            {
                // The message is not cleared on success, so it is only meaningful right after a
                // null return.
                _LastErrorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Sequence property of Attribute should automatically set on the chosen attributes
        /// Incrementally(By default), Query builders has option on Query builder to switch off the auto assignment of the sequence property
        /// </summary>
        /// <param name="oQueryResult"></param>
        private void SetDisplayIndex(QueryResult oQueryResult)
        {
            // OrderBy is stable, so equal sequences keep dictionary order; sequences 5, 2, 2
            // become 0, 1, 2 in the order 2, 2, 5, closing gaps and starting at zero.
            KeyValuePair<string, SPAttribut>[] sortArray = oQueryResult.QueryStructureDic.OrderBy(c => c.Value.Sequence).ToArray();
            int index = 0;
            foreach (KeyValuePair<string, SPAttribut> item in sortArray)
            {
                item.Value.Sequence = index;
                index++;
            }
        }

        /// <summary>
        /// Make all  verifications from the XML Document and set necessary IDs on the XML Defeintion For easy handling
        /// of XML for exec all correpsonding Modules
        /// </summary>
        /// <param name="sXML"></param>
        /// <returns></returns>
        /// <remarks></remarks>
        private void ConsummateXML(string sXML)
        {
            SPSourceDest oSPSourceDest = null;
            int lExcludeEmptyCount = 0;
            Dictionary<string, XmlElement> itypeDic = new Dictionary<string, XmlElement>();

            // A fresh document per call; with XmlResolver null no external DTD or entity is
            // fetched while loading.
            _oXmlDocument = new XmlDocument();
            _oXmlDocument.XmlResolver = null;
            _oXmlDocument.LoadXml(sXML);
            string sID = string.Empty;
            SPItem oSPItem = null;
            // Each ItemType needs ItemID, ExcludeEmptyRows and UniqID attributes (and Name when
            // ItemID is "E"); a missing one makes GetAttributeNode return null and throws.
            foreach (XmlElement oXmlElementItem in _oXmlDocument.DocumentElement.SelectNodes("ItemTypes/ItemType"))
            {
                sID = oXmlElementItem.GetAttributeNode("ItemID").Value;
                // "E" means the type is named instead of numbered: it is looked up by Name and the
                // found ItemID is written back, so later steps read a number. Any exception while
                // writing it is reported as the named item type not found.
                if (sID.Equals("E"))
                {
                    oSPItem = DataPileHelper.Instance.GetItemByName(oXmlElementItem.GetAttributeNode("Name").Value);
                    try
                    {
                        oXmlElementItem.SetAttribute("ItemID", oSPItem.ItemID);
                    }
                    catch (Exception)
                    {
                        throw new SPQueryBuilderExption(oXmlElementItem.GetAttributeNode("Name").Value +
                                                        " Item type not found");
                    }
                }
                else
                {
                    // A numeric ItemID is parsed with Convert.ToInt32, which throws on non-numeric
                    // text.
                    oSPItem = DataPileHelper.Instance.GetItemByID(Convert.ToInt32(sID));
                }
                // The value is compared ignoring case, so "TRUE" counts too.
                if (oXmlElementItem.GetAttributeNode("ExcludeEmptyRows").Value.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    // At most one item type may exclude empty rows; the second one found aborts
                    // the whole query.
                    if (lExcludeEmptyCount > 0)
                    {
                        throw new SPQueryBuilderExption(oXmlElementItem.GetAttributeNode("Name").Value +
                                                        " More then one Item type set as 'Exclude Empty Rows' ");
                    }
                    lExcludeEmptyCount++;
                }
                oXmlElementItem.SetAttribute("EntityID", oSPItem.EntityID);
                // Maps UniqID to the element so relations can find their item types; a repeated
                // UniqID makes Add throw.
                itypeDic.Add(oXmlElementItem.GetAttributeNode("UniqID").Value, oXmlElementItem);
                string atID = string.Empty;

                SPAttribut oSPAttribut = null;
                foreach (XmlElement oXmlElementAtt in oXmlElementItem.SelectNodes("Attribute"))
                {
                    atID = oXmlElementAtt.GetAttributeNode("ID").Value;
                    // Same "E" rule as for item types, with the name looked up only within the
                    // current item type.
                    if (atID.Equals("E"))
                    {
                        oSPAttribut = DataPileHelper.Instance.GetAttributionByName(oXmlElementAtt.GetAttributeNode("Name").Value, oSPItem.ItemID);
                        try
                        {
                            oXmlElementAtt.SetAttribute("ID", oSPAttribut.ID.ToString());
                        }
                        catch (Exception)
                        {
                            throw new SPQueryBuilderExption(" Attribute " +
                                                            oXmlElementAtt.GetAttributeNode("Name").Value +
                                                            " For item type : " + oSPItem.Name + " not found");
                        }
                    }
                    else
                    {
                        oSPAttribut = DataPileHelper.Instance.GetAttributionByID(Convert.ToInt32(atID));
                    }
                    // Only edit mode reads IsMixedModeLookup, and it sets it on the attribute
                    // object returned by DataPileHelper; bool.Parse accepts "true" or "false" in
                    // any case and throws on other text.
                    if (_oQueryGenerator.QueryModeProperty == QueryMode.EditMode)
                    {
                        XmlAttribute IsMixedModeLookupAttribute = oXmlElementAtt.GetAttributeNode("IsMixedModeLookup");
                        if (IsMixedModeLookupAttribute != null && IsMixedModeLookupAttribute.Value != null)
                        {oSPAttribut.IsMixedModeLookup = bool.Parse(IsMixedModeLookupAttribute.Value);}
                    }
                    oXmlElementAtt.SetAttribute("ITEMID", oSPItem.ItemID);
                    oXmlElementAtt.SetAttribute("ITEMNAME", oSPItem.Name);
                    // Overwrites Name with the unique name, including names used above for the "E"
                    // lookup.
                    oXmlElementAtt.SetAttribute("Name", oSPAttribut.UNIQNAME);
                    // A null PATH is written as "0".
                    oXmlElementAtt.SetAttribute("PATH", oSPAttribut.PATH != null ? oSPAttribut.PATH : "0");
                }
            }

            string idRel = string.Empty;
            string dest = string.Empty;
            string sou = string.Empty;
            foreach (
                XmlElement oXmlElementRel in _oXmlDocument.DocumentElement.SelectNodes("Relations/Relation"))
            {
                idRel = oXmlElementRel.GetAttributeNode("ID").Value;
                // Both ends are found through itypeDic by UniqID; a relation naming a UniqID not
                // among the ItemTypes throws KeyNotFoundException.
                dest =
                    DataPileHelper.Instance.GetSourceTable(
                        Convert.ToInt32(
                            itypeDic[oXmlElementRel.GetAttributeNode("Destination_UniqID").Value].GetAttributeNode("ItemID").
                                Value));
                sou =
                    DataPileHelper.Instance.GetSourceTable(
                        Convert.ToInt32(
                            itypeDic[oXmlElementRel.GetAttributeNode("Source_UniqID").Value].GetAttributeNode("ItemID").
                                Value));
                if (idRel.Equals("E"))
                {
                    // Takes the first relationship found between the two item types; with none the
                    // ID is null and the check below reports it.
                    idRel = DataPileHelper.Instance.GetSourceDestRelation(
                        itypeDic[oXmlElementRel.GetAttributeNode("Source_UniqID").Value].GetAttributeNode("ItemID").Value,
                        itypeDic[oXmlElementRel.GetAttributeNode("Destination_UniqID").Value].GetAttributeNode("ItemID").Value).Select(x => x.ID).FirstOrDefault();
                    // "0" is treated as no relationship as well as null or empty.
                    if (string.IsNullOrEmpty(idRel) || idRel.Equals("0"))
                    {
                        throw new SPQueryBuilderExption(" : No relationship exists between Item Type  " + sou + ":" +
                                                        dest + " cannot found");
                    }
                    oXmlElementRel.SetAttribute("ID", idRel);
                }
                // The relation's path and Rel_Type come from the resolved source and destination
                // record.
                oSPSourceDest = DataPileHelper.Instance.GetSourceDestByID(idRel);
                oXmlElementRel.SetAttribute("Destination_Value", dest);
                oXmlElementRel.SetAttribute("Source_Value", sou);
                oXmlElementRel.SetAttribute("Relation_Value", oSPSourceDest.PATH);
                oXmlElementRel.SetAttribute("Destination_Value", DataPileHelper.Instance.GetSourceTable(Convert.ToInt32(itypeDic[oXmlElementRel.GetAttributeNode("Destination_UniqID").Value].GetAttributeNode("ItemID").Value)));
                oXmlElementRel.SetAttribute("Source_Value", DataPileHelper.Instance.GetSourceTable(Convert.ToInt32(itypeDic[oXmlElementRel.GetAttributeNode("Source_UniqID").Value].GetAttributeNode("ItemID").Value)));
                oXmlElementRel.SetAttribute("Rel_Type", oSPSourceDest.Rel_Type);
            }
        }

        #region IDisposable Members
        /// <summary>
        /// There is no finalizer, so SuppressFinalize only keeps the usual pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool isDisposing)
        {
            // The flag is set even when isDisposing is false, so later calls never dispose the
            // generator.
            if (alreadyDisposed)
                return;
            if (isDisposing)
            {
                if (_oQueryGenerator != null)
                {
                    _oQueryGenerator.Dispose();
                }
            }
            alreadyDisposed = true;
        }
        #endregion IDisposable Members
    }
}

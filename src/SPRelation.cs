/*
 * Describes a relation between a source and destination entity with their attribute names and ID
 * sets; ToString shows the relation number.
 */
using System.Collections.Generic;

namespace JALVAVEL.QueryEngine
{
    public class SPRelation
    {
        public string REL_NUMBER { get; set; }
        public string SOURCE_ENTITY { get; set; }
        public string SOURCE_ENTITY_NAME { get; set; }
        public string DEST_ENTITY { get; set; }
        public string DEST_ENTITY_NAME { get; set; }
        public string SOURCE_CORATT { get; set; }
        public string[] SOURCE_CORATT_NAMES { get; set; }
        public string DEST_CORATT { get; set; }
        public string[] DEST_CORATT_NAMES { get; set; }
        public HashSet<int> DestAttributes { get; set; }
        public HashSet<int> SourceAttributes { get; set; }

        public override string ToString()
        {
            return REL_NUMBER;
        }

        /// <summary>
        /// The name arrays are shared with the original, and DestAttributes and SourceAttributes
        /// are not copied, so they are null in the copy.
        /// </summary>
        public SPRelation Clone()
        {
            return new SPRelation
            {
                REL_NUMBER = this.REL_NUMBER,
                SOURCE_ENTITY = this.SOURCE_ENTITY,
                SOURCE_ENTITY_NAME = this.SOURCE_ENTITY_NAME,
                SOURCE_CORATT = this.SOURCE_CORATT,
                SOURCE_CORATT_NAMES = this.SOURCE_CORATT_NAMES,
                DEST_ENTITY = this.DEST_ENTITY,
                DEST_ENTITY_NAME = this.DEST_ENTITY_NAME,
                DEST_CORATT = this.DEST_CORATT,
                DEST_CORATT_NAMES = this.DEST_CORATT_NAMES
            };
        }
    }
}

/*
 * Describes a parent-child link between item types; ConsummateXML reads its PATH and Rel_Type into
 * the relation XML.
 */
namespace JALVAVEL.QueryEngine
{
    public class SPSourceDest
    {
        public SPSourceDest()
        {
            // New instances start with Metod "I"; Clone copies whatever value is set.
            Metod = "I";
        }

        public string ID { get; set; }
        public string PARENTITEMID { get; set; }
        public string CHILDITEMID { get; set; }
        public string PATH { get; set; }
        public string NAME { get; set; }
        public string DISPLAYNAME { get; set; }
        public string Metod { get; set; }
        public string Rel_Type { get; set; }

        public SPSourceDest Clone()
        {
            return new SPSourceDest
            {
                ID = this.ID,
                PARENTITEMID = this.PARENTITEMID,
                CHILDITEMID = this.CHILDITEMID,
                PATH = this.PATH,
                NAME = this.NAME,
                DISPLAYNAME = this.DISPLAYNAME,
                Metod = this.Metod,
                Rel_Type = this.Rel_Type
            };
        }

        /// <summary>
        /// DISPLAYNAME must be set, as Trim throws on null.
        /// </summary>
        public override string ToString()
        {
            return DISPLAYNAME.Trim();
        }
    }
}

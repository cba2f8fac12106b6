/*
 * Plain record tying a relationship ID, an item, an attribute value and an operand together, with
 * the resolved SPRelation in Relationship.
 */
namespace JALVAVEL.QueryEngine
{
    public class FilteredRel
    {
        public string ID { get; set; }
        public string RelationshipID { get; set; }
        public string ItemID { get; set; }
        public string AttributeID { get; set; }
        public string AttributeValue { get; set; }
        public string Operand { get; set; }
        public SPRelation Relationship { get; set; }
    }
}

/*
 * Plain pair of an ID and a value; SPAttribut.EnumItems holds these.
 */
namespace JALVAVEL.QueryEngine
{
    public class EnumItem
    {
        public string ID { get; set; }
        public string Value { get; set; }
    }
}

// Stand-in for the product's query contracts: the data types a column filter is written for.
namespace Spi.Services.Contracts.Query
{
    public enum FilterAttributeType
    {
        NONE,
        Text,
        Number,
        Decimal,
        Date,
        Timestamp
    }
}

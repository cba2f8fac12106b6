namespace JALVAVEL.QueryEngine
{
    ////Values are used as they are stored in the database
    public enum AttributeType
    {
        /// <summary>
        /// The none.
        /// </summary>
        NONE,

        /// <summary>
        /// The string.
        /// </summary>
        String,

        /// <summary>
        /// The long.
        /// </summary>
        Long,

        /// <summary>
        /// The select list.
        /// </summary>
        SelectList,

        /// <summary>
        /// The look up.
        /// </summary>
        LookUp,

        /// <summary>
        /// The decimal.
        /// </summary>
        Decimal,

        /// <summary>
        /// The date time.
        /// </summary>
        DateTime,

        /// <summary>
        /// The expression.
        /// </summary>
        Expression,

        /// <summary>
        /// The date.
        /// </summary>
        Date
    }
}

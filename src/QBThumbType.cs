namespace JALVAVEL.QueryEngine
{
    ////Thumb Type
    public enum QBThumbType
    {
        /// <summary>
        /// The none.
        /// </summary>
        None,

        /// <summary>
        /// The item type.
        /// </summary>
        ItemType,

        /// <summary>
        /// The relasion.
        /// </summary>
        Relasion
    }
}

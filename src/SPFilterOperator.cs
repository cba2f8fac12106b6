namespace JALVAVEL.QueryEngine
{
    /// <summary>
    /// The first six members (0 to 5) are the comparison operators. FieldFilterExchange picks them
    /// out with Operator &lt;= IsGreaterThan, so their order matters. IsNull is fixed at 12,
    /// skipping 10 and 11, and IsNotNull follows as 13.
    /// </summary>
    public enum SPFilterOperator
    {
        /// <summary>
        /// A query field operator meaning less than.
        /// </summary>
        IsLessThan,

        /// <summary>
        /// A query field operator meaning less than or equal to.
        /// </summary>
        IsLessThanOrEqualTo,

        /// <summary>
        /// A query field operator meaning equal to.
        /// </summary>
        IsEqualTo,

        /// <summary>
        /// A query field operator meaning not equal to.
        /// </summary>
        IsNotEqualTo,

        /// <summary>
        /// A query field operator meaning greater than or equal to.
        /// </summary>
        IsGreaterThanOrEqualTo,

        /// <summary>
        /// A query field operator meaning greater than.
        /// </summary>
        IsGreaterThan,

        /// <summary>
        /// A query field operator meaning starts with.
        /// </summary>
        StartsWith,

        /// <summary>
        /// A query field operator meaning ends with.
        /// </summary>
        EndsWith,

        /// <summary>
        /// A query field operator meaning contains.
        /// </summary>
        Contains,

        /// <summary>
        /// A query field operator meaning does not contain.
        /// </summary>
        DoesNotContain,

        /// <summary>
        /// A query field operator meaning is null.
        /// </summary>
        IsNull = 12,

        /// <summary>
        /// A query field operator meaning is not null.
        /// </summary>
        IsNotNull
    }
}

/*
 * Signals a query definition that cannot be resolved; ConsummateXML throws it and GenerateQuery
 * turns its message into LastErrorMessage. It keeps the usual exception constructors, including
 * the protected serialization one.
 */
using System;

namespace JALVAVEL.QueryEngine
{
    [Serializable]
    public class SPQueryBuilderExption : Exception
    {
        public SPQueryBuilderExption()
        {
        }

        public SPQueryBuilderExption(String message)
            : base(message)
        {
        }

        public SPQueryBuilderExption(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected SPQueryBuilderExption(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
    
}

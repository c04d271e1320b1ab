/*
 * Declares marker methods that query lambdas can name, so that QueryUtilityMethodsHandler can find
 * calls to them in expression trees by name and emit aggregates, qualified fields, ranges and
 * lists. The bodies run only if a call is made outside a translated query, and then they always
 * throw NotSupportedException.
 */
using System;

namespace Solvotor.Opf3.Linq
{
    public static class QueryUtility
    {
        public static long Max(object member)
        {
            throw new NotSupportedException("Only allowed in LINQ queries.");
        }

        public static long Min(object member)
        {
            throw new NotSupportedException("Only allowed in LINQ queries.");
        }

        public static long Count(object member)
        {
            throw new NotSupportedException("Only allowed in LINQ queries.");
        }

        /// <summary>
        /// The entity is named by its string here and by its mapped type in the overload below;
        /// both forms pass the handler's "Field" check, because that check matches on the name
        /// alone.
        /// </summary>
        public static T Field<T>(string entity, string field)
        {
            throw new NotSupportedException("Only allowed in LINQ queries.");
        }

        public static T Field<T>(Type persistent, string field)
        {
            throw new NotSupportedException("Only allowed in LINQ queries.");
        }

        public static Boolean Between(DateTime member, DateTime begin, DateTime end)
        {
            throw new NotSupportedException("Only allowed in LINQ queries.");
        }

        /// <summary>
        /// Inline items are compiled into an array argument, which the handler reads as
        /// Arguments[1].
        /// </summary>
        public static Boolean In(object member, params object[] items)
        {
            throw new NotSupportedException("Only allowed in LINQ queries.");
        }

        public static Boolean Overlaps(DateTime begin1, DateTime end1, DateTime begin2, DateTime end2)
        {
            throw new NotSupportedException("Only allowed in LINQ queries.");
        }
    }
}

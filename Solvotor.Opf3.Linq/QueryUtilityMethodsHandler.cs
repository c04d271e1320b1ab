/*
 * Turns calls to the QueryUtility marker methods inside query expressions into text for the
 * storage's query language. CanHandle accepts a call when type is QueryUtility and the name is one
 * of seven, and Handle then switches on the same names. Nested expressions go back through
 * args.ProcessExpression. Values computed here are handed to args.AddParameter and appear in the
 * output only as the text it returns. Entity and field names pass through the storage's
 * GetValidEntityName and GetValidFieldName.
 */
using System;
using System.Reflection;
using System.Linq.Expressions;
using System.Text;

namespace Solvotor.Opf3.Linq
{
    public sealed class QueryUtilityMethodsHandler : IMethodHandler
    {
        #region IMethodHandler Members

        public bool CanHandle(MethodInfo method, Type type)
        {
            if (type == typeof(QueryUtility))
            {
                switch (method.Name)
                {
                    case "Max":
                    case "Min":
                    case "Count":
                    case "Field":
                    case "Between":
                    case "Overlaps":
                    case "In":
                        return true;
                }
            }

            return false;
        }

        public string Handle(MethodCallExpression expression, MethodHandlerArgs args)
        {
            switch (expression.Method.Name)
            {
                case "Max":
                    // The aggregate wraps whatever ProcessExpression renders for the single
                    // argument, with a leading space.
                    return String.Format(" max({0})", args.ProcessExpression(expression.Arguments[0]));
                case "Min":
                    return String.Format(" min({0})", args.ProcessExpression(expression.Arguments[0]));
                case "Count":
                    return String.Format(" count({0})", args.ProcessExpression(expression.Arguments[0]));
                case "Field":
                    return HandleFieldMethod(expression, args);
                case "Between":
                    return HandleBetweenMethod(expression, args);
                case "Overlaps":
                    return HandleOverlapsMethod(expression, args);
                case "In":
                    return HandleInMethod(expression, args);
                default:
                    throw new NotImplementedException("Method is not implemented: " + expression.Method.Name);
            }
        }

        /// <summary>
        /// Arguments[1] is the params array. Items written inline arrive as a NewArrayExpression
        /// and are rendered by ProcessExpression. A captured array arrives as a MemberExpression,
        /// is read with GetValue, and each element is turned into its own parameter.
        /// </summary>
        private string HandleInMethod(MethodCallExpression expression, MethodHandlerArgs args)
        {
            Expression items = expression.Arguments[1];
            string itemList = null;
            if (items is NewArrayExpression)
            {
                itemList = args.ProcessExpression(items);
            }
            else if (items is MemberExpression)
            {
                itemList = CreateParametersFromArray((Array)args.GetValue((MemberExpression)items), args);
            }
            else
                throw new NotSupportedException("The items of In must be an array written inline or a captured array.");

            // An empty list matches no row, and most databases reject "in ()".
            if (itemList == "()")
                return "(1 = 0)";

            return String.Format("{0} in {1}", args.ProcessExpression(expression.Arguments[0]), itemList);
        }

        /// <summary>
        /// Takes begin1, end1, begin2, end2 and emits "(begin1 &lt; end2 and end1 &gt; begin2)".
        /// Because both comparisons are strict, ranges that only touch, where end1 equals begin2,
        /// do not overlap. An argument written inline as new DateTime(...) is constructed here and
        /// sent as a parameter; any other argument goes through ProcessExpression.
        /// </summary>
        private string HandleOverlapsMethod(MethodCallExpression expression, MethodHandlerArgs args)
        {
            string[] parameters = new String[4];
            for (int i = 0; i < parameters.Length; i++)
            {
                NewExpression newExpression = expression.Arguments[i] as NewExpression;
                parameters[i] = (newExpression != null)
                    ? args.AddParameter(InvokeNewExpression<DateTime>(newExpression), typeof(DateTime))
                    : args.ProcessExpression(expression.Arguments[i]);
            }

            return String.Format("({0} < {1} and {2} > {3})", parameters[0], parameters[3], parameters[1], parameters[2]);
        }

        /// <summary>
        /// Both bounds are inclusive. Unlike Overlaps, begin and end must be written inline as new
        /// DateTime(...), because the casts to NewExpression throw InvalidCastException for any
        /// other argument.
        /// </summary>
        private static string HandleBetweenMethod(MethodCallExpression expression, MethodHandlerArgs args)
        {
            string member = args.ProcessExpression(expression.Arguments[0]);
            DateTime begin = InvokeNewExpression<DateTime>((NewExpression)expression.Arguments[1]);
            DateTime end = InvokeNewExpression<DateTime>((NewExpression)expression.Arguments[2]);
            return String.Format("(({0} >= {1}) and ({0} <= {2}))",
                member,
                args.AddParameter(begin, typeof(DateTime)),
                args.AddParameter(end, typeof(DateTime)));
        }

        /// <summary>
        /// Both arguments must be constants. For a Type, the entity name comes from its mapping's
        /// PersistentAttribute; for a string, the name is used as given. Either way the result is
        /// "entity.field".
        /// </summary>
        private static string HandleFieldMethod(MethodCallExpression expression, MethodHandlerArgs args)
        {
            ConstantExpression constantObject = (ConstantExpression)expression.Arguments[0];
            ConstantExpression constantField = (ConstantExpression)expression.Arguments[1];

            if (constantObject.Value is Type)
            {
                Mapping.TypeMapping typeMapping = Mapping.TypeMapping.GetTypeMapping((Type)constantObject.Value);
                return String.Format("{0}.{1}",
                    args.Storage.GetValidEntityName(typeMapping.PersistentAttribute.Entity),
                    args.Storage.GetValidFieldName((string)constantField.Value));
            }
            else
            {
                return String.Format("{0}.{1}",
                    args.Storage.GetValidEntityName((string)constantObject.Value),
                    args.Storage.GetValidFieldName((string)constantField.Value));
            }
        }

        /// <summary>
        /// Invokes the new expression and returns the result.
        /// </summary>
        /// <typeparam name="T">The type to return.</typeparam>
        /// <param name="expression">A NewExpression representing the construction.</param>
        /// <returns>The result of the instance creation.</returns>
        private static T InvokeNewExpression<T>(NewExpression expression)
        {
            // Each constructor argument must itself be a ConstantExpression, so new DateTime(...)
            // built from literals works, but one built from a captured variable fails at the cast.
            if (expression == null)
                throw new ArgumentNullException("expression");

            object[] parameters = new object[expression.Arguments.Count];
            for (int i = 0; i < expression.Arguments.Count; i++)
            {
                parameters[i] = ((ConstantExpression)expression.Arguments[i]).Value;
            }

            return (T)expression.Constructor.Invoke(parameters);
        }

        /// <summary>
        /// For the values 3 and 5, this returns "(" + first placeholder + ", " + second placeholder
        /// + ")", each placeholder added with the element's runtime type. An empty array returns
        /// "()", which HandleInMethod turns into "(1 = 0)".
        /// </summary>
        private static string CreateParametersFromArray(Array array, MethodHandlerArgs args)
        {
            if (array == null)
                throw new ArgumentNullException("array");

            StringBuilder builder = new StringBuilder();
            builder.Append("(");

            int count = 0;
            foreach (object value in array)
            {
                // The separator goes before every element except the first, so no trailing comma
                // is left.
                if (count > 0)
                    builder.Append(", ");

                builder.Append(args.AddParameter(value, value.GetType()));
                count++;
            }

            return builder.Append(")").ToString();
        }

        #endregion
    }
}

/*
 * Translates Contains, StartsWith and EndsWith called on strings in query expressions into a like
 * comparison. The string being searched is rendered through args.ProcessExpression. The argument
 * is read at translation time, wrapped in % wildcards according to the method, and sent as a
 * single string parameter.
 */
using System;
using System.Reflection;
using System.Linq.Expressions;

namespace Solvotor.Opf3.Linq
{
	public sealed class StringMethodsHandler : IMethodHandler
	{
		#region IMethodHandler Members

		public bool CanHandle(MethodInfo method, Type type)
		{
			if (type == typeof(string))
			{
				switch (method.Name)
				{
					case "Contains":
					case "StartsWith":
					case "EndsWith":
						return true;
				}
			}

			return false;
		}

		public string Handle(MethodCallExpression expression, MethodHandlerArgs args)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			// Object is null only for a static call; otherwise it is the string being searched and
			// becomes the left side of like.
			if (expression.Object != null)
				builder.Append(args.ProcessExpression(expression.Object));

			// The argument is either a literal or a captured member; any other expression, or a
			// null value, would leave a pattern of wildcards alone, so it throws.
			ConstantExpression constantExpression = expression.Arguments[0] as ConstantExpression;
			string parameterValue = null;

			if (constantExpression != null)
				parameterValue = constantExpression.Value.ToString();

			// A captured local or field reaches the tree as a MemberExpression, so its current
			// value is read at translation time.
			MemberExpression memberExpression = expression.Arguments[0] as MemberExpression;

			if (memberExpression != null)
			{
				object value = args.GetValue(memberExpression);
				if (value != null)
					parameterValue = value.ToString();
			}

			if (parameterValue == null)
				throw new NotSupportedException("The argument of " + expression.Method.Name + " must be a literal or a captured value that is not null.");

			switch (expression.Method.Name)
			{
				case "Contains":
					builder.Append(" like ");
					// Contains("ab") appends " like " and a parameter holding "%ab%"; StartsWith
					// gives "ab%" and EndsWith gives "%ab".
					builder.Append(args.AddParameter("%" + parameterValue + "%", typeof(string)));
					break;
				case "StartsWith":
					builder.Append(" like ");
					builder.Append(args.AddParameter(parameterValue + "%", typeof(string)));
					break;
				case "EndsWith":
					builder.Append(" like ");
					builder.Append(args.AddParameter("%" + parameterValue, typeof(string)));
					break;
				default:
					throw new NotSupportedException("Method " + expression.Method.Name + " is not supported.");
			}

			return builder.ToString();
		}

		#endregion
	}
}

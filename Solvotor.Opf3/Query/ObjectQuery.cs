using System;
using Solvotor.Opf3.Query.OPathParser;
using Solvotor.Opf3.Storages;

namespace Solvotor.Opf3.Query
{
	/// <summary>
	/// Loads the objects of T by conditions written in OPath, e.g.
	/// "Name = {0} And (Age > {1} Or Age &lt; {2}) SortBy Name Desc". Empty conditions load all.
	/// </summary>
	[Serializable]
	public sealed class ObjectQuery<T> : IQuery
	{
		private string _conditions;
		private object[] _parameters;
		private int _timeout = 30;

		public ObjectQuery(string conditions, params object[] parameters)
		{
			this._conditions = conditions ?? string.Empty;
			this._parameters = parameters ?? new object[0];
		}

		/// <summary>
		/// Parses the conditions; throws OPathException where they can't be parsed.
		/// </summary>
		internal ObjectExpression ToObjectExpression()
		{
			ObjectExpression expression = Parser.Parse(typeof(T), this._conditions, this._parameters);
			expression.Timeout = this._timeout;
			return expression;
		}

		public CompiledQuery ToCompiledQuery(IStorage storage)
		{
			return this.ToObjectExpression().ToCompiledQuery(storage);
		}

		public int Timeout
		{
			get
			{
				return this._timeout;
			}
			set
			{
				if (value < 0)
					throw new ArgumentException("Value is lower then zero.");

				this._timeout = value;
			}
		}

		public QueryTypes QueryType
		{
			get
			{
				return QueryTypes.Load;
			}
		}
	}
}

/*
 * Turns an OPath string for one persistent type into a load ObjectExpression. The constructor
 * splits the whole string into tokens up front; parsing then walks them with a single position,
 * reading the current token through Kind and Text, which return Unknown and null once past the
 * end. Member names are checked against the type's mapping as they are read, and every error
 * reports the offending token with the full OPath.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Solvotor.Opf3.Mapping;

namespace Solvotor.Opf3.Query.OPathParser
{
	/// <summary>
	/// Parses OPath conditions into an ObjectExpression:
	/// conditions [SortBy member [Asc|Desc] {, member [Asc|Desc]}], where conditions are
	/// comparisons "member comparer {n}|member" joined by And/Or and grouped by parentheses.
	/// </summary>
	internal sealed class Parser
	{
		/// <summary>
		/// Each match skips leading whitespace and takes one token: a parameter such as {3}, a
		/// comparer with the two-character ones listed first so "&lt;=" isn't read as "&lt;" then
		/// "=", a word starting with a letter or underscore, or any other single character.
		/// "Age&gt;={0}" gives Age, &gt;=, {0}, while each digit of a literal number becomes its
		/// own one-character token.
		/// </summary>
		private static readonly Regex _tokenPattern = new Regex(
			@"\s*(?:(?<p>\{\d+\})|(?<c><>|<=|>=|!=|=|<|>)|(?<w>[A-Za-z_][A-Za-z0-9_]*)|(?<o>\S))", RegexOptions.Compiled);

		private readonly string _oPath;
		private readonly object[] _parameters;
		private readonly TypeMapping _mapping;
		private readonly List<KeyValuePair<TokenKinds, string>> _tokenList = new List<KeyValuePair<TokenKinds, string>>();
		private int _position;

		private Parser(Type type, string oPath, object[] parameters)
		{
			this._oPath = oPath;
			this._parameters = parameters;
			this._mapping = TypeMapping.GetTypeMapping(type);

			foreach (Match match in _tokenPattern.Matches(oPath))
			{
				string text = match.Value.Trim();
				this._tokenList.Add(new KeyValuePair<TokenKinds, string>(GetKind(match, text), text));
			}
		}

		/// <summary>
		/// Words are matched case-insensitively: And and Or join conditions, Like compares, SortBy
		/// starts sorting, Asc and Desc give the order, and any other word counts as a member name.
		/// Single characters other than parentheses, such as the comma between sort members, are
		/// Unknown.
		/// </summary>
		private static TokenKinds GetKind(Match match, string text)
		{
			if (match.Groups["p"].Success)
				return TokenKinds.Parameter;
			if (match.Groups["c"].Success)
				return TokenKinds.Comparer;
			if (text == "(")
				return TokenKinds.OpenParenthesis;
			if (text == ")")
				return TokenKinds.CloseParenthesis;
			if (!match.Groups["w"].Success)
				return TokenKinds.Unknown;

			switch (text.ToLowerInvariant())
			{
				case "and":
				case "or":
					return TokenKinds.Concat;
				case "like":
					return TokenKinds.Comparer;
				case "sortby":
					return TokenKinds.SortBy;
				case "asc":
				case "desc":
					return TokenKinds.Command;
				default:
					return TokenKinds.Member;
			}
		}

		public static ObjectExpression Parse(Type type, string oPath, object[] parameters)
		{
			return new Parser(type, oPath, parameters).Parse();
		}

		private ObjectExpression Parse()
		{
			ObjectExpression expression = new ObjectExpression(QueryTypes.Load, this._mapping.PersistentType, this._mapping.PersistentAttribute);

			// An empty OPath yields an expression with no items; one that begins with SortBy has
			// sorting only.
			if (this._tokenList.Count > 0 && this.Kind != TokenKinds.SortBy)
			{
				OEWhereCondition where = new OEWhereCondition();
				this.ParseConditions(where);
				expression.Items.Add(where);
			}

			if (this.Kind == TokenKinds.SortBy)
			{
				// The increment skips the SortBy keyword on the first pass and the comma on later
				// ones. "SortBy Age Desc, Name" gives Age descending, then Name ascending, the
				// default when no Asc or Desc follows.
				do
				{
					this._position++;
					OEMember member = this.ParseMember();
					SortOrders order = SortOrders.Ascending;
					if (this.Kind == TokenKinds.Command)
					{
						if (string.Equals(this.Text, "desc", StringComparison.OrdinalIgnoreCase))
							order = SortOrders.Descending;
						this._position++;
					}

					OESortByMember sortBy = new OESortByMember(order);
					sortBy.Items.Add(member);
					expression.Items.Add(sortBy);
				}
				while (this.Text == ",");
			}

			// Any token left over, such as a stray parenthesis, fails the parse instead of being
			// ignored.
			if (this._position < this._tokenList.Count)
				throw this.Error("Unexpected token.");

			return expression;
		}

		/// <summary>
		/// Reads condition {And|Or condition}; a parenthesized group becomes one condition whose
		/// items are the inner conditions, parsed recursively, and the loop stops at the first
		/// token that isn't And or Or.
		/// </summary>
		private void ParseConditions(OEItem parent)
		{
			while (true)
			{
				OECondition condition = new OECondition();
				if (this.Kind == TokenKinds.OpenParenthesis)
				{
					string open = this.Text;
					this._position++;
					this.ParseConditions(condition);
					if (this.Kind != TokenKinds.CloseParenthesis)
						throw new OPathException("Missing closing parenthesis.", open, this._oPath);
					this._position++;
				}
				else
				{
					OEMember member = this.ParseMember();
					if (this.Kind != TokenKinds.Comparer)
						throw this.Error("Comparer expected.");

					condition.Items.Add(member);
					// "!=" is stored as "<>"; other comparers, Like included, keep their text as
					// written.
					condition.Items.Add(new OEComparer(this.Text == "!=" ? "<>" : this.Text));
					this._position++;
					// The right side is either a parameter or another mapped member of the same
					// type; a literal value fails in ParseMember.
					condition.Items.Add(this.Kind == TokenKinds.Parameter ? this.ParseParameter(member) : this.ParseMember());
				}
				parent.Items.Add(condition);

				if (this.Kind != TokenKinds.Concat)
					return;

				parent.Items.Add(new OEConcat(this.Text));
				this._position++;
			}
		}

		private OEMember ParseMember()
		{
			IMemberInfo mi = this.Kind == TokenKinds.Member ? this._mapping.Members.GetMemberInfoByName(this.Text) : null;
			if (mi == null)
				throw this.Error("Member expected: the type " + this._mapping.PersistentType + " has no mapped member of this name.");

			this._position++;
			return new OEMember(mi.Name, mi.FieldAttribute, this._mapping.PersistentAttribute);
		}

		private OEParameter ParseParameter(OEMember member)
		{
			// The braces are stripped, so "{12}" gives index 12, and the pattern admits only
			// digits, so it is never negative. The parameter's type is the member's mapped type,
			// not the type of the value passed in.
			int index = int.Parse(this.Text.Substring(1, this.Text.Length - 2));
			if (index >= this._parameters.Length)
				throw this.Error("No parameter given for this index.");

			this._position++;
			return new OEParameter(this._parameters[index], this._mapping.Members.GetMemberInfoByName(member.Name).MemberType);
		}

		private OPathException Error(string message)
		{
			return new OPathException(message, this._position < this._tokenList.Count ? this.Text : string.Empty, this._oPath);
		}

		private TokenKinds Kind
		{
			get
			{
				return this._position < this._tokenList.Count ? this._tokenList[this._position].Key : TokenKinds.Unknown;
			}
		}

		private string Text
		{
			get
			{
				return this._position < this._tokenList.Count ? this._tokenList[this._position].Value : null;
			}
		}
	}
}

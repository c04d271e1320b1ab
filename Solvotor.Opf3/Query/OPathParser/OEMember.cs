/*
 * Represents a mapped member inside a parsed OPath expression, carrying the member's name together
 * with its field attribute and the entity's persistent attribute, both taken from the mapping
 * during parsing.
 */
using System;

namespace Solvotor.Opf3.Query.OPathParser
{
	[Serializable]
	public sealed class OEMember : OEItem
	{
		private string _name;
		private FieldAttribute _fieldAttribute;
		private PersistentAttribute _persistentAttribute;

		/// <summary>
		/// The member's name and the field and entity it maps to.
		/// </summary>
		internal OEMember(string name, FieldAttribute fieldAttribute, PersistentAttribute persistentAttribute)
		{
			this._name = name;
			this._fieldAttribute = fieldAttribute;
			this._persistentAttribute = persistentAttribute;
		}

		public string Name
		{
			get
			{
				return this._name;
			}
		}

		public FieldAttribute FieldAttribute
		{
			get
			{
				return this._fieldAttribute;
			}
		}

		public PersistentAttribute PersistentAttribute
		{
			get
			{
				return this._persistentAttribute;
			}
		}
	}
}

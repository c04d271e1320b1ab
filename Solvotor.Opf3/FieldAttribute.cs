using System;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Maps a property or field to a field of the entity.
	/// </summary>
	[Serializable]
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class FieldAttribute : Attribute
	{
		private string _fieldName;
		private bool _identifier;
		private bool _autoNumber;
		private bool _allowDBNull = true;
		private PersistBehaviours _persistBehaviours = PersistBehaviours.None;

		public FieldAttribute(string fieldName)
		{
			if (fieldName == null)
				throw new ArgumentNullException("fieldName");

			this._fieldName = fieldName;
		}

		public string FieldName
		{
			get
			{
				return this._fieldName;
			}
		}

		/// <summary>
		/// The member is part of the object's identifier (primary key).
		/// </summary>
		public bool Identifier
		{
			get
			{
				return this._identifier;
			}
			set
			{
				this._identifier = value;
			}
		}

		/// <summary>
		/// The storage sets the value on insert.
		/// </summary>
		public bool AutoNumber
		{
			get
			{
				return this._autoNumber;
			}
			set
			{
				this._autoNumber = value;
			}
		}

		public bool AllowDBNull
		{
			get
			{
				return this._allowDBNull;
			}
			set
			{
				this._allowDBNull = value;
			}
		}

		public PersistBehaviours PersistBehaviours
		{
			get
			{
				return this._persistBehaviours;
			}
			set
			{
				this._persistBehaviours = value;
			}
		}
	}
}

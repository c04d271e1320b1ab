using System;

namespace Solvotor.Opf3.Relations
{
	/// <summary>
	/// Marks a holder member as a relation. RelatedProperties pairs the parent's members with the
	/// child's, as "ParentMember = ChildMember", several pairs separated by commas. With a
	/// WeakPersistent (link) class, RelatedProperties pairs the parent's members with the link
	/// class's and WeakRelatedProperties the child's members with the link class's.
	/// </summary>
	[Serializable]
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class RelationAttribute : Attribute
	{
		private string _name;
		private string _relatedProperties;
		private string _weakRelatedProperties;
		private Type _weakPersistent;
		private PersistRelationships _persistRelationship = PersistRelationships.ParentFirst;

		public RelationAttribute(string relatedProperties)
		{
			if (relatedProperties == null)
				throw new ArgumentNullException("relatedProperties");

			this._relatedProperties = relatedProperties;
		}

		/// <summary>
		/// The relation's name; the member's name when not set.
		/// </summary>
		public string Name
		{
			get
			{
				return this._name;
			}
			set
			{
				this._name = value;
			}
		}

		public string RelatedProperties
		{
			get
			{
				return this._relatedProperties;
			}
		}

		public string WeakRelatedProperties
		{
			get
			{
				return this._weakRelatedProperties;
			}
			set
			{
				this._weakRelatedProperties = value;
			}
		}

		public Type WeakPersistent
		{
			get
			{
				return this._weakPersistent;
			}
			set
			{
				this._weakPersistent = value;
			}
		}

		public PersistRelationships PersistRelationship
		{
			get
			{
				return this._persistRelationship;
			}
			set
			{
				this._persistRelationship = value;
			}
		}
	}
}

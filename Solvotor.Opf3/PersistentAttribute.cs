using System;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Marks a class as persistent and names the entity (table or view) that stores it.
	/// </summary>
	[Serializable]
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public sealed class PersistentAttribute : Attribute
	{
		private string _entity;
		private PersistentRights _rights = PersistentRights.All;

		public PersistentAttribute()
		{
		}

		public PersistentAttribute(string entity)
		{
			this._entity = entity;
		}

		public string Entity
		{
			get
			{
				return this._entity;
			}
			set
			{
				this._entity = value;
			}
		}

		public PersistentRights Rights
		{
			get
			{
				return this._rights;
			}
			set
			{
				this._rights = value;
			}
		}
	}
}

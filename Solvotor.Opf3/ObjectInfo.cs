using System;

namespace Solvotor.Opf3
{
	/// <summary>
	/// What the context knows of an object: its state and the member values it had when it was
	/// last loaded or persisted.
	/// </summary>
	[Serializable]
	public sealed class ObjectInfo
	{
		private ObjectStates _objectState = ObjectStates.None;
		private bool _markedForDeletion;
		private object[] _values;

		internal ObjectInfo()
		{
		}

		public ObjectStates ObjectState
		{
			get
			{
				return this._objectState;
			}
			internal set
			{
				this._objectState = value;
			}
		}

		/// <summary>
		/// The object is deleted the next time it is persisted.
		/// </summary>
		public bool MarkedForDeletion
		{
			get
			{
				return this._markedForDeletion;
			}
			internal set
			{
				this._markedForDeletion = value;
			}
		}

		/// <summary>
		/// The mapped members' values at the last load or persist; null while the storage has no row.
		/// </summary>
		internal object[] Values
		{
			get
			{
				return this._values;
			}
			set
			{
				this._values = value;
			}
		}

		internal ObjectInfo Clone()
		{
			return (ObjectInfo)this.MemberwiseClone();
		}

		internal void Restore(ObjectInfo state)
		{
			this._objectState = state._objectState;
			this._markedForDeletion = state._markedForDeletion;
			this._values = state._values;
		}
	}
}

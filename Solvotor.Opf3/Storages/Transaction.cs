using System;
using System.Collections.Generic;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// A transaction of a storage. The context hands it each ObjectInfo before changing it inside
	/// the transaction; a rollback puts each back as it was.
	/// </summary>
	public abstract class Transaction
	{
		/// <summary>
		/// The states an ObjectInfo had before each change recorded, newest on top.
		/// </summary>
		private Dictionary<ObjectInfo, Stack<ObjectInfo>> _states = new Dictionary<ObjectInfo, Stack<ObjectInfo>>();

		internal event EventHandler<EventArgs> Committed;
		internal event EventHandler<EventArgs> RolledBack;

		internal void Register(ObjectInfo oi)
		{
			this.AddObjectInfo(oi);
		}

		protected virtual void AddObjectInfo(ObjectInfo oi)
		{
			if (oi == null)
				throw new ArgumentNullException("oi");

			Stack<ObjectInfo> states;
			if (!this._states.TryGetValue(oi, out states))
				this._states.Add(oi, states = new Stack<ObjectInfo>());

			states.Push(oi.Clone());
		}

		/// <summary>
		/// Undoes the newest change recorded for the ObjectInfo.
		/// </summary>
		protected virtual void RollbackObjectInfo(ObjectInfo oi)
		{
			Stack<ObjectInfo> states;
			if (this._states.TryGetValue(oi, out states) && states.Count > 0)
				oi.Restore(states.Pop());
		}

		public virtual void Commit()
		{
			this._states.Clear();
			if (this.Committed != null)
				this.Committed(this, EventArgs.Empty);
		}

		/// <summary>
		/// Puts every ObjectInfo back in the state it had before the transaction changed it.
		/// </summary>
		public virtual void Rollback()
		{
			foreach (KeyValuePair<ObjectInfo, Stack<ObjectInfo>> pair in this._states)
			{
				if (pair.Value.Count > 0)
					pair.Key.Restore(pair.Value.ToArray()[pair.Value.Count - 1]);
			}
			this._states.Clear();

			if (this.RolledBack != null)
				this.RolledBack(this, EventArgs.Empty);
		}
	}
}

/*
 * Event data carrying the object about to be persisted; the constructor rejects null, so Object is
 * never null.
 */
using System;

namespace Solvotor.Opf3
{
	[Serializable]
	public sealed class BeforeObjectPersistingEventArgs : EventArgs
	{
		private object _obj;

		internal BeforeObjectPersistingEventArgs(object obj)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			this._obj = obj;
		}

		public object Object
		{
			get
			{
				return this._obj;
			}
		}
	}
}

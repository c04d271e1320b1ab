using System;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Passed to an IRelationsNotification object around persisting its relations.
	/// </summary>
	public sealed class RelationsNotificationEventArgs : EventArgs
	{
		private ObjectContext _context;

		internal RelationsNotificationEventArgs(ObjectContext context)
		{
			this._context = context;
		}

		public ObjectContext Context
		{
			get
			{
				return this._context;
			}
		}
	}
}

using System;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Passed to an IObjectNotification object around its loading and persisting.
	/// </summary>
	public sealed class ObjectNotificationEventArgs : EventArgs
	{
		private ObjectContext _context;

		internal ObjectNotificationEventArgs(ObjectContext context)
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

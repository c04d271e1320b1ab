/*
 * Callback contract with before and after hooks for population, insert, update, delete and
 * mark-deleted; each hook takes the same event-args type.
 */
namespace Solvotor.Opf3
{
	public interface IObjectNotification
	{
		#region Populated/Loaded

		void OnBeforePopulated(ObjectNotificationEventArgs e);
		void OnAfterPopulated(ObjectNotificationEventArgs e);

		#endregion

		#region Insert

		void OnBeforeInsert(ObjectNotificationEventArgs e);
		void OnAfterInsert(ObjectNotificationEventArgs e);

		#endregion

		#region Update

		void OnBeforeUpdate(ObjectNotificationEventArgs e);
		void OnAfterUpdate(ObjectNotificationEventArgs e);

		#endregion

		#region Delete

		void OnBeforeDelete(ObjectNotificationEventArgs e);
		void OnAfterDelete(ObjectNotificationEventArgs e);

		#endregion

		#region MarkDeleted

		/// <summary>
		/// Marking deleted has its own pair of hooks, separate from the Delete pair.
		/// </summary>
		void OnBeforeMarkDeleted(ObjectNotificationEventArgs e);
		void OnAfterMarkDeleted(ObjectNotificationEventArgs e);

		#endregion
	}
}

/*
 * Before and after hooks around persisting an object's relations.
 */
namespace Solvotor.Opf3
{
	public interface IRelationsNotification
	{
		void OnBeforeRelationsPersist(RelationsNotificationEventArgs e);
		void OnAfterRelationsPersist(RelationsNotificationEventArgs e);
	}
}

/*
 * Hooks for concurrency control before and after insert and update, before delete and after load;
 * each takes the object and event data.
 */
namespace Solvotor.Opf3.Concurrency
{
	public interface IConcurrencyManager
	{
		void OnBeforeUpdate<T>(T obj, ConcurrencyManagerEventArgs e);
		void OnAfterUpdate<T>(T obj, ConcurrencyManagerEventArgs e);

		void OnBeforeInsert<T>(T obj, ConcurrencyManagerEventArgs e);
		void OnAfterInsert<T>(T obj, ConcurrencyManagerEventArgs e);

		void OnBeforeDelete<T>(T obj, ConcurrencyManagerEventArgs e);
		void OnAfterLoad<T>(T obj, ConcurrencyManagerEventArgs e);
	}
}

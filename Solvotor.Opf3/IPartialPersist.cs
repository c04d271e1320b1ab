/*
 * Lets an object decide, by member name and operation, which members are persisted.
 */
namespace Solvotor.Opf3
{
	public interface IPartialPersist
	{
		bool IsMemberToPersist(string name, PersistentOperations operation);
		bool HasMembersToPersist { get; }
	}
}

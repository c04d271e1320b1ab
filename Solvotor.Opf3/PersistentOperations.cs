/*
 * Single operation values, not flags, passed to IPartialPersist.IsMemberToPersist.
 */
namespace Solvotor.Opf3
{
	public enum PersistentOperations
	{
		Load,
		Insert,
		Update,
		Delete
	}
}

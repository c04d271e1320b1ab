/*
 * The relation holders skip saving many-to-many links when the parent's state is Deleted.
 */
using System;

namespace Solvotor.Opf3
{
	[Serializable]
	public enum ObjectStates
	{
		None,
		Loaded,
		Inserted,
		Updated,
		Deleted
	}
}

/*
 * Whether the parent or the child is persisted first.
 */
using System;

namespace Solvotor.Opf3.Relations
{
	[Serializable]
	public enum PersistRelationships
	{
		ParentFirst,
		ChildFirst
	}
}

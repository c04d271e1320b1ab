/*
 * Relation holders return early at Flat, and under FirstLevel they persist their children Flat.
 */
using System;

namespace Solvotor.Opf3
{
	[Serializable]
	public enum PersistDepths
	{
		None,
		Flat,
		FirstLevel,
		FullObjectGraph
	}
}

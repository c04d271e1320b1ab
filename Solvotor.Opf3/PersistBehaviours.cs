/*
 * Flags: combining DontInsert and DontUpdate gives the value 3, which blocks both.
 */
using System;

namespace Solvotor.Opf3
{
	[Serializable]
	[Flags]
	public enum PersistBehaviours
	{
		None = 0,
		DontInsert = 1,
		DontUpdate = 2
	}
}

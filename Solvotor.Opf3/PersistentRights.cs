/*
 * Flag values; All is 15, the sum of Load, Insert, Update and Delete.
 */
using System;

namespace Solvotor.Opf3
{
	[Serializable]
	[Flags]
	public enum PersistentRights
	{
		None = 0,
		Load = 1,
		Insert = 2,
		Update = 4,
		Delete = 8,
		All = 15
	}
}

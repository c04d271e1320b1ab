/*
 * Query kinds, with Unknown as the last value.
 */
using System;

namespace Solvotor.Opf3.Query
{
	[Serializable]
	public enum QueryTypes
	{
		Insert,
		Update,
		Load,
		Delete,
		Unknown
	}
}

/*
 * Sealed exception type with the standard message and inner-exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Solvotor.Opf3
{
	[Serializable]
	public sealed class ConstraintException : Exception
	{
		/// <summary>
		/// The private serialization constructor lets this Serializable exception be rebuilt from
		/// serialized data.
		/// </summary>
		private ConstraintException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public ConstraintException()
		{
		}

		public ConstraintException(string message)
			: base(message)
		{
		}

		public ConstraintException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}

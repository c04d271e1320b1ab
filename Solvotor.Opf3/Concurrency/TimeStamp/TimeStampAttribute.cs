using System;

namespace Solvotor.Opf3.Concurrency.TimeStamp
{
	/// <summary>
	/// Marks at most one member per declaration as the timestamp used for concurrency checks.
	/// </summary>
	[Serializable]
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class TimeStampAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TimeStampAttribute"/> class.
		/// </summary>
		public TimeStampAttribute()
		{
		}
	}
}

using System;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Creates the objects the library fills.
	/// </summary>
	public sealed class ObjectPool
	{
		private static readonly ObjectPool _current = new ObjectPool();

		private ObjectPool()
		{
		}

		public static ObjectPool Current
		{
			get
			{
				return _current;
			}
		}

		/// <summary>
		/// Creates an object through its public or private constructor without arguments.
		/// </summary>
		public object GetObject(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			return Activator.CreateInstance(type, true);
		}
	}
}

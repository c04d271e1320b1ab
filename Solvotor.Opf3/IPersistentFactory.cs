/*
 * Factory contract that creates an instance of a given type from an argument array.
 */
using System;

namespace Solvotor.Opf3
{
	public interface IPersistentFactory
	{
		object CreateInstance(Type type, object[] parameters);
	}
}

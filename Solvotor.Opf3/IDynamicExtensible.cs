/*
 * Exposes a string-keyed dictionary of values as UnknownFields.
 */
using System.Collections.Generic;

namespace Solvotor.Opf3
{
	public interface IDynamicExtensible
	{
		IDictionary<string,object> UnknownFields { get; }
	}
}

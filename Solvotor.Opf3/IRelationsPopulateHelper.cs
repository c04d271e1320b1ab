/*
 * The relation holders call RelationIsHandled first; when it returns true, the result of
 * GetRelatedObject replaces loading by query.
 */
using Solvotor.Opf3.Relations;

namespace Solvotor.Opf3
{
	public interface IRelationsPopulateHelper
	{
		bool RelationIsHandled(string relationName, RelationInformation info);
		object GetRelatedObject(string relationName, RelationInformation info);
	}
}

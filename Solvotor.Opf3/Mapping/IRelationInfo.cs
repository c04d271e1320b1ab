/*
 * Describes one relation: its parent, child and weak type mappings, their related property pairs,
 * the relation attribute, and the holder for a given object.
 */
using Solvotor.Opf3.Relations;

namespace Solvotor.Opf3.Mapping
{
	public interface IRelationInfo
	{
		TypeMapping ChildTypeMapping { get; }
		ObjectHolderBase GetObjectHolder(object obj);
		TypeMapping ParentTypeMapping { get; }
		IRelatedPropertiesPairCollection RelatedProperties { get; }
		RelationAttribute RelationAttribute { get; }
		IRelatedPropertiesPairCollection WeakRelatedProperties { get; }
		TypeMapping WeakTypeMapping { get; }
	}
}

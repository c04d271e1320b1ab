/*
 * Pairs a parent member with its related child member.
 */
namespace Solvotor.Opf3.Mapping
{
	public interface IRelatedPropertiesPair
	{
		IMemberInfo ChildMember { get; }
		IMemberInfo ParentMember { get; }
	}
}

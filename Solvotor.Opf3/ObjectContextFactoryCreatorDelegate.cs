/*
 * Parameterless delegate that returns an ObjectContext.
 */
namespace Solvotor.Opf3
{
	public delegate ObjectContext ObjectContextFactoryCreatorDelegate();
}

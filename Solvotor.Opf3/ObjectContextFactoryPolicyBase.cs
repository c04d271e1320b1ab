namespace Solvotor.Opf3
{
	/// <summary>
	/// Decides which ObjectContext the ObjectContextFactory hands out.
	/// </summary>
	public abstract class ObjectContextFactoryPolicyBase
	{
		public abstract ObjectContext GetObjectContext();
	}
}

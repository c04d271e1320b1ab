using System;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Hands out a new ObjectContext from the creator delegate on each call.
	/// </summary>
	public sealed class ObjectContextFactoryCreatorPolicy : ObjectContextFactoryPolicyBase
	{
		private ObjectContextFactoryCreatorDelegate _creator;

		public ObjectContextFactoryCreatorPolicy(ObjectContextFactoryCreatorDelegate creator)
		{
			if (creator == null)
				throw new ArgumentNullException("creator");

			this._creator = creator;
		}

		public override ObjectContext GetObjectContext()
		{
			return this._creator();
		}
	}
}

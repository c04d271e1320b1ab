using System;

namespace Solvotor.Opf3
{
    /// <summary>
    /// Represents a global factory for object contexts.
    /// </summary>
    public sealed class ObjectContextFactory
    {
        #region Private Members
        /// <summary>
        /// Null until set. GetObjectContext throws NotSupportedException while no policy is set.
        /// </summary>
        private ObjectContextFactoryPolicyBase _policy;
        private static readonly ObjectContextFactory _current = new ObjectContextFactory();
        #endregion

        #region Current
        /// <summary>
        /// Gets the one factory of the process.
        /// </summary>
        public static ObjectContextFactory Current
        {
            get
            {
                return _current;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// The constructor is internal, so instances are only created inside this assembly.
        /// </summary>
        internal ObjectContextFactory()
        {
        }
        #endregion

        #region GetObjectContext
        /// <summary>
        /// Gets an <see cref="ObjectContext"/> object.
        /// </summary>
        public ObjectContext GetObjectContext()
        {
            if (_policy == null)
                throw new NotSupportedException("No policy set. Please set a policy at the Policy property.");

            return _policy.GetObjectContext();
        }
        #endregion

        #region GetObjectContext<T>
        /// <summary>
        /// Gets an <see cref="ObjectContext"/> object.
        /// </summary>
        /// <typeparam name="T">The <see cref="ObjectContext"/> type.</typeparam>
        public T GetObjectContext<T>() where T : ObjectContext
        {
            // Throws InvalidCastException if the policy returns a context that is not a T.
            return (T)GetObjectContext();
        }
        #endregion

        #region Policy
        /// <summary>
        /// Gets the <see cref="ObjectContextFactoryPolicyBase"/> object that defines the policy for this <see cref="ObjectContextFactory"/> object.
        /// </summary>
        public ObjectContextFactoryPolicyBase Policy
        {
            get
            {
                return _policy;
            }
            set
            {
                // Not checked for null. Setting null makes GetObjectContext throw again.
                _policy = value;
            }
        }
        #endregion
    }
}

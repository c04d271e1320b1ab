/*
 * Carries the object's ObjectInfo and the ObjectContext to handlers of concurrency-manager events.
 * Only code in this assembly can create it. The constructor refuses null for either argument, and
 * both values are read-only afterwards, so handlers always get non-null references that do not
 * change.
 */
using System;

using Solvotor.Opf3;

namespace Solvotor.Opf3.Concurrency
{
    /// <summary>
    /// Holds state information for various ConcurrencyManager events.
    /// </summary>
    [Serializable]
    public sealed class ConcurrencyManagerEventArgs : EventArgs
    {
        #region Private Members
        private ObjectInfo _objectInfo;        
        private ObjectContext _context;
        #endregion

        #region Constructor
        internal ConcurrencyManagerEventArgs(ObjectInfo objectInfo, ObjectContext context)
        {
            // Both checks run before any field is set, so a failed call never yields a half-filled
            // instance.
            if (objectInfo == null)
                throw new ArgumentNullException("objectInfo");

            if (context == null)
                throw new ArgumentNullException("context");

            _objectInfo = objectInfo;            
            _context = context;
        }
        #endregion

        #region ObjectInfo
        /// <summary>
        /// Gets information about the object.
        /// </summary>
        public ObjectInfo ObjectInfo
        {
            get
            {
                return _objectInfo;
            }
        }
        #endregion

        #region Context
        /// <summary>
        /// Returns an <see cref="ObjectContext"/> instance.
        /// </summary>
        public ObjectContext Context
        {
            get
            {
                return _context;
            }
        }
        #endregion
    }
}

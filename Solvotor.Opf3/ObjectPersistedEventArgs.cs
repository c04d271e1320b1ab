using System;

namespace Solvotor.Opf3
{
    /// <summary>
    /// Holds state information for ObjectPersisted events.
    /// </summary>
    [Serializable]
    public sealed class ObjectPersistedEventArgs : EventArgs
    {
        #region Private Members
        private ObjectInfo _objectInfo;
        private object _obj;
        private bool _successfully;
        #endregion

        #region Constructor
        /// <summary>
        /// obj and objectInfo must not be null. Successfully tells handlers whether the persist
        /// succeeded.
        /// </summary>
        internal ObjectPersistedEventArgs(object obj, ObjectInfo objectInfo, bool successfully)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            if (objectInfo == null)
                throw new ArgumentNullException("objectInfo");

            _objectInfo = objectInfo;
            _obj = obj;
            _successfully = successfully;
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

        #region Object
        /// <summary>
        /// Gets the object.
        /// </summary>
        public object Object
        {
            get
            {
                return _obj;
            }
        }
        #endregion

        #region Successfully
        /// <summary>
        /// Gets a value indicating whether the object was persisted successfully.
        /// </summary>
        public bool Successfully
        {
            get
            {
                return _successfully;
            }
        }
        #endregion
    }
}

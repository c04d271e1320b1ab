using System.Collections.Generic;

namespace Solvotor.Opf3.Storages.MsSql
{
    /// <summary>
    /// Represents a save point of a <see cref="MsSqlTransaction"/> and the object infos recorded
    /// since it was created.
    /// </summary>
    public sealed class MsSqlSavePoint
    {
        #region Private Members
        private string _name;
        private List<ObjectInfo> _objectInfos = new List<ObjectInfo>();
        #endregion

        #region Constructor
        internal MsSqlSavePoint(string name)
        {
            _name = name;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the name of the save point.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
        }

        internal List<ObjectInfo> ObjectInfos
        {
            get
            {
                return _objectInfos;
            }
        }
        #endregion
    }
}

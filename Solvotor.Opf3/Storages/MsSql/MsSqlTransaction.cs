using System;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Solvotor.Opf3.Storages.MsSql
{
    /// <summary>
    /// Represents an mssql transaction.
    /// </summary>
    public class MsSqlTransaction : SqlTransactionBase
    {
        #region Private Members
        /// <summary>
        /// Shared by all transactions, so each root savepoint gets its own suffix. It wraps around
        /// before long.MaxValue.
        /// </summary>
        private static long _rootIndex = 0;
        private Stack<MsSqlSavePoint> _savePoints = new Stack<MsSqlSavePoint>();
        /// <summary>
        /// For example, when the counter reaches 3 the root becomes "__msql_spoint__#3".
        /// </summary>
        private string _root = "__msql_spoint__#";
        #endregion

        #region Constructor
        internal MsSqlTransaction(SqlTransaction transaction) :
            base(transaction)
        {            
            _rootIndex = (_rootIndex + 1) % (long.MaxValue - 1);
            _root += _rootIndex;

            // The root savepoint is created at once, so the stack has an entry for AddObjectInfo
            // from the start.
            CreateSavePoint(_root);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the root name of the <see cref="MsSqlSavePoint"/>.
        /// </summary>
        protected string Root
        {
            get
            {
                return _root;
            }
        }
        #endregion

        #region AddObjectInfo

        /// <summary>
        /// It adds a object info to the current save point.
        /// </summary>
        /// <param name="oi">Object info which is added.</param>
        protected override void AddObjectInfo(ObjectInfo oi)
        {
            base.AddObjectInfo(oi);

            // Object infos are recorded at the newest savepoint. Rolling back to a savepoint
            // therefore undoes the objects recorded at it and at every later one.
            MsSqlSavePoint msSqlSavePoint = _savePoints.Peek();

            msSqlSavePoint.ObjectInfos.Add(oi);
        }
        #endregion

        #region CreateSavePoint
        /// <summary>
        /// Creates a new save point.
        /// </summary>
        /// <param name="name">The name of the save point.</param>
        public MsSqlSavePoint CreateSavePoint(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            ((SqlTransaction)InnerTransaction).Save(name);

            MsSqlSavePoint savePoint = new MsSqlSavePoint(name);

            _savePoints.Push(savePoint);

            return savePoint;
        }
        #endregion CreateSavePoint

        #region Rollback
        /// <summary>
        /// Rollback all statements to a save point. If no save point exists all statements will
        /// be rollbacked.
        /// </summary>
        /// <param name="savePoint">The name of save point.</param>
        public void Rollback(MsSqlSavePoint savePoint)
        {
            if (savePoint == null)
                throw new ArgumentNullException("savePoint");

            Rollback(savePoint.Name);
        }

        /// <summary>
        /// Rollback all statements to a save point. If no save point exists all statements will
        /// be rollbacked.
        /// </summary>
        /// <param name="savePoint">The save point.</param>
        public void Rollback(string savePoint)
        {
            // The database is rolled back first. The object infos of the named savepoint and of every
            // later one are then rolled back, newest first; the later ones are popped, the named one kept.
            // A name that is not on the stack rolls back all of them and keeps the root.
            if (savePoint == null)
                throw new ArgumentNullException("savePoint");

            ((SqlTransaction)InnerTransaction).Rollback(savePoint);     
       
            MsSqlSavePoint msSqlSavePoint;

            // Arbeite alle Savepoints ab bis zum angegebenen
            while ((msSqlSavePoint = _savePoints.Peek()) != null)
            {
                foreach (ObjectInfo oi in msSqlSavePoint.ObjectInfos)
                {
                    RollbackObjectInfo(oi);
                }
                msSqlSavePoint.ObjectInfos.Clear();

                // Savepoint
                if (msSqlSavePoint.Name == savePoint || _savePoints.Count == 1)
                    break;
                _savePoints.Pop();
            }
        }
        #endregion
        #region Rollback
        /// <summary>
        /// Rolls back a transaction from a pending state.
        /// </summary>
        public override void Rollback()
        {
            base.Rollback();
            // A full rollback discards every savepoint, including the root.
            _savePoints.Clear();
        }
        #endregion                     
    }
}

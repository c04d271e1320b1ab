using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Storages;
using System.Data;

namespace Solvotor.Opf3.Linq {
    /// <summary>
    /// Konkrete Instanz eines IQuery von Linq.
    /// </summary>
    public sealed class LinqQuery<T> : Solvotor.Opf3.Linq.ILinqQuery, Solvotor.Opf3.Query.IQuery, IEnumerable<T>, IEnumerable {
        #region fields
        ObjectContext _context;
        /// <summary>
        /// Seconds; 0 means no limit.
        /// </summary>
        int _timeout = 30;
        ExpressionsBag _expressions = new ExpressionsBag();
        #endregion fields

        #region lifecycle
        // Internal because there should not be created instances of LinqQuery outside of the ObjectContext class.
        internal LinqQuery(ObjectContext context) {
            // A query is always bound to a context, which supplies the storage and execution.
            if (context == null) throw new ArgumentNullException("context");
            _context = context;
        }
        #endregion  lifecycle

        #region ILinqQuery Members
        ExpressionsBag ILinqQuery.Expressions {
            get { return _expressions; }
        }

        Type ILinqQuery.PersistentType {
            get { return typeof(T); }
        }

        ObjectContext ILinqQuery.Context {
            get { return _context; }
        }

        #endregion
        #region internal members
        internal ExpressionsBag Expressions {
            get { return _expressions; }
        }

        /// <summary>
        /// Derives a query with a new element type that keeps the context and timeout. The bag is
        /// copied so that chaining further operators leaves this query unchanged.
        /// </summary>
        internal LinqQuery<TResult> Clone<TResult>() {
            LinqQuery<TResult> query = new LinqQuery<TResult>(_context);
            query._timeout = _timeout;
            query._expressions = (ExpressionsBag)_expressions.Clone();
            return query;
        }
        #endregion internal members

        #region IQuery Members
        /// <summary>
        /// Converts the LinqQuery to a CompiledQuery instance which is uses by storage backends to
        /// generate a valid SQL statement.
        /// </summary>
        /// <param name="storage"></param>
        /// <returns></returns>
        public CompiledQuery ToCompiledQuery(IStorage storage) {
            if (storage == null) throw new ArgumentNullException("storage");
            // The storage picks the builder that reports support for this query.
            IStorageCommandBuilder builder = storage.StorageCommandBuilders.GetStorageCommandBuilder(this);
            return builder.ToCompiledQuery(storage, this);
        }

        /// <summary>
        /// Specifies the query timeout in seconds.
        /// Default is 30 seconds. O means unlimited.
        /// </summary>
        public int Timeout {
            get { return _timeout; }
            set {
                // Negative values are rejected; zero is allowed and means no limit.
                if (value < 0) throw new System.ArgumentException("Value is lower then zero.");
                _timeout = value;
            }
        }

        /// <summary>
        /// Only Load queries are supported for LinqQuery instances.
        /// </summary>
        public QueryTypes QueryType {
            // Fixed to Load; delete commands are built through the internal builder entry point
            // instead.
            get { return QueryTypes.Load; }
        }
        #endregion
        #region IEnumerable Members
        IEnumerator IEnumerable.GetEnumerator() {
            return ((IEnumerable<T>)this).GetEnumerator();
        }

        /// <summary>
        /// An iterator: nothing is loaded until enumeration starts, and each enumeration asks the
        /// context again.
        /// </summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator() {
            ObjectSet<T> persistentObjectSet = _context.GetObjectSet<T>(this);
            foreach (T current in persistentObjectSet) {
                yield return current;
            }
        }
        #endregion IEnumerable members

        #region properties
        /// <summary>
        /// Returns the objectreader instance. Method does not execute database command.
        /// </summary>
        /// <returns></returns>
        public ObjectReader<T> GetObjectReader() {
            return _context.GetObjectReader<T>(this);
        }

        /// <summary>
        /// Returns the object set. Method does not execute database command.
        /// </summary>
        /// <returns></returns>
        public ObjectSet<T> GetObjectSet() {
            return _context.GetObjectSet<T>(this);
        }

        /// <summary>
        /// Returns the single object instance, as declared in the given type T.
        /// </summary>
        /// <returns></returns>
        public T GetObject() {
            return _context.GetObject<T>(this);
        }

        /// <summary>
        /// Simple debugging method, that returns the sql command string - without the SQL parameters.
        /// </summary>
        /// <returns>String from SQL Command object.</returns>
        public override string ToString() {
            // Translates against the context's storage on every call. Parameter values are not
            // part of the returned text.
            IDbCommand command = this.ToCompiledQuery(_context.Storage).Command;
            return command.CommandText;
        }
        #endregion properties
    }
    /// <summary>
    /// A simple helper class, that contains the linqquery orders, namely SortDirections.Ascending or SortDirections.Descending.
    /// </summary>
    internal sealed class OrderByExpression {
        #region fields
        /// <summary>
        /// Pairs a sort key with its direction; the key is required.
        /// </summary>
        private Expression _expression;
        private SortDirections _direction;
        #endregion
        #region lifecycle
        public OrderByExpression(Expression expression, SortDirections direction) {
            if (expression == null) throw new ArgumentNullException("expression");
            _expression = expression;
            _direction = direction;
        }
        #endregion
        #region properties
        public Expression Expression {
            get { return _expression; }
        }

        public SortDirections Direction {
            get { return _direction; }
        }
        #endregion

    }
}

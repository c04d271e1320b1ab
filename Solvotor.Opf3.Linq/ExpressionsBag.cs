/*
 * Collects a query's parts as expression trees: lists for where, order-by, group-join and join
 * parts, single select-many and select expressions, and a top count. The list properties have no
 * setters and hand out the lists themselves, so callers add to them directly. IsEmpty reports that
 * nothing has been added or set, and Clone copies the bag.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Solvotor.Opf3.Linq {
    /// <summary>
    /// This class is a container for linq-expressions. It is used by the LinqQuery instance during its
    /// transformation into an executable SQL statement.
    /// </summary>
    internal sealed class ExpressionsBag : ICloneable {
        #region fields

        /// <summary>
        /// Each entry is one condition; the command builder joins them with "and".
        /// </summary>
        private List<Expression> _where = new List<Expression>();
        private List<OrderByExpression> _orderBy = new List<OrderByExpression>();
        private List<Expression> _groupJoin = new List<Expression>();
        private List<Expression> _join = new List<Expression>();
        private Expression _selectMany;
        private Expression _select;
        /// <summary>
        /// Zero means no limit: IsEmpty counts it as unset, and only values above zero add a TOP
        /// clause.
        /// </summary>
        private int _topCount;

        #endregion fields

        #region lifecycle

        internal ExpressionsBag() { }

        #endregion lifecycle

        #region public members

        /// <summary>
        /// Indicates if not a single expression is set in this class.
        /// </summary>
        /// <returns></returns>
        public bool IsEmpty() {
            return (_where.Count == 0 && _orderBy.Count == 0 && _groupJoin.Count == 0 && SelectMany == null
                && _join.Count == 0 && Select == null && _topCount == 0);
        }

        #endregion public members;

        #region properties

        public List<Expression> GroupJoin {
            get { return _groupJoin; }
        }

        public List<OrderByExpression> OrderBy {
            get { return _orderBy; }
        }

        public List<Expression> Where {
            get { return _where; }
        }

        public Expression SelectMany {
            get { return _selectMany; }
            set { _selectMany = value; }
        }

        public Expression Select {
            get { return _select; }
            set { _select = value; }
        }

        public int TopCount {
            get { return _topCount; }
            set { _topCount = value; }
        }

        public List<Expression> Join {
            get { return _join; }
        }
        #endregion properties

        #region ICloneable Members

        public object Clone() {
            ExpressionsBag bag = new ExpressionsBag();
            // The clone gets its own lists holding the same element objects, so adding to either
            // bag later does not change the other.
            bag.GroupJoin.AddRange(GroupJoin);
            bag.Join.AddRange(Join);
            bag.OrderBy.AddRange(OrderBy);
            bag.Select = Select;
            bag.SelectMany = SelectMany;
            bag.TopCount = TopCount;
            bag.Where.AddRange(Where);
            return bag;
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;
using System.Data;
using Solvotor.Opf3.Storages;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Mapping;

namespace Solvotor.Opf3.Linq {
    /// <summary>
    /// Converts LinqQuery instances to CompiledQueries by the help of the util classes SqlBuilder and ExpressionsBag.
    /// If you need to handle expressions from other frameworks take a look at the register methodhandling option, where you can
    /// define a handling class implementing IMethodHandler. 
    /// </summary>
    public sealed class LinqQueryCommandBuilder : IStorageCommandBuilder {
        #region fields

        /// <summary>
        /// Shared by every builder in the process: a handler added through MethodHandlers affects
        /// the translation of all later queries, not just one storage or context.
        /// </summary>
        private static List<IMethodHandler> _handlers = new List<IMethodHandler>();

        #endregion fields

        #region public methods

        /// <summary>
        /// Converts the given LinQQuery instance for storage-backend. Only works if the storage inherits from SqlStorageBase.
        /// Returns a CompiledQuery.
        /// </summary>
        /// <param name="storage">IStorage instance.</param>
        /// <param name="query">An instance of LinqQuery.</param>
        /// <returns>The created CompiledQuery instance.</returns>
        public CompiledQuery ToCompiledQuery(IStorage storage, IQuery query) {
            // Both checks run before the type checks, so a null argument raises
            // ArgumentNullException rather than NotSupportedException.
            if (storage == null) throw new ArgumentNullException("storage");
            if (query == null) throw new ArgumentNullException("query");

            SqlStorageBase sqlStorage = storage as SqlStorageBase;
            if (sqlStorage == null) throw new NotSupportedException("Only classes that inherit from SqlStorageBase are supported by this class.");
            ILinqQuery linqQuery = query as ILinqQuery;
            if (linqQuery == null) throw new NotSupportedException("Only LinqQuery allowed in this class.");

            // Public conversions always build a load query; delete queries are only reachable
            // through ToCompiledDeleteQuery.
            return CreateQuery(linqQuery.Expressions, sqlStorage, linqQuery.PersistentType, QueryTypes.Load);
        }

        /// <summary>
        /// Indicates if the given IStorageCommandBuilder instance supports the given query instance.
        /// </summary>
        /// <param name="storage"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public bool IsSupported(IStorage storage, IQuery query) {
            // Must accept exactly what ToCompiledQuery accepts, so a builder reported as supported
            // never throws NotSupportedException on the type checks.
            return storage is SqlStorageBase && query is ILinqQuery;
        }

        #endregion public methods

        #region internal members

        /// <summary>
        /// Internal entry for delete commands; it reuses the same translation as loads and differs
        /// only in the QueryTypes value passed to SqlBuilder.
        /// </summary>
        internal static CompiledQuery ToCompiledDeleteQuery(IStorage storage, ILinqQuery query) {
            SqlStorageBase sqlStorage = storage as SqlStorageBase;
            if (sqlStorage == null) throw new NotSupportedException("Only classes that inherit from SqlStorageBase are supported by this class.");

            return CreateQuery(query.Expressions, sqlStorage, query.PersistentType, QueryTypes.Delete);
        }
        #endregion internal members

        #region lifecycle

        /// <summary>
        /// Built-in handlers are registered first, so they are asked before any handler added later
        /// through MethodHandlers.
        /// </summary>
        static LinqQueryCommandBuilder() {
            _handlers.Add(new QueryUtilityMethodsHandler());
            _handlers.Add(new StringMethodsHandler());
        }

        #endregion lifecycle

        #region properties

        /// <summary>
        /// Returns all MethodHandlers that handle Methoddcalls in Expression trees.
        /// You can add your own handlers to process the translation objects via Expression trees. 
        /// </summary>
        public static List<IMethodHandler> MethodHandlers {
            // The live list is returned, not a copy. Handlers are tried in list order and the
            // first one whose CanHandle returns true wins.
            get { return _handlers; }
        }

        #endregion properties

        #region private static members

        /// <summary>
        /// Translation order matters: joins are processed before where, order by and select. A
        /// join's result selector may fill Select first, and later steps only add to Select while
        /// it is still empty.
        /// </summary>
        private static CompiledQuery CreateQuery(ExpressionsBag bag, SqlStorageBase storage, Type persistentType, QueryTypes queryType) {
            // A load with no expressions at all is built directly, without a SqlBuilder, and has no
            // parameters.
            if (bag.IsEmpty() && queryType == QueryTypes.Load) {
                // default case is that all instances of the queried type are delivered.
                TypeMapping mapping = TypeMapping.GetTypeMapping(persistentType);
                IDbCommand command = storage.CreateCommand();
                command.CommandText = "select * from " + storage.GetValidEntityName(mapping.PersistentAttribute.Entity);
                return new CompiledQuery(command, QueryTypes.Load);
            } else {
                // the SqlBuilder instance gathers all the sql fragments (Select, From, Where, ...) until
                // the Command is created.
                SqlBuilder builder = new SqlBuilder(storage, bag, persistentType, queryType);

                // Each join is translated into its own StringBuilder, and the results are appended
                // one after another with no separator. The five-argument join translation already
                // ends each fragment with a space.
                foreach (Expression joinExpression in bag.Join) {
                    builder.Join.Append(ProcessExpression(joinExpression, builder, new StringBuilder()));
                }

                // GroupJoin is used for left joins:
                foreach (Expression joinExpression in bag.GroupJoin) {
                    // A group join is only accepted together with a SelectMany call; any other
                    // group join reaches the throw below.
                    if (bag.SelectMany != null) {
                        var methodCall = bag.SelectMany as MethodCallExpression;
                        if (methodCall != null) {
                            // Argument 1 of the SelectMany call translates to a method name
                            // through the one-argument rule in ProcessMethodCallExpression. That
                            // is how a trailing DefaultIfEmpty is detected.
                            var selectValue = ProcessExpression(methodCall.Arguments[1], builder, new StringBuilder()).ToString();
                            if (selectValue == "DefaultIfEmpty")
                                builder.InLeftJoin = true;
                            // InLeftJoin is read by the five-argument join translation. It is set
                            // only around this call and reset right after, so it never leaks into
                            // the next group join.
                            builder.GroupJoin.Append(ProcessExpression(joinExpression, builder, new StringBuilder()));
                            builder.InLeftJoin = false;
                            continue;
                        }
                    }
                    throw new NotSupportedException("GroupJoin of the given kind is not supported!");
                }

                // Several where calls are combined with " and ". Every binary fragment is already
                // wrapped in parentheses, so operator precedence between them is kept.
                foreach (Expression whereExpression in bag.Where) {
                    if (builder.Where.Length > 0)
                        builder.Where.Append(" and ");
                    builder.Where.Append(ProcessExpression(whereExpression, builder, new StringBuilder()));
                }

                // Sort keys keep the order in which they were added. For example, two keys give "a
                // asc, b desc".
                foreach (OrderByExpression orderByExpression in bag.OrderBy) {
                    if (builder.OrderBy.Length > 0)
                        builder.OrderBy.Append(", ");
                    builder.OrderBy.Append(ProcessExpression(orderByExpression.Expression, builder, new StringBuilder()));
                    builder.OrderBy.Append(orderByExpression.Direction == SortDirections.Ascending ? " asc" : " desc");
                }

                // first case: type is anonymous - in this case the value from the selectexpression is used
                if (TypeMapping.GetTypeMapping(persistentType).IsAnonymousType && bag.Select != null) {
                    builder.Select.Append(ProcessExpression(bag.Select, builder, new StringBuilder()));
                }

                // second case: a union has to be done: in the select part of the sql statement the select value
                // is taken.
                if (builder.Select.Length == 0) {
                    MethodCallExpression methodCall = bag.SelectMany as MethodCallExpression;
                    if (methodCall != null) {
                        // Argument 2 of SelectMany is the result selector. It is used only when it
                        // arrives wrapped in a UnaryExpression (a quoted lambda).
                        if (methodCall.Arguments[2] is UnaryExpression)
                            builder.Select.Append(ProcessExpression(methodCall.Arguments[2], builder, new StringBuilder()));
                    }
                }

                // now create the compiled query out of the builder instance.
                return builder.ToCompiledQuery();
            }
        }

        /// <summary>
        /// Central dispatcher: each node type appends to the given StringBuilder and returns it.
        /// Parameters are added to builder as a side effect, in the order the nodes are visited.
        /// </summary>
        internal static StringBuilder ProcessExpression(Expression expression, SqlBuilder builder, StringBuilder value) {
            // we have to distinguish the different expression types:
            MethodCallExpression methodCallExpression = expression as MethodCallExpression;
            if (methodCallExpression != null)
                return ProcessMethodCallExpression(methodCallExpression, builder, value);

            ConstantExpression constantExpression = expression as ConstantExpression;
            if (constantExpression != null)
                return AddParameter(constantExpression.Value, expression.Type, builder, value);

            UnaryExpression unaryExpression = expression as UnaryExpression;
            if (unaryExpression != null)
                return ProcessUnaryExpression(unaryExpression, builder, value);

            LambdaExpression lambdaExpression = expression as LambdaExpression;
            if (lambdaExpression != null)
                return ProcessExpression(lambdaExpression.Body, builder, value);

            BinaryExpression binaryExpression = expression as BinaryExpression;
            if (binaryExpression != null)
                return ProcessBinaryExpression(binaryExpression, builder, value);

            MemberExpression memberExpression = expression as MemberExpression;
            if (memberExpression != null)
                return ProcessMemberExpression(memberExpression, builder, value);

            NewExpression newExpression = expression as NewExpression;
            if (newExpression != null)
                return ProcessNewExpression(newExpression, builder, value);

            // A lambda parameter writes nothing. Member access on it is handled in
            // ProcessMemberExpression, which writes the qualified column.
            if (expression is ParameterExpression)
                return value;

            NewArrayExpression newArrayExpression = expression as NewArrayExpression;
            if (newArrayExpression != null)
                return ProcessNewArrayExpression(newArrayExpression, builder, value);

            // Any node type not matched above stops the whole translation.
            throw new NotSupportedException("Expression type: " + expression.GetType() + " not supported.");
        }

        private static StringBuilder ProcessNewArrayExpression(NewArrayExpression expression, SqlBuilder builder, StringBuilder value) {
            // Array literals become a parenthesized list. For example, new[] { 1, 2 } gives "(@p0,
            // @p1)" or whatever names the storage assigns.
            value.Append("(");
            for (int q = 0; q < expression.Expressions.Count; q++) {
                if (q > 0) value.Append(", ");

                ProcessExpression(expression.Expressions[q], builder, value);

            }

            return value.Append(")");
        }

        private static StringBuilder ProcessUnaryExpression(UnaryExpression expression, SqlBuilder builder, StringBuilder value) {
            if (expression.NodeType == ExpressionType.Not) {
                // Logical negation wraps the whole operand. Other unary nodes, such as
                // conversions, are transparent and only their operand is written.
                value.Append("not (");
                ProcessExpression(expression.Operand, builder, value);
                value.Append(")");
            } else {
                ProcessExpression(expression.Operand, builder, value);
            }
            
            return value;
        }

        /// <summary>
        /// Only method calls, member accesses and binary expressions are accepted as projection
        /// arguments. Any other argument kind makes this return null, and callers check for null.
        /// </summary>
        private static StringBuilder ProcessNewExpression(NewExpression expression, SqlBuilder builder, StringBuilder value) {
            for (int q = 0; q < expression.Arguments.Count; q++) {
                if (q > 0) value.Append(", ");
                MethodCallExpression methodCallExpression = expression.Arguments[q] as MethodCallExpression;
                MemberExpression memberExpression;
                BinaryExpression binaryExpression;
                if (methodCallExpression != null) {
                    ProcessMethodCallExpression(methodCallExpression, builder, value);
                } else {
                    memberExpression = expression.Arguments[q] as MemberExpression;
                    if (memberExpression != null) {
                        ProcessMemberExpression(memberExpression, builder, value);
                    } else {
                        binaryExpression = expression.Arguments[q] as BinaryExpression;
                        if (binaryExpression != null) {
                            ProcessBinaryExpression(binaryExpression, builder, value);
                        } else {
                            //Should never happen
                            return null;
                        }
                    }
                }

                // we have to add the members in order to support anonymous types.
                string memberName = expression.Members[q].Name.Replace("get_", string.Empty).Replace("(", string.Empty).Replace(")", string.Empty);
                value.Append(" as " + memberName);
            }

            return value;
        }
        private static StringBuilder ProcessMemberExpression(MemberExpression expression, SqlBuilder builder, StringBuilder value) {
            // A member chain that starts at a captured or static value is read now, at translation
            // time, and sent as a parameter. Later changes to the captured variable therefore need
            // a new translation.
            if (IsValue(expression)) return AddParameter(GetValue(expression), expression.Type, builder, value);
            // Dispatches on whether the owner of the member has a persistent mapping.
            Type type = expression.Expression.Type;
            if (!TypeMapping.HasPersistentMapping(type)) {
                return value;
            } else {
                // if we access anonymous types there is nothing to process here:
                TypeMapping mapping;
                // Members of anonymous mapped types are projections from an earlier step and
                // produce no column reference.
                if ((mapping = TypeMapping.GetTypeMapping(expression.Expression.Type)).IsAnonymousType)
                    return value;

                // otherwise we exactly specify a field within a table/view:
                builder.AddEntity(mapping.PersistentAttribute.Entity);
                IMemberInfo mi = mapping.Members.GetMemberInfoByName(expression.Member.Name);
                if (mi == null) throw new InvalidOperationException("Member " + expression.Member.Name + "not found in type " + expression.Member.DeclaringType);
                // Writes "entity.field" with both names passed through the storage's quoting
                // rules.
                return value.AppendFormat("{0}.{1}", builder.Storage.GetValidEntityName(mapping.PersistentAttribute.Entity), builder.Storage.GetValidFieldName(mi.FieldAttribute.FieldName));
            }
        }

        private static StringBuilder ProcessBinaryExpression(BinaryExpression expression, SqlBuilder builder, StringBuilder value) {
            // Every binary node is wrapped in parentheses, so nested combinations keep the
            // precedence of the expression tree.
            value.Append("(");
            // Exclusive or is expanded to (a and not b) or (not a and b). Each operand is
            // translated twice, so any parameters inside it are added twice.
            if (expression.NodeType == ExpressionType.ExclusiveOr) {
                value.Append("(");
                value.Append(ProcessExpression(expression.Left, builder, new StringBuilder()).ToString());
                value.Append(" and not ");
                value.Append(ProcessExpression(expression.Right, builder, new StringBuilder()).ToString());
                value.Append(") or (not ");
                value.Append(ProcessExpression(expression.Left, builder, new StringBuilder()).ToString());
                value.Append(" and ");
                value.Append(ProcessExpression(expression.Right, builder, new StringBuilder()).ToString());
                value.Append(")");
            } else {
                // Left operand, operator and right operand share one StringBuilder. AddParameter
                // depends on this, because it inspects the operator just written; so a value on the
                // left of = or <> is written on the right, where a null becomes "is null".
                bool swap = (expression.NodeType == ExpressionType.Equal || expression.NodeType == ExpressionType.NotEqual) && IsValue(expression.Left);
                ProcessExpression(swap ? expression.Right : expression.Left, builder, value);
                ProcessNodeType(expression.NodeType, builder, value);
                ProcessExpression(swap ? expression.Left : expression.Right, builder, value);
            }

            return value.Append(")");
        }

        /// <summary>
        /// Maps expression operators to SQL. Bitwise And/Or share the logical keywords, and any
        /// operator not listed throws.
        /// </summary>
        private static StringBuilder ProcessNodeType(ExpressionType expressionType, SqlBuilder builder, StringBuilder value) {
            switch (expressionType) {
                case ExpressionType.Equal: value.Append(" = "); break;
                case ExpressionType.GreaterThan: value.Append(" > "); break;
                case ExpressionType.GreaterThanOrEqual: value.Append(" >= "); break;
                case ExpressionType.And: case ExpressionType.AndAlso: value.Append(" and "); break;
                case ExpressionType.LessThan: value.Append(" < "); break;
                case ExpressionType.LessThanOrEqual: value.Append(" <= "); break;
                case ExpressionType.Or: case ExpressionType.OrElse: value.Append(" or "); break;
                case ExpressionType.NotEqual: value.Append(" <> "); break;
                case ExpressionType.Add: value.Append(" + "); break;
                case ExpressionType.Divide: value.Append(" / "); break;
                case ExpressionType.Modulo: value.Append(" % "); break;
                case ExpressionType.Multiply: value.Append(" * "); break;
                case ExpressionType.Negate: case ExpressionType.Not: value.Append(" not "); break;
                case ExpressionType.Subtract: value.Append(" - "); break;
                default: throw new NotSupportedException("ExpressionType: " + expressionType.ToString() + " not supported.");
            }

            return value;
        }

        private static StringBuilder ProcessMethodCallExpression(MethodCallExpression expression, SqlBuilder builder, StringBuilder value) {
            // Registered handlers get the first chance at every method call. The built-in
            // argument-count rules below only apply when no handler accepts the call.
            for (int q = 0; q < _handlers.Count; q++) {
                IMethodHandler handler = _handlers[q];
                if (handler.CanHandle(expression.Method, expression.Method.DeclaringType)) return value.Append(handler.Handle(expression, new MethodHandlerArgs(builder)));
            }
            // The Methodcall takes no params
            if (expression.Arguments.Count == 0) {
                ConstantExpression constantExpression = (ConstantExpression)expression.Object;
                // A static method has no object to call it on.
                object obj = constantExpression != null ? constantExpression.Value : null;
                return AddParameter(expression.Method.Invoke(obj, null), expression.Type, builder, value);
            }
            // the methodcall takes one parameter;
            else if (expression.Arguments.Count == 1) {
                // One-argument calls write only the method name. The group join step relies on
                // this to recognise "DefaultIfEmpty".
                return value.Append(expression.Method.Name);
            }
            // the methodcall takes two parameters;
            else if (expression.Arguments.Count == 2) {
                // Two-argument query operators such as Where or Select: only the lambda in
                // argument 1 is translated, and the source in argument 0 is skipped.
                return ProcessExpression(expression.Arguments[1], builder, value);
            }
            // we have a joincondition specified:
            else if (expression.Arguments.Count == 5) {
                StringBuilder tempBuilder = new StringBuilder();
                ProcessExpression(expression.Arguments[2], builder, tempBuilder);
                tempBuilder.Append(" = ");
                // While this flag is set, the entity touched by the inner key goes to the joined
                // list instead of FROM. GetLastJoinEntity then returns it as the joined table.
                builder.JoinedEntityIsAdded = true;
                ProcessExpression(expression.Arguments[3], builder, tempBuilder);
                builder.JoinedEntityIsAdded = false;
                string entityName = builder.Storage.GetValidEntityName(builder.GetLastJoinEntity());

                if (builder.InLeftJoin)
                    value.AppendFormat("LEFT OUTER JOIN {0} ON {1} ", entityName, tempBuilder.ToString());
                else
                    value.AppendFormat("INNER JOIN {0} ON {1} ", entityName, tempBuilder.ToString());

                // Only the first select statement after join expressions
                // is written into the select part of the SQL statement.
                if (builder.Select.Length == 0) {
                    // The result selector is only used if nothing has filled Select yet, so the
                    // first join decides the projection.
                    StringBuilder selectStringBuilder = ProcessExpression(expression.Arguments[4], builder, new StringBuilder());
                    if (selectStringBuilder != null)
                        builder.Select.Append(selectStringBuilder.ToString());
                }
                return value;
            } else {
                throw new NotSupportedException("The given method call is not supported by the command builder nor any registered method handlers.");
            }
        }
        #endregion private static members

        #region util

        /// <summary>
        /// A null value becomes no parameter. Instead the operator just written is rewritten in
        /// place.
        /// </summary>
        internal static StringBuilder AddParameter(Object paramValue, Type type, SqlBuilder builder, StringBuilder value) {
            if (paramValue == null) {
                // Relies on the left operand and the operator already being in value. For example,
                // "(t.a = " loses its last 3 characters " = " and becomes "(t.a is null";
                // otherwise the 4 characters " <> " are replaced, giving "(t.a is not null".
                if (value[value.Length - 2] == '=') {
                    value.Remove(value.Length - 3, 3);
                    value.Append(" is null");
                } else {
                    value.Remove(value.Length - 4, 4);
                    value.Append(" is not null");
                }
                return value;
            } else {
                // The core's builder converts the value, names it p0, p1, … in visiting order and
                // returns the name as the storage writes it.
                return value.Append(SqlStorageCommandBuilder.AddParameter(builder.Storage, builder.Command, paramValue, type));
            }
        }

        /// <summary>
        /// True for a constant, or a member chain that starts at a captured or static value rather
        /// than at a lambda parameter.
        /// </summary>
        private static bool IsValue(Expression expression) {
            while (expression is MemberExpression)
                expression = ((MemberExpression)expression).Expression;
            return expression == null || expression is ConstantExpression;
        }

        /// <summary>
        /// Reads the current value of a member chain that starts at a constant or a static member.
        /// </summary>
        internal static object GetValue(MemberExpression expression) {
            MemberExpression owner = expression.Expression as MemberExpression;
            object target = owner != null ? GetValue(owner) : expression.Expression != null ? ((ConstantExpression)expression.Expression).Value : null;
            PropertyInfo property = expression.Member as PropertyInfo;
            return property != null ? property.GetValue(target, null) : ((FieldInfo)expression.Member).GetValue(target);
        }

        #endregion util

        #region private class SqlBuilder

        /// <summary>
        /// Helpclass to create the sqlstrings step by step by reading off the Linq-expression-tree.
        /// </summary>
        internal sealed class SqlBuilder {
            #region fields

            private SqlStorageBase _storage;
            private bool _joinedEntityIsAdded = false;
            private bool _inLeftJoin = false;

            private List<string> _entities = new List<string>();
            private List<string> _joinedEntities = new List<string>();
            private IDbCommand _command;

            private StringBuilder _orderBy = null;
            private StringBuilder _where = null;
            private StringBuilder _groupJoin = null;
            private StringBuilder _join = null;
            private StringBuilder _select = null;

            private ExpressionsBag _bag = null;
            private Type _persistentType = null;
            private QueryTypes _queryType = QueryTypes.Unknown;

            #endregion fields

            #region lifecycle

            /// <summary>
            /// The SqlBuilder instance is created with a SqlStorageBase instance, the expression found in the LinqQuery
            /// instance, the referenced type from LinqQuery and the querytype based on the QueryTypes enumeration, which
            /// should either be Load or Delete.
            /// </summary>
            /// <param name="storage"></param>
            /// <param name="bag"></param>
            /// <param name="persistentType"></param>
            public SqlBuilder(SqlStorageBase storage, ExpressionsBag bag, Type persistentType, QueryTypes queryType) {
                if (storage == null) throw new ArgumentNullException("storage");
                if (bag == null) throw new ArgumentNullException("bag");
                if (persistentType == null) throw new ArgumentNullException("persistentType");

                _persistentType = persistentType;
                _storage = storage;
                _command = storage.CreateCommand();
                _bag = bag;
                _queryType = queryType;
            }

            #endregion lifecycle

            #region properties

            public StringBuilder GroupJoin {
                // Fragment buffers are created lazily. ToCompiledQuery checks the backing fields
                // for null, so an untouched part adds nothing to the SQL.
                get { return _groupJoin ?? (_groupJoin = new StringBuilder()); }
            }

            public StringBuilder OrderBy {
                get { return _orderBy ?? (_orderBy = new StringBuilder()); }
            }

            public StringBuilder Where {
                get { return _where ?? (_where = new StringBuilder()); }
            }

            public StringBuilder Join {
                get { return _join ?? (_join = new StringBuilder()); }
            }

            public StringBuilder Select {
                get { return _select ?? (_select = new StringBuilder()); }
            }

            public ExpressionsBag ExpressionsBag {
                get { return _bag; }
            }

            public Type PersistentType {
                get { return _persistentType; }
            }

            public SqlStorageBase Storage {
                get { return _storage; }
            }

            /// <summary>
            /// Adds an entity to the From part of the SQL statement.
            /// </summary>
            /// <param name="name"></param>
            public void AddEntity(string name) {
                if (name == null) throw new ArgumentNullException("name");
                // Joined entities are recorded unconditionally and in order, so the last one added
                // is the table of the join being translated.
                if (JoinedEntityIsAdded) {
                    _joinedEntities.Add(name);
                } else {
                    // An entity enters FROM at most once, and never when it is already part of a
                    // join, which would otherwise list the table twice.
                    if (!_entities.Contains(name) && !_joinedEntities.Contains(name)) _entities.Add(name);
                }
            }

            /// <summary>
            /// Temporary flag that indicates if we have a joined entity or not.
            /// This is important for the Join expression of Linq.
            /// </summary>
            public bool JoinedEntityIsAdded {
                get { return _joinedEntityIsAdded; }
                set { _joinedEntityIsAdded = value; }
            }

            public string GetLastJoinEntity() {
                // Requires that at least one joined entity was recorded, otherwise the index is
                // out of range.
                return _joinedEntities[_joinedEntities.Count - 1];
            }

            public bool InLeftJoin {
                get { return _inLeftJoin; }
                set { _inLeftJoin = value; }
            }

            private string GetEntitiesString() {
                // Without any referenced column, FROM falls back to the entity of the persistent
                // type.
                if (_entities.Count == 0) {
                    TypeMapping mapping = TypeMapping.GetTypeMapping(PersistentType);
                    return _storage.GetValidEntityName(mapping.PersistentAttribute.Entity);
                } else {
                    StringBuilder str = new StringBuilder();
                    foreach (string entity in _entities) {
                        if (str.Length > 0) str.Append(", ");
                        str.Append(_storage.GetValidEntityName(entity));
                    }
                    return str.ToString();
                }
            }

            private string GetSelectString(Type type) {
                if (type == null) throw new ArgumentNullException("type");
                string entity = TypeMapping.GetTypeMapping(type).PersistentAttribute.Entity;
                return _storage.GetValidEntityName(entity) + ".*";
            }

            public IDbCommand Command {
                get { return _command; }
            }

            /// <summary>
            /// Creates the compiled database query. 
            /// </summary>
            /// <returns></returns>
            public CompiledQuery ToCompiledQuery() {
                StringBuilder builder = new StringBuilder();

                if (_queryType == QueryTypes.Load) {
                    builder.Append("SELECT ");
                    // TOP is only emitted for a positive count; zero means no limit.
                    if (_bag.TopCount > 0)
                        builder.Append("TOP " + _bag.TopCount + " ");
                    // Without a projection, all columns of the persistent type's entity are
                    // selected. For example, "SELECT t.* FROM …".
                    builder.Append(((_select == null || _select.Length <= 0) ? GetSelectString(PersistentType) : _select.ToString()) + " FROM ");
                } else if (_queryType == QueryTypes.Delete) {
                    builder.Append("DELETE FROM ");
                } else {
                    throw new NotSupportedException("Only load and delete queries are supported.");
                }

                // Parts are appended in SQL order: FROM, joins, left joins, WHERE, ORDER BY.
                builder.Append(GetEntitiesString());

                if (_join != null && _join.Length > 0) builder.Append(" " + _join.ToString());
                if (_groupJoin != null && _groupJoin.Length > 0) builder.Append(" " + _groupJoin.ToString());
                if (_where != null && _where.Length > 0) builder.Append(" WHERE " + _where.ToString());
                if (_orderBy != null && _orderBy.Length > 0) builder.Append(" ORDER BY " + _orderBy.ToString());
                _command.CommandText = builder.ToString();
                return new CompiledQuery(_command, _queryType);
            }

            #endregion properties
        }

        #endregion

    }

}

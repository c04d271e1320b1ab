/*
 * Abstract base for query expressions that carry a query type and a timeout and can turn
 * themselves into compiled queries. One static factory builds a Delete, Insert or Update
 * expression, chosen from the operation the context's persister reports for the object. Another
 * builds a Load expression whose where clause matches every identifier member in the object's type
 * mapping. ToCompiledQuery hands the expression to the command builder that the storage picks for
 * it, so the storage decides the resulting command.
 */
using System;
using System.Data;


namespace Solvotor.Opf3.Query
{
    /// <summary>
    /// Represents an Expression from the ObjectQuery. 
    /// </summary>
    [Serializable]
    public abstract class Expression :
        IQuery
    {
        private QueryTypes _queryType = QueryTypes.Unknown;
        /// <summary>
        /// Defaults to 30. The Timeout setter accepts zero and above and rejects negative values.
        /// </summary>
        private int _timeout = 30;

        internal Expression(QueryTypes queryType)
        {
            _queryType = queryType;
        }

        #region CreatePersistExpression
        public static Expression CreatePersistExpression(object obj, ObjectContext context)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            // Only obj is checked here, so a null context fails when its persister is read. Any
            // operation other than the three listed throws NotSupportedException.
            switch (context.ObjectPersister.GetCurrentPersistentOperation(obj))
            {
                case PersistentOperations.Delete:
                    return new PersistentObjectExpression(QueryTypes.Delete, obj);
                case PersistentOperations.Insert:
                    return new PersistentObjectExpression(QueryTypes.Insert, obj);
                case PersistentOperations.Update:
                    return new PersistentObjectExpression(QueryTypes.Update, obj);
                default:
                    throw new NotSupportedException("PersistentOperation not supported by the method.");
            }
        }
        #endregion

        #region CreateLoadExpression
        public static Expression CreateLoadExpression(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            Solvotor.Opf3.Mapping.TypeMapping typeMapping = Solvotor.Opf3.Mapping.TypeMapping.GetTypeMapping(obj);
            PersistentAttribute persistentAttribute = typeMapping.PersistentAttribute;

            ObjectExpression oe = new ObjectExpression(QueryTypes.Load, typeMapping.PersistentType, persistentAttribute);
            // The where condition is the expression's first item, read back by index so conditions
            // can be added to it. If the type maps no identifier members, it stays empty.
            oe.Items.Add(new OPathParser.OEWhereCondition());

            OPathParser.OEItem whereCondition = oe.Items[0];

            OPathParser.OECondition condition;

            object value;

            foreach (Solvotor.Opf3.Mapping.IMemberInfo mi in typeMapping.Members.GetIdentifierMemberMappings())
            {
                //Get proper values
                value = mi.GetValue(obj);

                // Each identifier member becomes member = parameter, where the parameter holds the
                // object's current value and the member's type. For example, identifiers Id and
                // Code produce Id = p1, And, Code = p2.
                condition = new OPathParser.OECondition();
                condition.Items.Add(new OPathParser.OEMember(mi.Name, mi.FieldAttribute, persistentAttribute));
                condition.Items.Add(new OPathParser.OEComparer("="));
                condition.Items.Add(new OPathParser.OEParameter(value, mi.MemberType));

                // Conditions after the first are joined by And.
                if (whereCondition.Items.Count > 0)
                    whereCondition.Items.Add(new OPathParser.OEConcat("And"));

                whereCondition.Items.Add(condition);
            }            

            return oe;
        }
        #endregion

        #region ToCompiledQuery
        public CompiledQuery ToCompiledQuery(Storages.IStorage storage)
        {
            if (storage == null)
                throw new ArgumentNullException("storage");

            // The storage's builder collection chooses the builder for this expression, and that
            // builder then compiles it against the same storage.
            Storages.IStorageCommandBuilder cb = storage.StorageCommandBuilders.GetStorageCommandBuilder(this);

            return cb.ToCompiledQuery(storage, this);
        }
        #endregion

        #region Timeout
        /// <summary>
        /// Gets or sets a time for query execution.
        /// </summary>
        public int Timeout
        {
            get
            {
                return _timeout;
            }
            set
            {
                if (value < 0)
                    throw new ArgumentException("Value is lower then zero.");

                _timeout = value;
            }
        }
        #endregion

        #region QueryType
        /// <summary>
        /// Gets the query type.
        /// </summary>
        public QueryTypes QueryType
        {
            get
            {
                return _queryType;
            }
        }
        #endregion
    }
}

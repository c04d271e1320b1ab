namespace Solvotor.Opf3.Linq {
    /// <summary>
    /// Gives method handlers access to one query's SQL builder. Each helper either registers state
    /// on that shared builder or returns text written into a new StringBuilder, so the returned
    /// text is a fragment the handler places itself.
    /// </summary>
    public sealed class MethodHandlerArgs {
        private LinqQueryCommandBuilder.SqlBuilder _builder;
        internal MethodHandlerArgs(LinqQueryCommandBuilder.SqlBuilder builder) {
            if (builder == null) throw new System.ArgumentNullException("builder");
            _builder = builder;
        }
        /// <summary>
        /// Only valueType is checked, so a null value is passed on to
        /// LinqQueryCommandBuilder.AddParameter. The returned string is whatever that call wrote
        /// for the parameter.
        /// </summary>
        public string AddParameter(object value, System.Type valueType) {
            if (valueType == null) throw new System.ArgumentNullException("valueType");
            return LinqQueryCommandBuilder.AddParameter(value, valueType, _builder, new System.Text.StringBuilder()).ToString();
        }
        /// <summary>
        /// Translates a sub-expression, such as a method argument, with the same builder. Entities
        /// and parameters it meets are recorded on the query being built, and its text is returned.
        /// </summary>
        public string ProcessExpression(System.Linq.Expressions.Expression expression) {
            if (expression == null) throw new System.ArgumentNullException("expression");
            return LinqQueryCommandBuilder.ProcessExpression(expression, _builder, new System.Text.StringBuilder()).ToString();
        }
        /// <summary>
        /// Registers the entity on the shared builder; nothing is written to the returned text.
        /// </summary>
        public void AddEntity(string entity) {
            if (entity == null) throw new System.ArgumentNullException("entity");
            _builder.AddEntity(entity);
        }
        public Solvotor.Opf3.Storages.SqlStorageBase Storage {
            get {
                return _builder.Storage;
            }
        }
        public System.Type PersistentType {
            get {
                return _builder.PersistentType;
            }
        }
        /// <summary>
        /// Reads the current value of a member chain that starts at a captured or static value.
        /// </summary>
        public object GetValue(System.Linq.Expressions.MemberExpression memberExpression) {
            if (memberExpression == null) throw new System.ArgumentNullException("memberExpression");
            return LinqQueryCommandBuilder.GetValue(memberExpression);
        }
    }
    public sealed class AnonymousTypeMappingProvider : Solvotor.Opf3.Mapping.Providers.ITypeMappingProvider {
        public PersistentAttribute GetPersistentAttribute(System.Type type) {
            if (type == null) throw new System.ArgumentNullException("type");
            // Only anonymous types are claimed; returning null leaves any other type, closure
            // classes too, to other mapping providers.
            if (!Solvotor.Opf3.Mapping.TypeMapping.IsAnonymous(type)) return null; else {
                PersistentAttribute attribute = new PersistentAttribute();
                // Anonymous types are read-only: they may only be loaded.
                attribute.Rights = PersistentRights.Load;
                return attribute;
            }
        }
        /// <summary>
        /// For a field named like "&lt;Id&gt;i__Field", the name between the first "&lt;" and the
        /// first "&gt;" becomes the storage field, here "Id". Properties and other members of
        /// anonymous types get null.
        /// </summary>
        public FieldAttribute GetMemberFieldAttribute(System.Type type, System.Reflection.MemberInfo member) {
            if (!Solvotor.Opf3.Mapping.TypeMapping.IsAnonymous(type)) return null; else if (member is System.Reflection.FieldInfo) {
                int start = member.Name.IndexOf("<");
                int end = member.Name.IndexOf(">");
                return new FieldAttribute(member.Name.Substring(start + 1, end - start - 1));
            } else return null;
        }
        /// <summary>
        /// Never maps relations, whatever the type.
        /// </summary>
        public Solvotor.Opf3.Relations.RelationAttribute GetMemberRelationAttribute(System.Type type, System.Reflection.MemberInfo member, System.Type relatedType) {
            return null;
        }
        public AnonymousTypeMappingProvider() {
        }
    }
    /// <summary>
    /// Query that carries the expression tree together with the persistent type and object context
    /// it runs against.
    /// </summary>
    internal interface ILinqQuery : Solvotor.Opf3.Query.IQuery {
        ExpressionsBag Expressions {
            get;
        }
        System.Type PersistentType {
            get;
        }
        ObjectContext Context {
            get;
        }

    }
    /// <summary>
    /// Lets custom code translate method calls. CanHandle tests a method and type, and Handle
    /// returns the SQL text for that call, using args to reach the query's builder.
    /// </summary>
    public interface IMethodHandler {
        bool CanHandle(System.Reflection.MethodInfo method, System.Type type);
        string Handle(System.Linq.Expressions.MethodCallExpression expression, MethodHandlerArgs args);
    }
}

/*
 * Turns OPath expressions into parameterised SQL for any SqlStorageBase. Object expressions become
 * SELECT or DELETE statements, with WHERE and ORDER BY built from their items. Persist expressions
 * become an INSERT, UPDATE or DELETE of one mapped object, keyed by its identifier members. Names
 * pass through the storage's GetValidEntityName and GetValidFieldName, and values through
 * AddParameter, which numbers parameters by the command's current count. Subclasses add
 * auto-number handling by overriding GetAutoNumberValue and GetAutoNumberReturning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Query.OPathParser;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// Compiles object expressions (load and delete by conditions) and persist expressions
	/// (insert, update and delete of one object) into SQL for a SqlStorageBase. Every value is a
	/// parameter.
	/// </summary>
	public class SqlStorageCommandBuilder : IStorageCommandBuilder
	{
		public virtual bool IsSupported(IStorage storage, IQuery query)
		{
			return storage is SqlStorageBase && (query is ObjectExpression || query is PersistentObjectExpression);
		}

		public CompiledQuery ToCompiledQuery(IStorage storage, IQuery query)
		{
			if (storage == null)
				throw new ArgumentNullException("storage");
			if (query == null)
				throw new ArgumentNullException("query");

			SqlStorageBase sqlStorage = (SqlStorageBase)storage;
			IDbCommand command = sqlStorage.CreateCommand();
			// The command and CompiledQuery are made before the text. Both paths add parameters to
			// the command while writing, and CreatePersistQuery sets AutoNumberItems on the
			// compiled query.
			CompiledQuery compiledQuery = new CompiledQuery(command, query.QueryType);

			ObjectExpression objectExpression = query as ObjectExpression;
			if (objectExpression != null)
				command.CommandText = this.CreateObjectQuery(sqlStorage, objectExpression, command);
			else
				command.CommandText = this.CreatePersistQuery(sqlStorage, (PersistentObjectExpression)query, compiledQuery);

			command.CommandTimeout = query.Timeout;
			return compiledQuery;
		}

		#region Object expressions

		private string CreateObjectQuery(SqlStorageBase storage, ObjectExpression expression, IDbCommand command)
		{
			// Starts with the main entity. WriteMember appends every other entity a condition or
			// sort names, and the SELECT lists them all in FROM. A condition on Customer.Name
			// while loading Orders gives SELECT Orders.* FROM Orders, Customer WHERE Customer.Name
			// = p0.
			List<string> entities = new List<string>() { expression.PersistentAttribute.Entity };
			StringBuilder where = new StringBuilder();
			StringBuilder orderBy = new StringBuilder();

			foreach (OEItem item in expression.Items)
			{
				if (item is OEWhereCondition)
					this.WriteConditions(storage, item.Items, where, command, entities);
				else if (item is OESortByMember)
				{
					if (orderBy.Length > 0)
						orderBy.Append(", ");
					this.WriteMember(storage, (OEMember)item.Items[0], orderBy, entities);
					orderBy.Append(((OESortByMember)item).SortOrder == SortOrders.Descending ? " DESC" : " ASC");
				}
			}

			// The statement is assembled only after the loop, because the FROM list is complete
			// only once every condition and sort member has been written.
			StringBuilder sql = new StringBuilder();
			string entity = storage.GetValidEntityName(expression.PersistentAttribute.Entity);
			if (expression.QueryType == QueryTypes.Load)
			{
				sql.Append("SELECT ").Append(entity).Append(".* FROM ");
				for (int i = 0; i < entities.Count; i++)
					sql.Append(i > 0 ? ", " : string.Empty).Append(storage.GetValidEntityName(entities[i]));
			}
			else if (expression.QueryType == QueryTypes.Delete)
				sql.Append("DELETE FROM ").Append(entity);
			else
				throw new NotSupportedException("Only load and delete object expressions are supported.");

			if (where.Length > 0)
				sql.Append(" WHERE ").Append(where);
			if (orderBy.Length > 0)
				sql.Append(" ORDER BY ").Append(orderBy);

			return sql.ToString();
		}

		private void WriteConditions(SqlStorageBase storage, List<OEItem> items, StringBuilder sql, IDbCommand command, List<string> entities)
		{
			foreach (OEItem item in items)
			{
				OEConcat concat = item as OEConcat;
				if (concat != null)
				{
					// OEConcat values are upper-cased, so "And" is written as " AND ".
					sql.Append(' ').Append(concat.Value.ToUpperInvariant()).Append(' ');
					continue;
				}

				// A comparison is recognised by its shape: three items with a comparer in the
				// middle. Any other item is a group, written in parentheses by recursing into its
				// items.
				if (item.Items.Count == 3 && item.Items[1] is OEComparer)
				{
					this.WriteMember(storage, (OEMember)item.Items[0], sql, entities);
					string comparer = ((OEComparer)item.Items[1]).Value.ToUpperInvariant();
					OEParameter parameter = item.Items[2] as OEParameter;

					// A member on the right gives a member-to-member condition, as used for joins.
					// A null value with = or <> becomes IS NULL or IS NOT NULL, since comparing
					// with NULL matches no row. Other comparers pass the null as a parameter.
					if (parameter == null)
						this.WriteMember(storage, (OEMember)item.Items[2], sql.Append(' ').Append(comparer).Append(' '), entities);
					else if (parameter.Value == null && (comparer == "=" || comparer == "<>"))
						sql.Append(comparer == "=" ? " IS NULL" : " IS NOT NULL");
					else
						sql.Append(' ').Append(comparer).Append(' ').Append(AddParameter(storage, command, parameter.Value, parameter.Type));
				}
				else
				{
					sql.Append('(');
					this.WriteConditions(storage, item.Items, sql, command, entities);
					sql.Append(')');
				}
			}
		}

		private void WriteMember(SqlStorageBase storage, OEMember member, StringBuilder sql, List<string> entities)
		{
			string entity = member.PersistentAttribute.Entity;
			if (!entities.Contains(entity))
				entities.Add(entity);

			sql.Append(storage.GetValidEntityName(entity)).Append('.').Append(storage.GetValidFieldName(member.FieldAttribute.FieldName));
		}

		#endregion

		#region Persist expressions

		private string CreatePersistQuery(SqlStorageBase storage, PersistentObjectExpression expression, CompiledQuery compiledQuery)
		{
			object obj = expression.Object;
			TypeMapping mapping = TypeMapping.GetTypeMapping(obj);
			IDbCommand command = compiledQuery.Command;
			IPartialPersist partial = obj as IPartialPersist;
			StringBuilder sql = new StringBuilder();
			string entity = storage.GetValidEntityName(mapping.PersistentAttribute.Entity);

			switch (expression.QueryType)
			{
				case QueryTypes.Insert:
					// With the base GetAutoNumberValue returning null, Customer (Id auto-number,
					// Name) gives INSERT INTO Customer (Name) VALUES (p0). Id is still collected
					// in autoNumbers, and auto-number members skip the DontInsert and
					// partial-persist checks.
					List<IMemberInfo> autoNumbers = new List<IMemberInfo>();
					StringBuilder fields = new StringBuilder();
					StringBuilder values = new StringBuilder();
					foreach (IMemberInfo mi in mapping.Members)
					{
						string value;
						if (mi.FieldAttribute.AutoNumber)
						{
							autoNumbers.Add(mi);
							value = this.GetAutoNumberValue(storage, mapping, mi);
							if (value == null)
								continue;
						}
						else if ((mi.FieldAttribute.PersistBehaviours & PersistBehaviours.DontInsert) != 0
							|| (partial != null && !partial.IsMemberToPersist(mi.Name, PersistentOperations.Insert)))
							continue;
						else
							value = AddParameter(storage, command, mi.GetValue(obj), mi.MemberType);

						fields.Append(fields.Length > 0 ? ", " : string.Empty).Append(storage.GetValidFieldName(mi.FieldAttribute.FieldName));
						values.Append(values.Length > 0 ? ", " : string.Empty).Append(value);
					}

					sql.Append("INSERT INTO ").Append(entity).Append(" (").Append(fields).Append(") VALUES (").Append(values).Append(')');
					// AutoNumberItems is set only when auto-number members exist; that is what
					// makes ExecuteCommand use ExecuteScalar.
					if (autoNumbers.Count > 0)
					{
						sql.Append(this.GetAutoNumberReturning(storage, autoNumbers, command));
						compiledQuery.AutoNumberItems = autoNumbers;
					}
					break;
				case QueryTypes.Update:
					sql.Append("UPDATE ").Append(entity).Append(" SET ");
					// length marks the end of "UPDATE x SET ". Comparing against it decides
					// whether a comma is needed and whether any field was set.
					int length = sql.Length;
					foreach (IMemberInfo mi in mapping.Members)
					{
						// Identifier members are never set; they form the WHERE instead.
						if (mi.FieldAttribute.Identifier || (mi.FieldAttribute.PersistBehaviours & PersistBehaviours.DontUpdate) != 0
							|| (partial != null && !partial.IsMemberToPersist(mi.Name, PersistentOperations.Update)))
							continue;

						sql.Append(sql.Length > length ? ", " : string.Empty).Append(storage.GetValidFieldName(mi.FieldAttribute.FieldName))
							.Append(" = ").Append(AddParameter(storage, command, mi.GetValue(obj), mi.MemberType));
					}
					// With nothing to set there is no update: the empty text is not run.
					if (sql.Length == length)
						return string.Empty;
					this.WriteIdentifierCondition(storage, mapping, obj, sql, command);
					break;
				case QueryTypes.Delete:
					sql.Append("DELETE FROM ").Append(entity);
					this.WriteIdentifierCondition(storage, mapping, obj, sql, command);
					break;
				default:
					throw new NotSupportedException("Only insert, update and delete persist expressions are supported.");
			}

			return sql.ToString();
		}

		private void WriteIdentifierCondition(SqlStorageBase storage, TypeMapping mapping, object obj, StringBuilder sql, IDbCommand command)
		{
			IIdentifierMemberInfoCollection identifiers = mapping.Members.GetIdentifierMemberMappings();
			// With no identifier members, the method throws rather than writing an UPDATE or
			// DELETE with no WHERE, which would hit every row.
			if (identifiers.Count == 0)
				throw new InvalidOperationException("Type " + mapping.PersistentType + " has no identifier members.");

			for (int i = 0; i < identifiers.Count; i++)
			{
				// Several identifiers are joined with AND. Their parameters follow those of the
				// SET list: two set fields and one key give p0, p1 and p2.
				sql.Append(i == 0 ? " WHERE " : " AND ").Append(storage.GetValidFieldName(identifiers[i].FieldAttribute.FieldName))
					.Append(" = ").Append(AddParameter(storage, command, identifiers[i].GetValue(obj), identifiers[i].MemberType));
			}
		}

		/// <summary>
		/// The value written for an auto-number member on insert; null leaves the member out and the
		/// storage sets it.
		/// </summary>
		protected virtual string GetAutoNumberValue(SqlStorageBase storage, TypeMapping mapping, IMemberInfo member)
		{
			return null;
		}

		/// <summary>
		/// SQL appended to an insert so the auto numbers come back.
		/// </summary>
		protected virtual string GetAutoNumberReturning(SqlStorageBase storage, IList<IMemberInfo> autoNumbers, IDbCommand command)
		{
			return string.Empty;
		}

		#endregion

		/// <summary>
		/// Adds the value as a parameter and returns its name as written in the SQL text.
		/// </summary>
		protected internal static string AddParameter(SqlStorageBase storage, IDbCommand command, object value, Type type)
		{
			// A user-defined type is reduced to its simple value and declared type first, so the
			// custom-type conversion below sees the simple value.
			IUserDefinedType udt = value as IUserDefinedType;
			if (udt != null)
			{
				value = udt.ToSimpleDataType();
				type = udt.SupportedType;
			}

			ICustomDataTypesStorage custom = storage as ICustomDataTypesStorage;
			if (custom != null)
				value = custom.ChangeToDataType(value);

			// The name and index come from the current count, so parameters from earlier
			// conditions or fields are never reused. The storage may rewrite the name through ref.
			string name = "p" + command.Parameters.Count;
			command.Parameters.Add(storage.CreateParameter(command.Parameters.Count, ref name, value, type));
			return name;
		}
	}
}

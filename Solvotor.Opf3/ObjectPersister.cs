/*
 * Drives saving an object graph for one context. PersistChanges starts a trace shared by every
 * nested call, and Persist visits each object once: relations marked child-first are saved before
 * the object, then the object itself, then relations marked parent-first. For the object,
 * PersistObject picks insert, update or delete from its ObjectInfo, and Execute runs the checks,
 * notifications and concurrency hooks around the storage command, then records the new state and a
 * fresh snapshot of values.
 */
using System;
using System.Collections.Generic;
using Solvotor.Opf3.Concurrency;
using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Relations;
using Solvotor.Opf3.Storages;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Persists the objects of a context and knows which operation runs on each.
	/// </summary>
	public sealed class ObjectPersister
	{
		private ObjectContext _context;
		/// <summary>
		/// Reference equality keeps objects that override Equals from sharing an entry; an object
		/// has an entry only while Execute runs its command.
		/// </summary>
		private Dictionary<object, PersistentOperations> _operations = new Dictionary<object, PersistentOperations>(ReferenceEqualityComparer.Instance);
		private PersistingTrace _trace;

		internal ObjectPersister(ObjectContext context)
		{
			this._context = context;
		}

		/// <summary>
		/// The operation that is being run on the object; throws while none is.
		/// </summary>
		public PersistentOperations GetCurrentPersistentOperation(object obj)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			PersistentOperations operation;
			if (!this._operations.TryGetValue(obj, out operation))
				throw new InvalidOperationException("The object is not being persisted.");

			return operation;
		}

		/// <summary>
		/// One call persists each object at most once, however often the graph reaches it.
		/// </summary>
		internal void PersistChanges(object obj, PersistDepths persistDepth)
		{
			// Only the call that found no trace owns it and clears it in finally, so calls made
			// while a save is running extend the same trace and an object reached twice in one
			// save is skipped.
			bool outermost = this._trace == null;
			if (outermost)
				this._trace = new PersistingTrace();

			try
			{
				this.Persist(obj, persistDepth, this._trace);
			}
			finally
			{
				if (outermost)
					this._trace = null;
			}
		}

		internal void Persist(object obj, PersistDepths persistDepth, PersistingTrace trace)
		{
			// Add returns false for an object already visited in this trace, which also ends
			// cycles between parents and children.
			if (!trace.Add(obj))
				return;

			// A custom persister replaces every step below, relation handling included, and
			// receives the trace to carry on with.
			ICustomPersister customPersister = obj as ICustomPersister;
			if (customPersister != null)
			{
				customPersister.Persist(this._context, persistDepth, trace);
				return;
			}

			TypeMapping mapping = TypeMapping.GetTypeMapping(obj);
			this._context.ConnectRelations(obj, mapping);

			// Flat depth touches only the object itself: no relation callbacks, and
			// PersistRelations returns at once.
			IRelationsNotification notification = persistDepth == PersistDepths.Flat ? null : obj as IRelationsNotification;
			if (notification != null)
				notification.OnBeforeRelationsPersist(new RelationsNotificationEventArgs(this._context));

			this.PersistRelations(obj, mapping, persistDepth, PersistRelationships.ChildFirst);
			this.PersistObject(obj, mapping);
			this.PersistRelations(obj, mapping, persistDepth, PersistRelationships.ParentFirst);

			if (notification != null)
				notification.OnAfterRelationsPersist(new RelationsNotificationEventArgs(this._context));
		}

		/// <summary>
		/// Child-first relations are persisted before the object and then give it their keys;
		/// parent-first relations get the object's keys and are persisted after it.
		/// </summary>
		private void PersistRelations(object obj, TypeMapping mapping, PersistDepths persistDepth, PersistRelationships order)
		{
			if (persistDepth == PersistDepths.Flat)
				return;

			foreach (IRelationInfo ri in mapping.Relations)
			{
				ObjectHolderBase holder = ri.GetObjectHolder(obj);
				if (holder == null || ri.RelationAttribute.PersistRelationship != order)
					continue;

				// For parent-first relations the object's keys are connected into the children
				// before they are saved; for child-first ones the children are saved first, so
				// values they get on insert, such as auto numbers, exist before they are connected
				// and the object itself is written.
				if (order == PersistRelationships.ParentFirst)
					holder.ConnectPropertiesInChildObjects();
				holder.PersistChanges(this._context, persistDepth);
				if (order == PersistRelationships.ChildFirst)
					holder.ConnectPropertiesInChildObjects();
			}
		}

		private void PersistObject(object obj, TypeMapping mapping)
		{
			ObjectInfo oi = this._context.GetObjectInfo(obj);
			// An object marked for deletion that was never stored (state None) or is already
			// deleted just loses the mark; otherwise it is deleted. An unmarked object in state
			// None or Deleted is inserted, so a deleted object saved again is written anew.
			// Anything else is updated only when the context reports changes and, for
			// IPartialPersist, there are members to persist.
			if (oi.MarkedForDeletion)
			{
				if (oi.ObjectState == ObjectStates.None || oi.ObjectState == ObjectStates.Deleted)
					oi.MarkedForDeletion = false;
				else
					this.Execute(obj, mapping, oi, PersistentOperations.Delete);
			}
			else if (oi.ObjectState == ObjectStates.None || oi.ObjectState == ObjectStates.Deleted)
				this.Execute(obj, mapping, oi, PersistentOperations.Insert);
			else if (this._context.IsModified(obj, false))
			{
				IPartialPersist partial = obj as IPartialPersist;
				if (partial == null || partial.HasMembersToPersist)
					this.Execute(obj, mapping, oi, PersistentOperations.Update);
			}
		}

		private void Execute(object obj, TypeMapping mapping, ObjectInfo oi, PersistentOperations operation)
		{
			// Rights are checked before any event fires, so a refused operation raises neither the
			// persisting event nor the persisted one.
			ObjectContext.CheckRights(mapping, operation == PersistentOperations.Insert ? PersistentRights.Insert
				: operation == PersistentOperations.Update ? PersistentRights.Update : PersistentRights.Delete);

			this._context.OnObjectPersisting(new BeforeObjectPersistingEventArgs(obj));

			IObjectNotification notification = obj as IObjectNotification;
			IConcurrencyManager concurrencyManager = this._context.ConcurrencyManager;
			ConcurrencyManagerEventArgs concurrencyArgs = new ConcurrencyManagerEventArgs(oi, this._context);
			try
			{
				switch (operation)
				{
					case PersistentOperations.Insert:
						if (notification != null)
							notification.OnBeforeInsert(new ObjectNotificationEventArgs(this._context));
						if (concurrencyManager != null)
							concurrencyManager.OnBeforeInsert(obj, concurrencyArgs);
						break;
					case PersistentOperations.Update:
						if (notification != null)
							notification.OnBeforeUpdate(new ObjectNotificationEventArgs(this._context));
						if (concurrencyManager != null)
							concurrencyManager.OnBeforeUpdate(obj, concurrencyArgs);
						break;
					default:
						if (notification != null)
							notification.OnBeforeDelete(new ObjectNotificationEventArgs(this._context));
						if (concurrencyManager != null)
							concurrencyManager.OnBeforeDelete(obj, concurrencyArgs);
						break;
				}

				// Deletes skip this check. Auto-number members may be null because storage fills
				// them, and the check runs after the before-hooks so those can still set missing
				// values.
				if (operation != PersistentOperations.Delete)
				{
					foreach (IMemberInfo mi in mapping.Members)
					{
						if (!mi.IsNullable && !mi.FieldAttribute.AutoNumber && mi.GetValue(obj) == null)
							throw new ConstraintException("Member " + mi.Name + " of type " + mapping.PersistentType + " doesn't allow null.");
					}
				}

				ITransactionStorage transactionStorage = this._context.Storage as ITransactionStorage;
				if (transactionStorage != null && transactionStorage.IsTransactionActive)
					transactionStorage.ActiveTransaction.Register(oi);

				// Set before the query is built, so GetCurrentPersistentOperation answers for this
				// object while its query is generated and run; the finally below removes it on
				// success and on failure.
				this._operations[obj] = operation;
				CompiledQuery query = this.GetQuery(obj, operation).ToCompiledQuery(this._context.Storage);
				// A query that compiles to an empty command text sends nothing to storage and
				// leaves the result null.
				object result = query.Command.CommandText.Length == 0 ? null : this._context.Storage.ExecuteCommand(query);
				// After an insert the storage result goes only to the first identifier member
				// marked auto number, and SetValue converts it: a decimal 42 from storage becomes
				// Int32 42 for an int member.
				if (operation == PersistentOperations.Insert && result != null)
				{
					foreach (IMemberInfo mi in mapping.Members.GetIdentifierMemberMappings())
					{
						if (mi.FieldAttribute.AutoNumber)
						{
							mi.SetValue(obj, result);
							break;
						}
					}
				}
			}
			catch
			{
				this._context.OnObjectPersisted(new ObjectPersistedEventArgs(obj, oi, false));
				throw;
			}
			finally
			{
				this._operations.Remove(obj);
			}

			// Reached only on success; Values is replaced by a fresh snapshot after insert and
			// update and cleared after delete.
			switch (operation)
			{
				case PersistentOperations.Insert:
					oi.ObjectState = ObjectStates.Inserted;
					oi.Values = ObjectContext.GetValues(obj, mapping);
					if (concurrencyManager != null)
						concurrencyManager.OnAfterInsert(obj, concurrencyArgs);
					if (notification != null)
						notification.OnAfterInsert(new ObjectNotificationEventArgs(this._context));
					break;
				case PersistentOperations.Update:
					oi.ObjectState = ObjectStates.Updated;
					oi.Values = ObjectContext.GetValues(obj, mapping);
					if (concurrencyManager != null)
						concurrencyManager.OnAfterUpdate(obj, concurrencyArgs);
					if (notification != null)
						notification.OnAfterUpdate(new ObjectNotificationEventArgs(this._context));
					break;
				default:
					oi.ObjectState = ObjectStates.Deleted;
					oi.MarkedForDeletion = false;
					oi.Values = null;
					if (notification != null)
						notification.OnAfterDelete(new ObjectNotificationEventArgs(this._context));
					break;
			}

			this._context.OnObjectPersisted(new ObjectPersistedEventArgs(obj, oi, true));
		}

		/// <summary>
		/// The query of a provider registered for the type, else the generated one.
		/// </summary>
		private IQuery GetQuery(object obj, PersistentOperations operation)
		{
			foreach (IPersistentQueriesProvider provider in this._context.PersistentQueriesProviders)
			{
				// Only a provider for the object's exact type applies, not one for a base type; a
				// provider returning null lets the next one, and finally the generated expression,
				// supply the query.
				if (provider.PersistentType != obj.GetType())
					continue;

				IStorage storage = this._context.Storage;
				IQuery query = operation == PersistentOperations.Insert ? provider.GetInsertQuery(storage, obj)
					: operation == PersistentOperations.Update ? provider.GetUpdateQuery(storage, obj) : provider.GetDeleteQuery(storage, obj);
				if (query != null)
					return query;
			}

			return Expression.CreatePersistExpression(obj, this._context);
		}
	}
}

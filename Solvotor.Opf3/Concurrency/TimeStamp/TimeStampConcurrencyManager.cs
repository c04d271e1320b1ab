using System;
using System.Collections.Generic;
using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Concurrency.TimeStamp
{
	/// <summary>
	/// Fails the update or delete of an object whose row changed since the object was loaded: the
	/// row must still hold the value of the member marked with TimeStampAttribute that was last
	/// loaded or stored. Each insert and update writes a new value: the next number, a new Guid or
	/// the current time.
	/// </summary>
	public sealed class TimeStampConcurrencyManager : IConcurrencyManager
	{
		public void OnBeforeUpdate<T>(T obj, ConcurrencyManagerEventArgs e)
		{
			CheckTimeStamp(obj, e);
			SetTimeStamp(obj);
		}

		public void OnAfterUpdate<T>(T obj, ConcurrencyManagerEventArgs e)
		{
		}

		public void OnBeforeInsert<T>(T obj, ConcurrencyManagerEventArgs e)
		{
			SetTimeStamp(obj);
		}

		public void OnAfterInsert<T>(T obj, ConcurrencyManagerEventArgs e)
		{
		}

		public void OnBeforeDelete<T>(T obj, ConcurrencyManagerEventArgs e)
		{
			CheckTimeStamp(obj, e);
		}

		public void OnAfterLoad<T>(T obj, ConcurrencyManagerEventArgs e)
		{
		}

		private static IMemberInfo GetTimeStampMember(object obj)
		{
			foreach (IMemberInfo mi in TypeMapping.GetTypeMapping(obj).Members)
			{
				foreach (object attribute in mi.GetCustomAttributes(true))
				{
					if (attribute is TimeStampAttribute)
						return mi;
				}
			}
			return null;
		}

		/// <summary>
		/// Reads the object's row again, in a context of its own, and compares the timestamps; the
		/// object's own may be a new one that a failed persist never stored.
		/// </summary>
		private static void CheckTimeStamp(object obj, ConcurrencyManagerEventArgs e)
		{
			IMemberInfo mi = GetTimeStampMember(obj);
			if (mi == null)
				return;

			object stored = e.ObjectInfo.Values[new List<IMemberInfo>(TypeMapping.GetTypeMapping(obj).Members).IndexOf(mi)];
			ObjectContext context = new ObjectContext(e.Context.Storage);
			using (ObjectReader<object> reader = context.GetObjectReader<object>(Expression.CreateLoadExpression(obj)))
			{
				reader.FetchingStorageRecord += (sender, args) => args.PersistentType = obj.GetType();
				if (!reader.Read() || !object.Equals(mi.GetValue(reader.Current), stored))
					throw new InvalidOperationException("The row of the object was changed or deleted since the object was loaded.");
			}
		}

		private static void SetTimeStamp(object obj)
		{
			IMemberInfo mi = GetTimeStampMember(obj);
			if (mi == null)
				return;

			Type type = Nullable.GetUnderlyingType(mi.MemberType) ?? mi.MemberType;
			if (type == typeof(DateTime))
				mi.SetValue(obj, DateTime.Now);
			else if (type == typeof(Guid))
				mi.SetValue(obj, Guid.NewGuid());
			else
				mi.SetValue(obj, Convert.ToInt64(mi.GetValue(obj) ?? 0L) + 1);
		}
	}
}

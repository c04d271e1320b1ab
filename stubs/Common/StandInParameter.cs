// Shared base of the Oracle and SQL Server stand-ins: parameters for SQLite. Not a real client.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Stubs.DataClients
{
	/// <summary>
	/// A parameter. Input and InputOutput parameters are bound by name (null is bound as NULL);
	/// Output and ReturnValue ones are not bound and receive a value after the statement.
	/// DbType and Size are kept but not used: SQLite binds by the value's own type.
	/// </summary>
	public abstract class StandInParameter : DbParameter
	{
		private string _name = "";
		private string _sourceColumn = "";

		private protected StandInParameter(string parameterName, object value)
		{
			ParameterName = parameterName;
			Value = value;
		}

		public override DbType DbType { get; set; } = DbType.String;

		public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

		public override bool IsNullable { get; set; }

		public override string ParameterName
		{
			get { return _name; }
			set { _name = value ?? ""; }
		}

		public override int Size { get; set; }

		public override string SourceColumn
		{
			get { return _sourceColumn; }
			set { _sourceColumn = value ?? ""; }
		}

		public override bool SourceColumnNullMapping { get; set; }

		public override object Value { get; set; }

		public override void ResetDbType()
		{
			DbType = DbType.String;
		}

		internal bool IsInput => Direction == ParameterDirection.Input || Direction == ParameterDirection.InputOutput;

		/// <summary>True when the name is the same, with or without its ':' or '@' prefix, ignoring case.</summary>
		internal bool HasName(string name)
		{
			return string.Equals(Bare(_name), Bare(name), StringComparison.OrdinalIgnoreCase);
		}

		private static string Bare(string name)
		{
			name = name ?? "";
			return name.Length > 0 && (name[0] == ':' || name[0] == '@' || name[0] == '$') ? name.Substring(1) : name;
		}
	}

	/// <summary>The parameters of a command, in the order they were added.</summary>
	internal sealed class StandInParameterCollection : DbParameterCollection
	{
		private readonly List<StandInParameter> _items = new List<StandInParameter>();

		public override int Count => _items.Count;

		public override object SyncRoot => ((ICollection)_items).SyncRoot;

		public override int Add(object value)
		{
			_items.Add(Check(value));
			return _items.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object value in values)
				Add(value);
		}

		public override void Clear()
		{
			_items.Clear();
		}

		public override bool Contains(object value) => IndexOf(value) >= 0;

		public override bool Contains(string value) => IndexOf(value) >= 0;

		public override void CopyTo(Array array, int index)
		{
			((ICollection)_items).CopyTo(array, index);
		}

		public override IEnumerator GetEnumerator() => _items.GetEnumerator();

		public override int IndexOf(object value) => value is StandInParameter p ? _items.IndexOf(p) : -1;

		/// <summary>Finds a parameter by name, with or without its prefix, ignoring case.</summary>
		public override int IndexOf(string parameterName) => _items.FindIndex(p => p.HasName(parameterName));

		public override void Insert(int index, object value)
		{
			_items.Insert(index, Check(value));
		}

		public override void Remove(object value)
		{
			_items.Remove(Check(value));
		}

		public override void RemoveAt(int index)
		{
			_items.RemoveAt(index);
		}

		public override void RemoveAt(string parameterName)
		{
			RemoveAt(IndexOrThrow(parameterName));
		}

		protected override DbParameter GetParameter(int index) => _items[index];

		protected override DbParameter GetParameter(string parameterName) => _items[IndexOrThrow(parameterName)];

		protected override void SetParameter(int index, DbParameter value)
		{
			_items[index] = Check(value);
		}

		protected override void SetParameter(string parameterName, DbParameter value)
		{
			_items[IndexOrThrow(parameterName)] = Check(value);
		}

		private int IndexOrThrow(string parameterName)
		{
			int index = IndexOf(parameterName);
			if (index < 0)
				throw new IndexOutOfRangeException("No parameter named '" + parameterName + "'.");
			return index;
		}

		private static StandInParameter Check(object value)
		{
			if (value is StandInParameter p)
				return p;
			throw new InvalidCastException("Expected a parameter of this client, got " + (value == null ? "null" : value.GetType().FullName) + ".");
		}
	}
}

/*
 * Reads and writes one mapped property or field of persistent objects through delegates compiled
 * once from expression trees, so each access skips reflection. Values coming from storage pass
 * through a conversion step to the member's type before they are written. Objects implementing
 * IPopulateHelper take over both reads and writes by member name, unless the extended interface
 * reports that a given member isn't handled.
 */
using System;
using System.Globalization;
using System.Reflection;
using LinqExpression = System.Linq.Expressions.Expression;

namespace Solvotor.Opf3.Mapping
{
	/// <summary>
	/// A property or field mapped to a storage field.
	/// </summary>
	internal sealed class MemberMapping : IMemberInfo
	{
		private readonly System.Reflection.MemberInfo _member;
		private readonly FieldAttribute _fieldAttribute;
		private readonly Type _memberType;
		private readonly PropertyGetDelegate _getter;
		private readonly PropertySetDelegate _setter;

		public MemberMapping(System.Reflection.MemberInfo member, FieldAttribute fieldAttribute)
		{
			this._member = member;
			this._fieldAttribute = fieldAttribute;

			PropertyInfo property = member as PropertyInfo;
			FieldInfo field = member as FieldInfo;
			this._memberType = property != null ? property.PropertyType : field.FieldType;

			// The getter compiles to obj => (object)((DeclaringType)obj).Member, so value-typed
			// members come back boxed.
			var obj = LinqExpression.Parameter(typeof(object), "obj");
			var value = LinqExpression.Parameter(typeof(object), "value");
			var access = LinqExpression.MakeMemberAccess(LinqExpression.Convert(obj, member.DeclaringType), member);
			this._getter = LinqExpression.Lambda<PropertyGetDelegate>(LinqExpression.Convert(access, typeof(object)), obj).Compile();

			// An expression tree can't assign a readonly field, so init-only fields use
			// reflection's SetValue instead; a property with no setter at all, public or not, gets
			// a delegate that throws on every write.
			if (field != null && field.IsInitOnly)
				this._setter = field.SetValue;
			else if (field != null || property.GetSetMethod(true) != null)
				this._setter = LinqExpression.Lambda<PropertySetDelegate>(
					LinqExpression.Assign(access, LinqExpression.Convert(value, this._memberType)), obj, value).Compile();
			else
				this._setter = (o, v) => { throw new InvalidOperationException("Member " + member.Name + " can't be written."); };
		}

		public FieldAttribute FieldAttribute
		{
			get
			{
				return this._fieldAttribute;
			}
		}

		public object[] GetCustomAttributes(bool inherit)
		{
			return this._member.GetCustomAttributes(inherit);
		}

		/// <summary>
		/// An object that implements IPopulateHelper gives the value itself.
		/// </summary>
		public object GetValue(object obj)
		{
			IPopulateHelper helper = obj as IPopulateHelper;
			if (IsHandledBy(helper))
				return helper[this.Name];

			return this._getter(obj);
		}

		/// <summary>
		/// The value is converted to the member's type first; storages hand back their own types.
		/// </summary>
		public void SetValue(object obj, object value)
		{
			value = this.ConvertValue(value);

			IPopulateHelper helper = obj as IPopulateHelper;
			if (IsHandledBy(helper))
				helper[this.Name] = value;
			else
				this._setter(obj, value);
		}

		/// <summary>
		/// A plain IPopulateHelper handles every member; an IPopulateHelperExtended handles only
		/// the members for which PropertyIsHandled returns true, and the rest go to the compiled
		/// delegates.
		/// </summary>
		private bool IsHandledBy(IPopulateHelper helper)
		{
			if (helper == null)
				return false;

			IPopulateHelperExtended extended = helper as IPopulateHelperExtended;
			return extended == null || extended.PropertyIsHandled(this.Name);
		}

		/// <summary>
		/// Null and DBNull both become null, and values already of the member's type pass
		/// unchanged. Otherwise an Int64 5 for an int? member becomes Int32 5 through the
		/// nullable's underlying type, an Int32 2 for an enum member becomes the enum value 2, a
		/// byte array or a string becomes a Guid, and user-defined types are created with their
		/// parameterless constructor, public or not, then filled by FromSimpleDataType.
		/// </summary>
		private object ConvertValue(object value)
		{
			if (value == null || value == DBNull.Value)
				return null;

			if (this._memberType.IsInstanceOfType(value))
				return value;

			if (this.IsUserDefinedType)
			{
				IUserDefinedType udt = (IUserDefinedType)Activator.CreateInstance(this._memberType, true);
				udt.FromSimpleDataType(value);
				return udt;
			}

			Type type = Nullable.GetUnderlyingType(this._memberType) ?? this._memberType;
			if (type.IsEnum)
				return Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
			if (type == typeof(Guid))
				return value is byte[] ? new Guid((byte[])value) : new Guid(value.ToString());
			if (type == typeof(DateTime) && value is string)
				return DateTime.Parse((string)value, CultureInfo.InvariantCulture);

			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		public bool IsNullable
		{
			get
			{
				return this._fieldAttribute.AllowDBNull;
			}
		}

		public bool IsUserDefinedType
		{
			get
			{
				return typeof(IUserDefinedType).IsAssignableFrom(this._memberType);
			}
		}

		public Type MemberType
		{
			get
			{
				return this._memberType;
			}
		}

		public string Name
		{
			get
			{
				return this._member.Name;
			}
		}
	}
}

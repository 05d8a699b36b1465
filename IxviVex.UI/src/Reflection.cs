/*
 * Lets callers read and write fields and properties, call methods and create objects on any
 * instance by member name, non-public members included, through Type.InvokeMember and
 * ConstructorInfo. Each static method builds its own BindingFlags and lookup type, so the class
 * holds no shared state. The "base" variants look up members on the instance's immediate base
 * type, which is how private members declared there are reached, since reflection on the derived
 * type does not return a base class's private members. A missing member or mismatched arguments
 * surfaces as the exception InvokeMember throws; nothing is caught here.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace IxviVex
{
	/// <summary>
	/// This class must be Thread safe
	/// </summary>
	public class Reflection
	{
		#region Constructors
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Reflection()
		{
		}
		#endregion Constructors
		#region Methods
		/// <summary>
		/// Creates an object through a non-public instance constructor whose parameter types match
		/// argumentTypes exactly, and returns null when no such constructor exists.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object invokeConstructor(Type objectType, Type[] argumentTypes, object[] argumentValues)
		{
			// The flags omit Public, so a public constructor with the same signature is not
			// matched and the method falls through to returning null.
			ConstructorInfo constructor = objectType.GetConstructor(
				BindingFlags.Instance | BindingFlags.NonPublic, null,
				argumentTypes, null);
			if (constructor != null)
			{
				// argumentValues must line up in count and order with argumentTypes, or Invoke
				// throws.
				return constructor.Invoke(argumentValues);
			}
			ConstructorInfo[] constructors = objectType.GetConstructors();
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object getBaseMember(object instance, string MemberName)
		{
			// Looks the field up on the base type but reads it from the instance itself, so a
			// private field declared one level up can be read from a derived object.
			return instance.GetType().BaseType.InvokeMember(MemberName,
				BindingFlags.Instance | BindingFlags.GetField
				| BindingFlags.Public | BindingFlags.NonPublic, null, instance,
				new object[] { });
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object getBaseProperty(object instance, string MemberName)
		{
			// A property declared on a grandparent or higher is still found here if it is public
			// or protected, because inherited members are searched, but a private one is not.
			return instance.GetType().BaseType.InvokeMember(MemberName,
				BindingFlags.Instance | BindingFlags.GetProperty
				| BindingFlags.Public | BindingFlags.NonPublic, null, instance,
				new object[] { });
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object getMember(object instance, string MemberName)
		{
			// Searches the runtime type of the instance, so a private field declared in a base
			// class is not found and the base variant is needed for that.
			return instance.GetType().InvokeMember(MemberName,
				BindingFlags.Instance | BindingFlags.GetField | BindingFlags.FlattenHierarchy
				| BindingFlags.Public | BindingFlags.NonPublic, null, instance,
				new object[] { });
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object getProperty(object instance, string PropertyName)
		{
			return instance.GetType().InvokeMember(PropertyName,
				BindingFlags.Instance | BindingFlags.GetProperty
				| BindingFlags.Public | BindingFlags.NonPublic, null, instance,
				new object[] { });
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object invokeBaseMethod(object instance, string MemberName,
			object[] arguments)
		{
			return instance.GetType().BaseType.InvokeMember(MemberName,
				BindingFlags.Instance | BindingFlags.InvokeMethod |
				BindingFlags.Public | BindingFlags.NonPublic, null, instance, arguments);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object invokeMethod(object instance, string MemberName,
			object[] arguments)
		{
			// arguments choose the overload by type, and null means a parameterless call.
			return instance.GetType().InvokeMember(MemberName,
				BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.FlattenHierarchy |
				BindingFlags.Public | BindingFlags.NonPublic, null, instance, arguments);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object setMember(object instance, string MemberName, object value)
		{
			// The value is wrapped in a one-element array, as InvokeMember expects for field and
			// property sets; a value of the wrong type makes the call throw.
			return instance.GetType().InvokeMember(MemberName,
				BindingFlags.Instance | BindingFlags.SetField
				| BindingFlags.FlattenHierarchy |
				BindingFlags.Public | BindingFlags.NonPublic, null, instance, new object[] { value });
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object setBaseMember(object instance, string MemberName, object value)
		{
			return instance.GetType().BaseType.InvokeMember(MemberName,
				BindingFlags.Instance | BindingFlags.SetField |
				BindingFlags.Public | BindingFlags.NonPublic, null, instance, new object[] { value });
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object setProperty(object instance, string PropertyName, object value)
		{
			return instance.GetType().InvokeMember(PropertyName,
				BindingFlags.Instance | BindingFlags.SetProperty |
				BindingFlags.Public | BindingFlags.NonPublic, null, instance, new object[] { value });
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object setBaseProperty(object instance, string MemberName, object value)
		{
			return instance.GetType().BaseType.InvokeMember(MemberName,
				BindingFlags.Instance | BindingFlags.SetProperty |
				BindingFlags.Public | BindingFlags.NonPublic, null, instance, new object[] { value });
		}
		#endregion Methods
	}
}

/*
 * Creates objects, reads and writes fields and properties, and calls methods by name through
 * System.Reflection, including non-public members. Each method is static and keeps no state. The
 * Base variants look the name up on the instance's immediate base type, while the others use the
 * runtime type. The member helpers go through Type.InvokeMember, so a name that is not found
 * raises a reflection exception instead of returning null.
 */
using Act.Framework.MutableEntities;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace IxviVex
{
    public class Reflection
    {
        #region Public methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object invokeConstructor(System.Type objectType, System.Type[] argumentTypes, object[] argumentValues)
        {
            ConstructorInfo constructor = null;
            bool found = false;

            object instance = null;

            // Only non-public instance constructors are searched, so a type whose matching
            // constructor is public yields null; argumentTypes are matched against the parameter
            // list in order.
            constructor = objectType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, argumentTypes, null);
            found = constructor != null;

            // When nothing matches, no constructor runs and the caller gets null.
            if (found)
            {
                instance = constructor.Invoke(argumentValues);
            }

            return instance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object getBaseMember(object instance, string MemberName)
        {
            // Searching the immediate base type reaches private fields declared there, which a
            // lookup on the derived type would not see; private fields two or more levels up are
            // still missed.
            return instance.GetType().BaseType.InvokeMember(MemberName, BindingFlags.GetField | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, instance, new object[] { });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object getBaseProperty(object instance, string MemberName)
        {
            // Same base-type lookup as getBaseMember, but it reads a property getter with no index
            // arguments.
            return instance.GetType().BaseType.InvokeMember(MemberName, BindingFlags.GetProperty | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, instance, new object[] { });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object getMember(object instance, string MemberName)
        {
            // FlattenHierarchy affects only static members, so this finds fields on the runtime
            // type plus inherited non-private ones; a base class's private fields need
            // getBaseMember.
            return instance.GetType().InvokeMember(MemberName, BindingFlags.GetField | BindingFlags.FlattenHierarchy | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, instance, new object[] { });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object getProperty(object instance, string PropertyName)
        {
            return instance.GetType().InvokeMember(PropertyName, BindingFlags.GetProperty | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, instance, new object[] { });
        }

        /// <summary>
        /// Invokes the specified base-class method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object invokeBaseMethod(object instance, string MemberName, object[] arguments)
        {
            // The contents of arguments also choose the overload, by count and runtime types.
            return instance.GetType().BaseType.InvokeMember(MemberName, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, instance, arguments);
        }

        /// <summary>
        /// Invokes the specified method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object invokeMethod(object instance, string MemberName, object[] arguments)
        {
            return instance.GetType().InvokeMember(MemberName, BindingFlags.InvokeMethod | BindingFlags.FlattenHierarchy | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, instance, arguments);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object setMember(object instance, string MemberName, Object value)
        {
            // SetField takes exactly one argument, so value is wrapped in a one-element array.
            return instance.GetType().InvokeMember(MemberName, BindingFlags.SetField | BindingFlags.FlattenHierarchy | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, instance, new object[] { value });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object setBaseMember(object instance, string MemberName, Object value)
        {
            return instance.GetType().BaseType.InvokeMember(MemberName, BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, instance, new object[] { value });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object setProperty(object instance, string PropertyName, object value)
        {
            // Looks up only on the runtime type; a private setter declared on a base class needs
            // setBaseProperty.
            return instance.GetType().InvokeMember(PropertyName, BindingFlags.SetProperty | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, instance, new object[] { value });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object setBaseProperty(object instance, string MemberName, Object value)
        {
            return instance.GetType().BaseType.InvokeMember(MemberName, BindingFlags.SetProperty | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, instance, new object[] { value });
        }

        #endregion
    }
}

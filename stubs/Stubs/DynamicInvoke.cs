// Stand-in for the maker's HP.SupportFramework.Common.Utilities.DynamicInvoke, which can't be had:
// late-bound calls into an assembly loaded from a file path or by name, through reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace HP.SupportFramework.Common.Utilities
{
    public static class DynamicInvoke
    {
        #region variables
        private const BindingFlags MemberFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly object cacheLock = new object();
        private static readonly Dictionary<string, Type> cachedTypes = new Dictionary<string, Type>();
        private static readonly Dictionary<string, object> cachedInstances = new Dictionary<string, object>();

        /// <summary>
        /// The parameter array of each thread's last method call, with ref and out values written back, by ManagedThreadId
        /// </summary>
        public static Hashtable LastParameterSet = Hashtable.Synchronized(new Hashtable());
        #endregion variables

        /// <summary>
        /// Creates an instance (member null), reads or sets a property, or calls a method of typeName in assembly.
        /// Returns null on any failure unless throwOnError is set.
        /// </summary>
        /// <param name="assembly">a file path, or an assembly name</param>
        /// <param name="typeName">the full name of the type</param>
        /// <param name="member">null for a constructor, else a property or method name</param>
        /// <param name="args">an object[] parameter list, a single parameter, or null for none (a property is read when null, else set)</param>
        /// <param name="instance">the target; null creates an instance for an instance member</param>
        /// <param name="cache">keep the type and the created instance for the next calls, until Cleanup</param>
        /// <param name="throwOnError">throw instead of returning null</param>
        public static object Invoke(string assembly, string typeName, string member, object args, object instance = null, bool cache = true, bool throwOnError = false)
        {
            try
            {
                string key = assembly + "|" + typeName;
                Type type = GetType(key, assembly, typeName, cache);
                object[] parameters = args as object[] ?? (args == null ? new object[0] : new object[] { args });

                if (member == null)
                {
                    return Activator.CreateInstance(type, parameters);
                }

                PropertyInfo property = type.GetProperty(member, MemberFlags);
                if (property != null)
                {
                    MethodInfo accessor = property.GetGetMethod(true) ?? property.GetSetMethod(true);
                    object propertyTarget = accessor.IsStatic ? null : GetTarget(key, type, instance, cache);
                    if (args == null)
                    {
                        return property.GetValue(propertyTarget, null);
                    }
                    property.SetValue(propertyTarget, args, null);
                    return null;
                }

                MethodInfo method = type.GetMethods(MemberFlags).FirstOrDefault(m => m.Name == member && m.GetParameters().Length == parameters.Length);
                if (method == null)
                {
                    throw new MissingMethodException(typeName, member);
                }

                object target = method.IsStatic ? null : GetTarget(key, type, instance, cache);
                object result = method.Invoke(target, parameters);
                LastParameterSet[Thread.CurrentThread.ManagedThreadId] = parameters;
                return result;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DynamicInvoke.Invoke " + typeName + "." + member + " of " + assembly + ": " + ex.Message, DebugLog.IndentType.None);
                if (throwOnError) throw;
            }
            return null;
        }

        /// <summary>
        /// Drops the cached type and instance of typeName in assembly
        /// </summary>
        public static void Cleanup(string assembly, string typeName)
        {
            lock (cacheLock)
            {
                cachedTypes.Remove(assembly + "|" + typeName);
                cachedInstances.Remove(assembly + "|" + typeName);
            }
        }

        private static Type GetType(string key, string assembly, string typeName, bool cache)
        {
            lock (cacheLock)
            {
                Type type;
                if (cachedTypes.TryGetValue(key, out type)) return type;

                Assembly asm = File.Exists(assembly) ? Assembly.LoadFrom(assembly) : Assembly.Load(assembly);
                type = asm.GetType(typeName, true);
                if (cache) cachedTypes[key] = type;
                return type;
            }
        }

        private static object GetTarget(string key, Type type, object instance, bool cache)
        {
            if (instance != null) return instance;

            lock (cacheLock)
            {
                object target;
                if (cachedInstances.TryGetValue(key, out target)) return target;

                target = Activator.CreateInstance(type);
                if (cache) cachedInstances[key] = target;
                return target;
            }
        }
    }
}

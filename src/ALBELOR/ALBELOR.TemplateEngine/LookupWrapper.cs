/*
 * Resolves template names against an object through reflection. A dotted name is split at its
 * first dot: the first part is read as a property or field, that value is wrapped through Create,
 * and the rest is looked up on it. An undotted name is read as a property, then as a field, when
 * args is null. Otherwise it names a public method whose parameters are all strings, one per
 * argument. Reflection results, misses included, are kept in static per-type caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ALBELOR.TemplateEngine {
	internal abstract class LookupWrapper {
		protected static BindingFlags LookupBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase;
		public abstract object? Lookup(string name, string[] args);

		public static LookupWrapper? Create<T>(T data) {
			if (data is null) return null;
			var type = data.GetType();
			// Otherwise a wrapper is built for the runtime type, so T names the concrete type
			// whose members the caches describe.
			if (typeof(T) == type) return new LookupWrapper<T>(data);
			var genericType = typeof(LookupWrapper<>).MakeGenericType(type);
			return Activator.CreateInstance(genericType, data) as LookupWrapper;
		}
	}

	internal class LookupWrapper<T> : LookupWrapper {
		/// A wrapped object that we want to use for looking up values
		private readonly T Data;

		private static readonly Dictionary<string, PropertyInfo> PropCache = new();
		private static readonly Dictionary<string, FieldInfo> FieldCache = new();
		private static readonly Dictionary<MethodCacheKey, MethodInfo> MethodCache = new();

		///<summary>
		/// Create a wrapper around a data object that knows how to LOOK UP values by name
		/// Here "lookup" means:
		/// a named and optionally parametrized property or method whose execution yields the desired value
		/// </summary>
		public LookupWrapper(T data) {
			Data = data;
		}

		public override object? Lookup(string name, string[] args) {
			if (Data is null) return null;

			var type = Data.GetType();
			// lookup properties in the form person.addresses.0.city
			var dot = name.IndexOf('.');
			// Only a dot after the first character splits the name: "person.city" reads person,
			// then looks up city on that value.
			if (dot > 0) {
				var nested = name[..dot];
				var rest = name[(dot + 1)..];
				var nestedData = GetPropertyOrFieldValue(nested, type);
				var r = LookupWrapper.Create(nestedData);
				return r?.Lookup(rest, args);
			}
			// Null args means a value read, while an empty array means a method with no
			// parameters.
			if (args is null) return GetPropertyOrFieldValue(name, type);

			// lookup methods
			var minfo = GetMethodInfo(new(name, args.Length), type);
			if (minfo is not null) {
				return minfo.Invoke(Data, args);
			}

			return null;
		}

		private object? GetPropertyOrFieldValue(string name, Type type) {
			var propInfo = GetPropertyInfo(name, type);
			if (propInfo is not null) {
				return propInfo.GetValue(Data);
			}

			var fieldInfo = GetFieldInfo(name, type);
			if (fieldInfo is not null) {
				return fieldInfo.GetValue(Data);
			}
			return null;
		}

		private static PropertyInfo? GetPropertyInfo(string name, Type type)
			=> GetGenericInfo(name, PropCache, c => type.GetProperty(c, LookupBindingFlags));

		private static FieldInfo? GetFieldInfo(string name, Type type)
			=> GetGenericInfo(name, FieldCache, c => type.GetField(c, LookupBindingFlags));

		record MethodCacheKey(string Name, int ParamCount = 0);
			
		private static MethodInfo? GetMethodInfo(MethodCacheKey key, Type type)
			=> GetGenericInfo(key, MethodCache, c => type.GetMethod(c.Name, Enumerable.Repeat(typeof(string), c.ParamCount).ToArray()));

		/// <summary>
		/// The lock is needed because the caches are static and shared across threads. A null
		/// result is stored too, so a failed lookup is not repeated.
		/// </summary>
		private static TInfo? GetGenericInfo<TKey, TInfo>(TKey key, Dictionary<TKey, TInfo?> cache, Func<TKey, TInfo?> getInfo) where TKey : notnull {
			lock (cache) {
				if (!cache.TryGetValue(key, out var info)) {
					cache.Add(key, info = getInfo(key));
				}
				return info;
			}
		}
	}
}

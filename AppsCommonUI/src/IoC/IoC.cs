/*
 * A small service locator. RegisterInstance keeps a ready object; RegisterSingleton keeps a class
 * that is built on its first Resolve and reused afterwards; RegisterType keeps a class that is
 * built anew on every Resolve. A class is built through its public constructor with the most
 * parameters, each parameter being resolved from the registrations in turn. Resolving a type
 * that was never registered throws an InvalidOperationException. A later registration of the same
 * type replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace AppsCommon.IoC
{
	/// <summary>
	/// Static inversion of control container
	/// </summary>
	public static class IoC
	{
		/// <summary>
		/// Registers an existing object as the implementation of T. The object is taken as it is
		/// (App.xaml.cs registers one device access object under each of the interfaces it
		/// implements) and cast to T on Resolve.
		/// </summary>
		public static void RegisterInstance<T>(object instance)
		{
			lock (sync)
			{
				registrations[typeof(T)] = new Registration { Instance = instance, Built = true };
			}
		}

		/// <summary>
		/// Registers T as the implementation of TInterface, built on first use and then shared
		/// </summary>
		public static void RegisterSingleton<TInterface, T>() where T : TInterface
		{
			lock (sync)
			{
				registrations[typeof(TInterface)] = new Registration { Implementation = typeof(T), Shared = true };
			}
		}

		/// <summary>
		/// Registers T as the implementation of TInterface, built anew on every use
		/// </summary>
		public static void RegisterType<TInterface, T>() where T : TInterface
		{
			lock (sync)
			{
				registrations[typeof(TInterface)] = new Registration { Implementation = typeof(T) };
			}
		}

		/// <summary>
		/// Returns the implementation registered for T
		/// </summary>
		public static T Resolve<T>()
		{
			return (T)Resolve(typeof(T));
		}

		private static object Resolve(Type type)
		{
			lock (sync)
			{
				Registration registration;
				if (!registrations.TryGetValue(type, out registration))
				{
					throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "No registration for {0}", type.FullName));
				}

				if (registration.Built)
				{
					return registration.Instance;
				}

				object instance = Build(registration.Implementation);

				if (registration.Shared)
				{
					registration.Instance = instance;
					registration.Built = true;
				}

				return instance;
			}
		}

		private static object Build(Type type)
		{
			ConstructorInfo ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
			object[] args = ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();

			return ctor.Invoke(args);
		}

		private class Registration
		{
			public Type Implementation;
			public bool Shared;
			public bool Built;
			public object Instance;
		}

		private static readonly object sync = new object();
		private static readonly Dictionary<Type, Registration> registrations = new Dictionary<Type, Registration>();
	}
}

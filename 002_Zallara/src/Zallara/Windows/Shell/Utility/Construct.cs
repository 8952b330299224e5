using System;
using System.IO;
using System.Security.Policy;
using System.Reflection;
using System.Runtime.Remoting;
using Diag = System.Diagnostics;
using Zallara.Windows.Shell;

namespace Zallara.Windows.Shell.Utility
{
	/// <summary>
	/// Utility type used to support dynamic instantiation of types.
	/// </summary>
	public static class Construct
	{
		/// <summary>
		/// Create a new instance of a type defined in the specified typeInfo.
		/// </summary>
		/// <remarks>
		/// <para>The typeInfo will be parsed and depending on the format specified, types will be loaded and an instance of the resulting type will be returned.</para>
		/// <para>If typeInfo errors are ignored, then a null value will be returned if the type cannot be located or a new instance cannot be created.</para>
		/// </remarks>
		/// <overloads>Create a new instance.</overloads>
		/// <param name="typeInfo">The type information as follows:
		/// <list type="table">
		/// <listheader><term>Form</term><description>Behaviour</description></listheader>
		/// <item><term>Type only</term><description>searches all loaded assemblies looking for a type with a matching fully qualified name.</description></item>
		/// <item><term>Type, Assembly</term><description>Searches all loaded assemblies looking for a match then attempts to load an assembly having a simple name
		/// that matches the specified assembly name component of the typeInfo.</description></item>
		/// <item><term>Type, Assembly, ...</term><description>Searches all loaded assemblies for a match then attempts to load the type from an assembly which matches full assembly name.</description></item>
		/// </list>
		/// </param>
		/// <param name="throwOnError">If true then the first error encountered will be rethrown.</param>
		/// <param name="constructorParameters">The parameters to be passed to the constructor of the new instance.</param>
		/// <returns>The new instance or null if the type was not located or a new instance could not be created.</returns>
		public static object FromTypeInfo(string typeInfo, bool throwOnError, params object[] constructorParameters)
		{
			object instance = null;
			Exception exception = null;
			string[] components = typeInfo.Split(',');
			string fullName = components[0].Trim();
			string assemblyName = string.Join(",", components, 1, components.Length - 1).Trim();
			if (assemblyName.Length == 0)
			{
				// With no assembly part, each loaded assembly is tried in turn and the first one
				// to create the type wins.
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					try
					{
						instance = assembly.CreateInstance(fullName, false, BindingFlags.CreateInstance, null, constructorParameters, null, null);
						if (instance != null)
						{
							// Success clears errors raised by earlier assemblies so they are not
							// thrown at the end.
							exception = null;
							break;
						}
					}
					catch (TargetInvocationException e) { exception = e; }
					catch (ArgumentException e) { exception = e; }
					catch (MissingMethodException e) { exception = e; }

					// The last error stays set, so it is logged again for every assembly that
					// follows.
					if (exception != null && Tracing.TraceSwitch.TraceError)
						Tracing.TraceCall(Diag::TraceLevel.Error, exception.Message);
				}
			}
			else
			{
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					// With three or more parts the full display name must match exactly; with two
					// parts only the simple name has to match.
					if ((components.Length > 2 && assembly.FullName == assemblyName) || (components.Length <= 2 && assembly.GetName().Name == assemblyName))
					{
						try
						{
							instance = assembly.CreateInstance(fullName, false, BindingFlags.CreateInstance, null, constructorParameters, null, null);
							if (instance != null)
							{
								exception = null;
								break;
							}
						}
						catch (TargetInvocationException e) { exception = e; }
						catch (ArgumentException e) { exception = e; }
						catch (MissingMethodException e) { exception = e; }

						if (exception != null && Tracing.TraceSwitch.TraceError)
							Tracing.TraceCall(Diag::TraceLevel.Error, exception.Message);
					}
				}
				// When no loaded assembly produced an instance, the assembly is loaded by name;
				// failures are caught and kept.
				if (instance == null)
				{
					// load a new assembly and create an instance
					try
					{
						instance = AppDomain.CurrentDomain.CreateInstanceAndUnwrap(assemblyName, fullName, false, BindingFlags.CreateInstance, null, constructorParameters, null, null, null);
						if (instance != null)
							exception = null;
					}
					catch (TargetInvocationException e) { exception = e; }
					catch (ArgumentException e) { exception = e; }
					catch (MissingMethodException e) { exception = e; }
					catch (System.TypeLoadException e) { exception = e; }
					catch (FileLoadException e) { exception = e; }
					catch (FileNotFoundException e) { exception = e; }
					catch (System.MethodAccessException e) { exception = e; }
					catch (BadImageFormatException e) { exception = e; }
					if (exception != null && Tracing.TraceSwitch.TraceError)
						Tracing.TraceCall(Diag::TraceLevel.Error, exception.Message);
				}
			}

			if (exception != null)
			{
				// With throwOnError false, failures come back as null; a type that simply is not
				// found also gives null.
				if (throwOnError)
					throw exception;
			}
			return instance;
		}

		/// <summary>
		/// Create a new instance of a type defined in the specified typeInfo.
		/// </summary>
		/// <remarks>
		/// <para>The typeInfo will be parsed and depending on the format specified, types will be loaded and an instance of the resulting type will be returned.</para>
		/// <para>If typeInfo errors are ignored, then a null value will be returned if the type cannot be located or a new instance cannot be created.</para>
		/// </remarks>
		/// <typeparam name="T">The type or interface to be instantiated.</typeparam>
		/// <param name="typeInfo">The type information as follows:
		/// <dl><dt>T is an interface</dt><dd>The typeInfo names an assembly which is loaded; its exported types are searched for the first concrete class that can be assigned to T.</dd>
		/// <dt>Type info without an assembly component</dt><dd>Searches loaded assemblies to locate the given type, then attempts to create an instance.</dd>
		/// <dt>Type info with an assembly component</dt><dd>Searches matching loaded assemblies, then attempts to load the assembly and create an instance.</dd>
		/// </dl></param><param name="constructorParameters">The parameters to be passed to the constructor of the new instance.</param>
		/// <returns>The new instance or null if the type was not located or a new instance could not be created.</returns>
		public static T FromTypeInfo<T>(string typeInfo, params object[] constructorParameters) where T : class
		{
			T instance = null;
			// For an interface, typeInfo is taken to be an assembly name, not a type name.
			if (typeof(T).IsInterface)
				instance = FromAssembly<T>(typeInfo, constructorParameters);
			else
				instance = FromTypeInfo_<T>(typeInfo, constructorParameters);
			return instance;
		}

		/// <summary>
		/// Same search as FromTypeInfo, but it never throws for the caught exceptions and returns
		/// null when the result is not a T.
		/// </summary>
		private static T FromTypeInfo_<T>(string typeInfo, params object[] constructorParameters) where T : class
		{
			T instance = null;
			Exception exception = null;
			string[] components = typeInfo.Split(',');
			string fullName = components[0].Trim();
			string assemblyName = string.Join(",", components, 1, components.Length - 1).Trim();
			if (assemblyName.Length == 0)
			{
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					try
					{
						// An instance of the wrong type becomes null here, so the search goes on
						// to the next assembly.
						instance = assembly.CreateInstance(fullName, false, BindingFlags.CreateInstance, null, constructorParameters, null, null) as T;
						if (instance != null)
							break;
					}
					catch (TargetInvocationException e) { exception = e; }
					catch (ArgumentException e) { exception = e; }
					catch (MissingMethodException e) { exception = e; }

					if (exception != null && Tracing.TraceSwitch.TraceError)
						Tracing.TraceCall(Diag::TraceLevel.Error, exception.Message);
				}
			}
			else if (fullName.Length > 0)
			{
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					if ((components.Length > 2 && assembly.FullName == assemblyName) || (components.Length <= 2 && assembly.GetName().Name == assemblyName))
					{
						try
						{
							instance = assembly.CreateInstance(fullName, false, BindingFlags.CreateInstance, null, constructorParameters, null, null) as T;
							if (instance != null)
								break;
						}
						catch (TargetInvocationException e) { exception = e; }
						catch (ArgumentException e) { exception = e; }
						catch (MissingMethodException e) { exception = e; }

						if (exception != null && Tracing.TraceSwitch.TraceError)
							Tracing.TraceCall(Diag::TraceLevel.Error, exception.Message);
					}
				}
				if (instance == null)
				{
					// load a new assembly and create an instance
					try
					{
						instance = AppDomain.CurrentDomain.CreateInstanceAndUnwrap(assemblyName, fullName, false, BindingFlags.CreateInstance, null, constructorParameters, null, null, null) as T;
					}
					catch (TargetInvocationException e) { exception = e; }
					catch (ArgumentException e) { exception = e; }
					catch (MissingMethodException e) { exception = e; }
					catch (TypeLoadException e) { exception = e; }
					catch (FileLoadException e) { exception = e; }
					catch (FileNotFoundException e) { exception = e; }
					catch (MethodAccessException e) { exception = e; }
					catch (BadImageFormatException e) { exception = e; }
					if (exception != null && Tracing.TraceSwitch.TraceError)
						Tracing.TraceCall(Diag::TraceLevel.Error, exception.Message);
				}
			}
			return instance;
		}

		/// <summary>
		/// Loads the assembly normally and creates the first exported concrete class that can be
		/// assigned to T.
		/// </summary>
		private static T FromAssembly<T>(string typeInfo, params object[] constructorParameters) where T : class
		{
			T instance = null;

			try
			{
				Assembly assembly = Assembly.Load(typeInfo);

				foreach (Type type in assembly.GetExportedTypes())
				{
					if (type.IsClass && !type.IsAbstract && typeof(T).IsAssignableFrom(type))
					{
						try
						{
							// A failed constructor is ignored and the next candidate type is
							// tried.
							instance = assembly.CreateInstance(type.FullName, false, System.Reflection.BindingFlags.CreateInstance, null, constructorParameters, null, null) as T;
						}
						catch
						{
						}
						if (instance != null)
							break;
					}
				}
			}
			catch (Exception e)
			{
				if (Tracing.TraceSwitch.TraceError)
					Tracing.TraceCall(Diag::TraceLevel.Error, e.Message);
			}

			return instance;
		}
	}
}

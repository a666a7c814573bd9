/*
 * Runs one command-line tool picked by name from this assembly. The first argument is matched
 * against type names, ignoring case, and that type's static Main is invoked through reflection
 * with the remaining arguments. After the tool returns, its result and the text collected by the
 * ForwardWriter are reported as a server event, unless the type or its namespace is on an
 * exclusion list; the first report builds a database-backed common environment. A shared I/O
 * thread pool is created on demand through the ThreadPool property and shut down in the finally
 * block after each invocation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using static Ralsalia.Common.Constants;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Admin;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.ConfigEnvironments;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.MongoServices;
using Ralsalia.Server.Tools.Analysis;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Database;
using Ralsalia.Server.Tools.Sis;

// ReSharper disable once CheckNamespace
namespace Ralsalia.Server.Tools
{
	public class ToolsEntryPoint
	{
		/// <summary>
		/// Starts as a default NonClusteredServerCommonEnvironment and is replaced by one bound to
		/// the tools database the first time EnsureManagementEnvironmentInitialized does its work.
		/// </summary>
		public static RealServerCommonEnvironment CommonEnvironment { get; private set; }
		public static DatabaseBasedConfigProvider ConfigProvider { get { return configProvider; } }

		/// <summary>
		/// Guards both the lazy creation of IoThreadPool in the ThreadPool getter and its shutdown
		/// in ReleaseThreadPool.
		/// </summary>
		private static readonly object ioThreadPoolLock = new object();
		private static IIoThreadPool IoThreadPool;

		/// <summary>
		/// True until the first call of EnsureManagementEnvironmentInitialized; it is read and
		/// cleared without locking.
		/// </summary>
		private static bool ManagementEnvironmentWasNotInitialize = true;
		private static readonly DatabaseBasedConfigProvider configProvider = new DatabaseBasedConfigProvider();

		/// <summary>
		/// Runs before Main. The provider is registered before CommonEnvironment is constructed,
		/// and the handler is attached for exceptions that escape on any thread of the process.
		/// </summary>
		static ToolsEntryPoint()
		{
			VersionUtils.AssertVersion = false;
			ConfigEnvironment.SetProvider(configProvider);
			CommonEnvironment = new NonClusteredServerCommonEnvironment();
			AppDomain.CurrentDomain.UnhandledException += UnexpectedExceptionHandler;
		}

		/// <summary>
		/// Built on first access under the lock, so concurrent callers share a single pool; if no
		/// tool touches it, ReleaseThreadPool finds the field null and skips shutdown.
		/// </summary>
		public static IIoThreadPool ThreadPool
		{
			get
			{
				lock (ioThreadPoolLock)
				{
					if (IoThreadPool == null)
					{
						IoThreadPool = Ralsalia.Common.FileSystem.IoThreadPool.CreateThreadPool();
					}
					return IoThreadPool;
				}
			}
		}

		[STAThread]
		public static int Main(string[] args)
		{
			using (ForwardWriter forwardWriter = new ForwardWriter())
			{
				Assembly assembly = Assembly.GetExecutingAssembly();

				// Invariant culture keeps number and date formatting independent of the machine
				// locale, and it is the culture that GetTypeByName's comparison then uses.
				Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

				Console.WriteLine("Copyright (c) 2008-2016 EvteTo, Inc. All rights reserved");
				Console.WriteLine("Warning: These tools are not officially supported");
				Console.WriteLine();

				Console.WriteLine("Starting server tool - " + string.Join(",", args));

				// Exit code 2 marks usage problems (no argument, help, unknown tool); 1 marks a
				// missing Main or an exception.
				if (args.Length < 1)
				{
					Console.WriteLine("Usage: Ralsalia.Server.Tools.exe <type>");
					Console.WriteLine("Use /help or /? to get the type list");
					return 2;
				}

				string toolName = args[0];
				if (IsHelp(toolName))
				{
					PrintAvailableTypes(assembly, IsDevHelp(toolName));
					return 2;
				}

				// Matches on the simple type name only, so the namespace plays no part; if two
				// types share a name, the first one in assembly.GetTypes order wins.
				Type type = GetTypeByName(assembly, toolName);
				if (type == null)
				{
					Console.WriteLine("Tool not found: " + toolName);
					Console.WriteLine();
					PrintAvailableTypes(assembly, false);
					return 2;
				}

				// Tools marked with QuietToolAttribute run without logger initialization or a
				// logging context.
				if (!IsQuietTool(type))
				{
					LogFactory.Init();
					Logger.SetContext(toolName);
				}

				// Main may be public or non-public, but the invoke below passes exactly one
				// string[] argument, so it must take a single string[] parameter.
				MethodInfo mainMethod = type.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
				if (mainMethod == null)
				{
					Console.WriteLine("Main method not found in type " + toolName);
					return 1;
				}

				// Get the rest of the command line
				var newArgs = new string[args.Length - 1];
				// For args {"Ping", "-x"} this yields {"-x"}; with only a tool name the array is
				// empty, not null.
				Array.Copy(args, 1, newArgs, 0, args.Length - 1);

				try
				{
					object toolReturnResult = mainMethod.Invoke(null, new object[] { newArgs });
					// A void Main yields null and any non-int result is reported as 0.
					EventId eventId = ReportResultToManagmentServer(type, toolName, toolReturnResult is int ? (int)toolReturnResult : 0, forwardWriter);

					// An audited tool whose event could not be created still returns its own
					// result, so a reporting failure does not change the exit code.
					if (ToolShouldBeAudited(type) && (eventId == null))
					{
						Console.WriteLine("Failed to create event for {0}.", toolName);
						return toolReturnResult is int ? (int)toolReturnResult : 0;
					}
					else if (ToolShouldBeAudited(type))
					{
						Console.WriteLine("Created server event for '{1}', event id:  {0}.", eventId.Id, toolName);
					}

					// A void Main returns null, which maps to exit code 0. A non-null, non-int
					// result falls through to the final return 0.
					if (toolReturnResult == null)
					{
						return 0;
					}

					if (toolReturnResult is int)
					{
						return (int)toolReturnResult;
					}
				}
				catch (TargetInvocationException e)
				{
					// Exceptions thrown inside the tool's Main arrive wrapped by reflection, so
					// the inner exception's message and stack are printed.
					Console.WriteLine("Module has thrown an exception: {0}", e.InnerException.Message);
					Console.WriteLine(e.InnerException.StackTrace);
					return 1;
				}
				catch (Exception e)
				{
					// Fatal exceptions are rethrown so they reach the process-wide unhandled
					// exception handler.
					if (ExceptionUtils.IsExceptionFatal(e))
						throw;
					Console.WriteLine("Main method has thrown exception: " + e.Message);
					Console.WriteLine(e.StackTrace);
					return 1;
				}
				finally
				{
					// Runs on every exit from the try, including the early return for a failed
					// audit event.
					ReleaseThreadPool();
				}
			}

			return 0;
		}

		/// <summary>
		/// Only the first call has any effect, so a later call with a different useSis2FileSystem
		/// is ignored. The flag is cleared before the environment is built, so if building throws,
		/// later calls will not try again.
		/// </summary>
		public static void EnsureManagementEnvironmentInitialized(bool useSis2FileSystem = false)
		{
			if (!ManagementEnvironmentWasNotInitialize)
			{
				return;
			}

			ManagementEnvironmentWasNotInitialize = false;
			string dbName = ToolsCommonUtils.GetToolsDbName();
			string catalog = ToolsCommonUtils.GetToolsDbCatalog();
			IDatabaseEnvironment environment = ToolsCommonUtils.CreateEnvironment(dbName, catalog);
			IBatchFileSystem fileSystem = PrepareForSis2FileSystem(useSis2FileSystem, environment);
			CommonEnvironment = new NonClusteredServerCommonEnvironment(environment, fileSystem);
		}

		private static IBatchFileSystem PrepareForSis2FileSystem(bool useSis2FileSystem, IDatabaseEnvironment environment)
		{
			if (!useSis2FileSystem)
			{
				return new EmptyBatchFileSystem();
			}
			// When Sis2 is requested, only the Sis2 connection is prepared and the environment
			// receives null as its file system.
			MongoDbUtils.PrepareSis2Connection(environment, ConfigProvider);
			return null;
		}

		public static bool DoesToolRequiresSis2Access(Type type)
		{
			// Only the first attribute instance is read; a type without the attribute needs no
			// Sis2 access.
			var sis2AttributeSet = type.GetCustomAttributes(typeof(Sis2AccessRequiredAttribute), false);
			if (sis2AttributeSet.Length == 0)
				return false;

			var sis2Attribute = (Sis2AccessRequiredAttribute)sis2AttributeSet[0];
			return sis2Attribute.Sis2AccessRequired;
		}

		public static bool IsQuietTool(Type type)
		{
			// Presence alone decides; the attribute carries no value that is checked.
			var quietAttributeSet = type.GetCustomAttributes(typeof(QuietToolAttribute), false);
			if (quietAttributeSet.Length == 0)
				return false;
			return true;
		}

		/// <summary>
		/// Every failure is caught and turned into a null event id, so reporting never throws into
		/// Main.
		/// </summary>
		private static EventId ReportResultToManagmentServer(Type type, string typeName, int result, ForwardWriter forwardWriter)
		{
			try
			{
				if (!ToolShouldBeAudited(type))
				{
					return null;
				}

				// The management environment is built only for audited tools, with Sis2 prepared
				// when the tool's attribute asks for it.
				EnsureManagementEnvironmentInitialized(DoesToolRequiresSis2Access(type));
				return CommonEnvironment.EventLogger.ReportEvent(
					null,
					null,
					null,
					null,
					EventType.Server,
					EventSeverity.Info,
					CommonEnvironment.TimeService.UtcNow,
					ServerEventMajorCode.SERVER_TOOL_REPORT,
					ServerEventMinorCode.SERVER_TOOL_REPORT_DETAILS,
					forwardWriter.GetOutputString(),
					new[] { typeName, result.ToString() });
			}
			catch (Exception e)
			{
				Console.WriteLine("Failed to report result to Management Server: " + e.Message);
				return null;
			}
		}

		private static bool ToolShouldBeAudited(Type type)
		{
			// Exclusion is by exact type and exact namespace string, so a type in a sub-namespace
			// of a listed namespace is still audited.
			List<Type> typesToIgnore = new List<Type>(new [] { typeof(Ping), typeof(ExportManagementServerFiles), typeof(ExportDatabase)});

			List<string> namespacesToIgnore =
				new List<string>(
				new[] { "Ralsalia.Server.Tools.Installation", "Ralsalia.Server.Tools.LogCourier", "Ralsalia.Server.Tools.SysreportTools" });
			
			return !(namespacesToIgnore.Contains(type.Namespace)) && !typesToIgnore.Contains(type);
		}

		private static Type GetTypeByName(Assembly assembly, string name)
		{
			foreach (var type in assembly.GetTypes())
			{
				if (string.Equals(type.Name, name, StringComparison.CurrentCultureIgnoreCase))
				{
					return type;
				}
			}
			return null;
		}

		/// <summary>
		/// /devhelp lists every type with a Main, grouped by category. Plain help lists only types
		/// with a Main that carry PublicToolAttribute.
		/// </summary>
		private static void PrintAvailableTypes(Assembly assembly, bool includeDev)
		{
			Console.WriteLine("The available tools are:");
			if (includeDev)
			{
				// The SortedDictionary prints categories alphabetically; inside a category,
				// entries keep the name order from GetSortedTypeList.
				IDictionary<string, IList<string>> types = new SortedDictionary<string, IList<string>>();
				foreach (var type in GetSortedTypeList(assembly))
				{
					AggregateTypeInfo(types, type);
				}
				PrintTypeInfos(types);
			}
			else
			{
				foreach (var type in GetSortedTypeList(assembly))
				{
					MethodInfo mainMethod = type.GetMethod("Main", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
					if ((mainMethod != null) && IsPublic(type))
					{
						Console.WriteLine(type.Name);
					}
				}
			}
		}

		#region Categorized display

		private static void AggregateTypeInfo(IDictionary<string, IList<string>> types, Type type)
		{
			MethodInfo mainMethod = type.GetMethod("Main", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			if (mainMethod != null)
			{
				// A type with no descriptive attribute, or one with a null Category, is listed
				// under "Uncategorized" by name only.
				ToolAttributeWithDescription toolAttribute = GetToolAttribute(type);
				if ((toolAttribute != null) && (toolAttribute.Category != null))
				{
					AddToCategory(types, toolAttribute.Category, string.Format("{0} - {1}", type.Name, toolAttribute.Description));
				}
				else
				{
					AddToCategory(types, "Uncategorized", type.Name);
				}
			}
		}

		private static void AddToCategory(IDictionary<string, IList<string>> types, string category, string content)
		{
			if (!types.ContainsKey(category))
			{
				types[category] = new List<string>();
			}
			types[category].Add(content);
		}

		private static void PrintTypeInfos(IEnumerable<KeyValuePair<string, IList<string>>> types)
		{
			foreach (var type in types)
			{
				Console.WriteLine("{0}", type.Key);
				foreach (var typeDescription in type.Value)
				{
					Console.WriteLine("  {0}", typeDescription);
				}
				Console.WriteLine("");
			}
		}

		#endregion

		#region Attributes

		private static bool IsPublic(Type type)
		{
			return HasAttribute(type, typeof(PublicToolAttribute));
		}

		private static bool HasAttribute(ICustomAttributeProvider type, Type attribute)
		{
			var attributes = type.GetCustomAttributes(attribute, false);
			foreach (var at in attributes)
			{
				if (at is PublicToolAttribute)
				{
					return true;
				}
			}
			return false;
		}

		private static ToolAttributeWithDescription GetToolAttribute(ICustomAttributeProvider type)
		{
			// Returns the first matching attribute, or null when the type has none.
			var attributes = type.GetCustomAttributes(typeof(ToolAttributeWithDescription), false);
			foreach (var attribute in attributes)
			{
				if (attribute is ToolAttributeWithDescription)
				{
					return (ToolAttributeWithDescription)attribute;
				}
			}
			return null;
		}

		#endregion

		private static IEnumerable<Type> GetSortedTypeList(Assembly assembly)
		{
			var types = new List<Type>(assembly.GetTypes());
			types.Remove(typeof(ToolsEntryPoint));
			// String.Compare here uses the current culture, which Main sets to invariant before
			// any listing is printed.
			types.Sort((type1, type2) => String.Compare(type1.Name, type2.Name));
			return types;
		}

		private static bool IsHelp(string paramName)
		{
			// The comparison is exact and case-sensitive, so "/HELP" is looked up as a tool name
			// instead.
			return paramName == "/?" || paramName == "/help" || paramName == "/devhelp";
		}

		private static bool IsDevHelp(string paramName)
		{
			return paramName == "/devhelp";
		}

		private static void ReleaseThreadPool()
		{
			try
			{
				lock (ioThreadPoolLock)
				{
					if (IoThreadPool != null)
					{
						// The getter takes the same lock again; Monitor allows this on the owning
						// thread, and because the field is non-null the getter returns the
						// existing pool rather than creating one.
						ThreadPool.ShutdownAndWaitForCompletion();
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error releasing IO thread pool: {0}", e.Message);
			}
		}

		/// <summary>
		/// Synchronized so that unhandled exceptions raised at the same time on several threads
		/// print one at a time; Environment.Exit(1) then ends the process.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private static void UnexpectedExceptionHandler(object sender, UnhandledExceptionEventArgs args)
		{
			Console.WriteLine();
			Console.WriteLine("Unexpected exception caught");
			Console.WriteLine("{0}", sender);
			Console.WriteLine("Terminating: {0}", args.IsTerminating);
			Console.WriteLine(args.ExceptionObject);
			Environment.Exit(1);
		}

		public static string FixScpecialCharacters(string inputArgument)
		{
			// Returns a copy in which every 0x2013 character becomes '-' and all other characters
			// are unchanged.
			return inputArgument.Replace((char)0x2013, '-'); //Special character that console app fails to recognize
		}
	}
}

/*
 * Runs a module type found by name in this assembly, calling its static Main with the remaining
 * arguments and using its result as the exit code. With no arguments or "-h" it prints usage and
 * returns 0. It returns 2 for an unknown type, and 1 for a missing Main or a thrown exception.
 */
using System;
using System.Reflection;
using CERTENROLLLib;

namespace Web.Tools
{
	public class Program
	{
		public static int Main(String[] args)
		{
            String moduleName = args.Length > 0 ? args[0] : "-h";

			if ("-h".Equals(moduleName, StringComparison.InvariantCultureIgnoreCase))
			{
				Console.WriteLine(Environment.NewLine + @"Usage: web.Tools SelfSignedCertificateGenerator [filename] [Server FQDN]" + Environment.NewLine);
				Console.WriteLine(@"[filename]");
				Console.WriteLine("\tthe file to export the certificate to");
				Console.WriteLine("[Server FQDN]");
				Console.WriteLine("\tOptional - server FQDN");
				return 0;
			}

			Console.WriteLine("Executing Web Tool " + String.Join(" ", args));

			Assembly self = Assembly.GetExecutingAssembly();
			Type module = GetTypeByName(self, moduleName);
			if (module == null)
			{
				Console.WriteLine("Type not found: " + moduleName);
				return 2;
			}
			MethodInfo Main = module.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

			if (Main == null)
			{
				Console.WriteLine("Main method not found in type " + moduleName);
				return 1;
			}

			try
			{
				// An empty args took the help path, so args has an entry here; for "X a b" the
				// module receives ["a", "b"].
				String[] moduleArgs = new String[args.Length - 1];
				Array.Copy(args, 1, moduleArgs, 0, args.Length - 1);

				Object res = Main.Invoke(null, new Object[] { moduleArgs });
				if (res == null)
				{
					return 0;
				}
				if (res is Int32)
				{
					return (Int32)res;
				}
			}
			catch (TargetInvocationException e)
			{
				// Exceptions thrown inside the invoked Main arrive wrapped, so the inner exception
				// is reported.
				Console.WriteLine("Module has thrown an exception: {0}", e.InnerException.Message);
				Console.WriteLine(e.InnerException.StackTrace);
				return 1;
			}
			catch (Exception e)
			{
				Console.WriteLine("Main method has thrown exception: " + e.Message);
				Console.WriteLine(e.StackTrace);
				return 1;
			}
			return 0;
		}

		static private Type GetTypeByName(Assembly assembly, String name)
		{
			foreach (Type type in assembly.GetTypes())
			{
				// Only the simple name is compared, so the first match in GetTypes order wins.
				if (String.Equals(type.Name, name, StringComparison.CurrentCultureIgnoreCase))
				{
					return type;
				}
			}

			return null;
		}
	}
}

/*
 * Command-line tool that either exports the registered MS Help 2 namespaces to an XML file or
 * reads such a file and registers the namespaces it lists. Main sets up log4net, checks the
 * arguments and picks an operation; the Safe wrappers turn exceptions into exit codes. All
 * registry and file access goes through WorldHolder.Self, so another WorldHolder can take its
 * place. Registration runs inside one register-session transaction, which is committed only after
 * every namespace has been registered.
 */
namespace Ralsalia.Desktop.Shims.MshelpUtil {
	using Ralsalia.Common;
	using Ralsalia.Common.Logger;
	using Ralsalia.Common.SerializedObjects;
	using log4net.Config;
	using MSHelpServices;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.InteropServices;

	public class MshelpUtil {
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(MshelpUtil));

		private enum Params {
			OperationParam = 0, PathParam,
		}

		public static int Main(string[] args) {
			string log4NetFile = LogAdapter.GetLog4NetConfigFilePath();
			XmlConfigurator.ConfigureAndWatch(new FileInfo(log4NetFile));

			// For example, "export out.xml" goes to SafeExport, while one or three arguments print
			// the usage text and return -1.
			if (2 != args.Length) {
				Usage(args);
				return -1;
			}
			// Lower-casing the operation makes "Export" and "REGISTER" match as well.
			switch (args[(int)Params.OperationParam].ToLowerInvariant()) {
				case "export":
					return SafeExport(args[(int)Params.PathParam]);
				case "register":
					return SafeRegister(args[(int)Params.PathParam]);
				default:
					Usage(args);
					return -1;
			}
		}

		private static void Usage(String[] args) {
			Console.Error.WriteLine("Usage: <export/register> <path>");
			logger.ErrorFormat("Bad usage: {0}", String.Join(", ", args));
		}

		/// <summary>
		/// Any exception is logged and not rethrown, so the exit code is the caller's only sign of
		/// failure: 0 on success, -2 on failure.
		/// </summary>
		private static int SafeExport(String path) {
			try {
				Export(path);
				return 0;
			} catch (Exception e) {
				logger.ErrorFormat("Failed exporting to {0} : {1}", path, e);
				return -2;
			}
		}
		/// <summary>
		/// Returns -3, which tells a register failure apart from an export failure (-2) and bad
		/// usage (-1).
		/// </summary>
		private static int SafeRegister(String path) {
			try {
				Register(path);
				return 0;
			} catch (Exception e) {
				logger.ErrorFormat("Failed registering from {0} : {1}", path, e);
				return -3;
			}
		}

		/// <summary>
		/// Each registry namespace is copied into a serializable MsHelp2Namespace, and the whole
		/// array is written in one serialization. With no namespaces, an empty array is written.
		/// </summary>
		public static void Export(String path) {

			List<MsHelp2Namespace> res = new List<MsHelp2Namespace>();
			IHxRegNamespaceList list = WorldHolder.Self.GetMshelpNamespaceEnumerator();
			foreach (IHxRegNamespace space in list) {
				res.Add(CreateNamespace(space));
			}
			MsHelp2Registration registration = new MsHelp2Registration();
			registration.Namespace = res.ToArray();
			WorldHolder.Self.XmlSerializeObject(registration, path);
		}

		public static void Register(String path) {
			// The file is read before any session is opened, so a file that can't be read fails
			// without touching the registry.
			MsHelp2Registration registration = WorldHolder.Self.XmlDeserializeObject<MsHelp2Registration>(path);
			IHxRegisterSession session = CreateSessionWithTransaction();
			IHxRegister register = GetRegistrationObject(session);
			try {
				RegisterNamespaces(registration, register);
				session.CommitTransaction();
				logger.InfoFormat("MshelpUtil committed successfully.");
			} catch (COMException e) {
				session.RevertTransaction();
				logger.WarnFormat("MshelpUtil failed with exception {0}, reverting transaction.", e);
				throw;
			}
		}

		private static void RegisterNamespaces(MsHelp2Registration registration, IHxRegister register) {
			// Namespace is null when the file lists none. The caller then still commits a
			// transaction that registered nothing.
			if (null == registration.Namespace) {
				logger.Debug("No namespaces to register");
				return;
			}
			foreach (MsHelp2Namespace space in registration.Namespace) {
				logger.DebugFormat("MshelpUtil registering namespace name = {0} collection = {1} description = {2}", space.Name, space.Collection, space.Description);
				register.RegisterNamespace(space.Name, space.Collection, space.Description);
			}
		}


		/// <summary>
		/// Each property comes back as an object and is cast to String.
		/// </summary>
		private static MsHelp2Namespace CreateNamespace(IHxRegNamespace space) {
			MsHelp2Namespace msHelp2Namespace = new MsHelp2Namespace();
			msHelp2Namespace.Collection = (String)space.GetProperty(HxRegNamespacePropId.HxRegNamespaceCollection);
			msHelp2Namespace.Description = (String)space.GetProperty(HxRegNamespacePropId.HxRegNamespaceDescription);
			msHelp2Namespace.Name = (String)space.GetProperty(HxRegNamespacePropId.HxRegNamespaceName);
			return msHelp2Namespace;
		}

		private static IHxRegisterSession CreateSessionWithTransaction() {
			IHxRegisterSession session = WorldHolder.Self.CreateRegisterSession();
			String transaction = null;
			session.CreateTransaction(transaction);
			return session;
		}
		private static IHxRegister GetRegistrationObject(IHxRegisterSession session) {
			// The session returns an untyped object for the requested interface, which must be
			// cast to IHxRegister.
			return (IHxRegister)session.GetRegistrationObject(HxRegisterSession_InterfaceType.HxRegisterSession_IHxRegister);
		}
	}
}

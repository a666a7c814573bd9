/*
 * WorldHolder is a replaceable single instance that handles the tool's outside work: reading the
 * help registry, opening register sessions and XML serialization. Self creates a Real the first
 * time it is read, unless SetWorld has already installed another instance. The base methods throw
 * NotImplementedException, so a replacement overrides only the ones it uses. Real passes the calls
 * on to XmlUtils and the help COM classes.
 */
namespace Ralsalia.Desktop.Shims.MshelpUtil {
	using MSHelpServices;
	using System;

	public class WorldHolder {
		private static object initSyncronizer = new object();
		private static WorldHolder self;

		public static WorldHolder Self {
			get {
				// The check is repeated inside the lock so that a Real is created only when self
				// is still null there.
				if (null == self) {
					lock (initSyncronizer) {
						if (null == self) {
							self = new Real();
						}
					}
				}
				return self;
			}
		}

		/// <summary>
		/// The protected constructor means instances come only from subclasses.
		/// </summary>
		protected WorldHolder() {
		}

		/// <summary>
		/// Can replace the instance at any time, even after a Real exists. Later reads of Self
		/// return the new one.
		/// </summary>
		public static void SetWorld(WorldHolder theWorld) {
			lock (initSyncronizer) {
				self = theWorld;
			}
		}

		public virtual IHxRegNamespaceList GetMshelpNamespaceEnumerator() {
			throw new NotImplementedException();
		}
		public virtual IHxRegisterSession CreateRegisterSession() {
			throw new NotImplementedException();
		}

		public virtual void XmlSerializeObject<T>(T obj, String filePath) {
			throw new NotImplementedException();
		}
		public virtual T XmlDeserializeObject<T>( String filePath) {
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// The message is kept in a field of this class and not passed to the base Exception, so only
	/// ToString returns it.
	/// </summary>
	public class RealError : Exception {
		String message;
		public RealError(String message) {
			this.message = message;
		}

		public override string ToString() {
			// The message is returned as given, so braces in it are kept as literal text.
			return message;
		}
	}

	public class Real : WorldHolder {
		public String[] criticalServiceList;

		public override void XmlSerializeObject<T>(T obj, String filePath) {
			Ralsalia.Common.XmlUtils.XmlSerializeObject(obj, filePath);
		}
		public override T XmlDeserializeObject<T>(String filePath) {
			return Ralsalia.Common.XmlUtils.XmlDeserializeObject<T>(filePath);
		}

		public override IHxRegNamespaceList GetMshelpNamespaceEnumerator() {
			return new HxRegistryWalkerClass().get_RegisteredNamespaceList(null);
		}
		public override IHxRegisterSession CreateRegisterSession() {
			// Each call makes a new session object, so every Register call opens its own
			// transaction.
			return new HxRegisterSessionClass();
		}
	}
}

/*
 * Defines the fixed numeric codes for start-message kinds, connection kinds, serialized value
 * types and message opcodes. TransportType and MessageOpcode are backed by short, so every value
 * must fit in 16 bits, at most 32767. MessageOpcode puts its codes in separate ranges: 0x01 to
 * 0x2E, 1000 to 1029, 2000 to 2006, 3000 to 3001, 3500 to 3503, 4000 to 4003, then 4501 and 4502.
 */
namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// The values 0 and 1 are the type argument that EncodeAuthenticateMessage places in the
    /// gateway authentication message.
    /// </summary>
    public enum ClientStartMessageType
    {
        MessageWithAccount = 0,
        MessageWithToken = 1,
    };

    /// <summary>
    /// * NOTE * Do not change the numerical value!!
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Each value is written out explicitly as 0, 1 and 2, so reordering the members leaves
        /// their numbers unchanged.
        /// </summary>
        Common  = 0,
        Control  = 1,
        Data    = 2,
    }

    /// <summary>
    /// * NOTE * Do not change the numerical values!!
    /// </summary>
    public enum TransportType : short
	{
		/// <summary>
		/// Only Null is given a number; each later member takes the previous value plus one, so Int
		/// is 1, Signature is 6 and ServerError is 7.
		/// </summary>
		Null = 0,
		Int,
		Long,
		String,
		ByteArray,
		TransferStreamInfo,
        Signature,
        ServerError, // error that received as response to message is serialized in the same way.
        SignatureMismatchError,
        NotEnoughDiskSpaceSpaceError,
        Serializable,

        /// <summary>
        /// Boolean continues the implicit count at 11 despite the blank line above it; inserting
        /// any member earlier in the enum would shift Boolean and every later code up by one.
        /// </summary>
        Boolean,
        UpgradeTransferStreamInfo,
        AtomicTypeArray,
        ComplexTypeArray,
        Ulong,
        PendingAuthenticationError,
        UserAuthenticationError,
        UploadPartialySucceededError,
        PartialDiffOutOfSync,
        CvdSuspendedError,
        /// <summary>
        /// Last member, implicitly 21; members appended after it get new numbers without changing
        /// any existing one.
        /// </summary>
        CanceledByUserError,
    }

    /// <summary>
    /// * NOTE * Do not change the numerical values!!
    /// </summary>
    public enum MessageOpcode : short
    {
        // Server messages
        ServerAuthenticate                  = 0x01,
        /// <summary>
        /// Server-range codes are each set explicitly and run without gaps from 0x01 to 0x2E, that
        /// is 1 to 46.
        /// </summary>
        ServerEcho                          = 0x02,
        ServerGetPvd                        = 0x03,
        ServerGetPolicy                     = 0x04,
        ServerGetMinimalSet                 = 0x05,
        ServerGetCvdObject                  = 0x06,
        ServerSetCvdObject                  = 0x07,
        ServerGetCalculations               = 0x08,
        ServerGetBiManifest                 = 0x09,
        ServerGetMachineManifest            = 0x0A,
        ServerGetMachineManifestUid         = 0x0B,
        ServerGetProfileManifest            = 0x0C,
        ServerPrepareUpload                 = 0x0D,
        ServerPrepareDownload               = 0x0E,
        ServerXmitBlock                     = 0x0F, // Peer Data Transfer
        ServerOpenStream                    = 0x10,
        ServerXmitStreamBlock               = 0x11,
        ServerXmitComplete                  = 0x12,
        ServerUpload                        = 0x13,
        ServerDownload                      = 0x14,
        ServerUpdateStatus                  = 0x15,
        ServerDownloadFile                  = 0x16,
        ServerDownloadFileData              = 0x17,
        ServerReportEvent                   = 0x18,
        ServerDisconnect                    = 0x19,
        ServerGetConfig                     = 0x1A,
        ServerSetConnectedClients           = 0x1B,
        ServerConfirmCommit                 = 0x1C,
        ServerGetBiObject                   = 0x1D,
        ServerAbortDownload                 = 0x1E,
        ServerUpdateContainerCharacteristics = 0x1F,
        ServerUpdateDownloadDedupProgress   = 0x20,
        ServerGetActiveReflectors           = 0x21,
        ServerGetBiInfo                     = 0x22,
        ServerAddSubTransaction             = 0x23,
        ServerPrepareSimpleUpload           = 0x24,
        ServerSimpleUpload                  = 0x25,
        ServerActivate                      = 0x26,
        ServerNeedsWebAccessActivation      = 0x27,
        ServerCacheProfileManifest          = 0x28,
        ServerNotifyWaitingForBranchReflector = 0x29,
        ServerConfirmDownloadComplete       = 0x2A,
        ServerBeginOperation                = 0x2B,
        ServerTransportThroughputTest       = 0x2C,
        ServerTransportThroughputTestEnd    = 0x2D,
        /// <summary>
        /// 0x2E is 46, the highest server-range code, far below the first client code at 1000.
        /// </summary>
        ServerGetDomainJoinBlob             = 0x2E,

        // Client messages
        ClientOnAuthenticateComplete   = 1000,
        /// <summary>
        /// Client codes run without gaps from 1000 to 1029; because each is explicit, removing one
        /// leaves a gap instead of renumbering the rest.
        /// </summary>
        ClientXmitBlock                = 1001,
        ClientOpenStream               = 1002,
        ClientXmitStreamBlock          = 1003,
        ClientXmitComplete             = 1004,
        ClientWakeup                   = 1005,
        ClientOnUploadComplete         = 1006,
        ClientOnPvdAvailable           = 1007,
        ClientOnGetCalculations        = 1008,
        ClientOnPrepareResponse        = 1009,
        ClientOnEventReported          = 1010,
        ClientOnSetCvdObjectComplete   = 1011,
        ClientOnEcho                   = 1012,
        ClientOnConfigAvailable        = 1013,
        ClientOnAbortDownload          = 1014,
        ClientOnProgressUpdate         = 1015,
        ClientOnReflectorsAvailable    = 1016,
        ClientOnSetCvdObjectStarted    = 1017,
        ClientOnBiInfoAvailable        = 1018,
        ClientRestart                  = 1019,
        ClientCollectSysReport         = 1020,
        ClientOfferRemoteAssistance    = 1021,
        ClientOnSimpleUploadComplete   = 1022,
        ClientOnActivate               = 1023,
        ClientOnWebAccessActivationInfo = 1024,
        ClientOnManifestUidAvailable   = 1025,
        ClientOnBeginOperationComplete = 1026,
        ClientIgnitionTransportThroughputTest = 1027,
        ClientOnTransportThroughputMessageRecieved = 1028,
        ClientBroadcastWakeOnLan       = 1029,

        // Peer messages
        PeerRequestFile                = 2000,
        /// <summary>
        /// Peer codes run from 2000 to 2006.
        /// </summary>
        PeerOpenStream                 = 2001,
        PeerXmitStreamBlock            = 2002,
        PeerXmitComplete               = 2003,
        PeerCancelRequestFile          = 2004,
        PeerRequestBaseImage           = 2005,
        PeerEcho                       = 2006,

        // Upgrade messages
        UpgradeServerDownloadInstaller = 3000,
        UpgradeServerReportEvent       = 3001,
        /// <summary>
        /// Upgrade codes sit in two groups, 3000 to 3001 and 3500 to 3503, so 3002 to 3499 are
        /// unused.
        /// </summary>
        UpgradeClientOpenStream        = 3500,
        UpgradeClientXmitStreamBlock   = 3501,
        UpgradeClientXmitComplete      = 3502,
        UpgradeClientOnEventReported   = 3503,

        // Probe messages
        TransportProbeRequest          = 4000,
        /// <summary>
        /// Probe codes run from 4000 to 4003, each set explicitly like the other ranges.
        /// </summary>
        TransportProbeResponse         = 4001,
        TransportProbeResult           = 4002,
        TransportProbeGetResult        = 4003,

        // PVD server messages
        ServerRegisterGateway          = 4501,

        // PVD client messages
        OnGatewayRegistrationComplete  = 4502,
    }
}

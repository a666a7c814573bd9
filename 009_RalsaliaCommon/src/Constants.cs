namespace Ralsalia.Common
{
    public enum CancelSource
    {
        /// <summary>
        /// Default value for fields that are never set, since it is the first member and equals
        /// zero.
        /// </summary>
        Undefined,
        SnoozeUserAction,
        SysReportUserAction,
        VerificationAction
    }

    public enum CollectionType
    {
        Static,
        Dynamic
    }

    public enum ContainerType
    {
        Valid,
        Pending,
        Rejected,
        Assigned
    }

    public enum ConvertType
    {
        /// <summary>
        /// Members rely on declared order; inserting one in between shifts the numeric values of
        /// the ones after it.
        /// </summary>
        KB,
        MB,
        GB
    }

    public enum AbortDownloadType {
        DownloadImage,
        Rebase,
        Restore,
        Provisioning,
        None,
        StreamingIgnition,
        Prefetch
    }

    public enum BcdReady
    {
        Unknown,
        Ready,
        NotReady
    }

    public enum AuthenticateType
    {
        CreateCvd,
        External,
        WebAccess
    }

    public static class Constants
    {
        /// <summary>
        /// The server's archive layers while the configuration sets none: hourly, daily, weekly
        /// and monthly archives (durations in seconds), keeping no snapshots until the
        /// administrator sets how many.
        /// </summary>
        public const long DefaultServerArchiveDurationInSecLayer1 = 3600;
        public const long DefaultServerArchiveDurationInSecLayer2 = 86400;
        public const long DefaultServerArchiveDurationInSecLayer3 = 604800;
        public const long DefaultServerArchiveDurationInSecLayer4 = 2592000;
        public const int DefaultServerMaxArchivesLayer1 = 0;
        public const int DefaultServerMaxArchivesLayer2 = 0;
        public const int DefaultServerMaxArchivesLayer3 = 0;
        public const int DefaultServerMaxArchivesLayer4 = 0;

        /// <summary>
        /// The earliest date a SQL Server datetime column holds.
        /// </summary>
        public static readonly System.DateTime MinimumSqlDate = new System.DateTime(1753, 1, 1);

        /// <summary>
        /// The file system id of the agent's CVD staging area, under which its signature caches
        /// are kept.
        /// </summary>
        public static readonly FileSystem.FileSystemId CvdStagingAreaFileSystemId = new FileSystem.FileSystemId(1);

        /// <summary>
        /// The task id of work that runs on its own, with no task the administrator sees.
        /// </summary>
        public static readonly SerializedObjects.TaskId TaskIdInvisibleTask = new SerializedObjects.TaskId(-1);

        /// <summary>
        /// The policy configuration entries that each of the policy window's options sets.
        /// </summary>
        public static readonly System.Collections.Generic.IDictionary<string, string> HorizonViewPolicyConfiguration =
            new System.Collections.Generic.Dictionary<string, string> { { ConfigEnvironments.ConfigParameter.OptimizedForHorizonView, "true" } };
        /// <summary>
        /// The Horizon View option's entries as version 4.2.3 set them, which the upgrade to later
        /// versions recognizes in a policy.
        /// </summary>
        public static readonly System.Collections.Generic.IDictionary<string, string> HorizonViewPolicyConfiguration_423 =
            new System.Collections.Generic.Dictionary<string, string> { { ConfigEnvironments.ConfigParameter.OptimizedForHorizonView, "true" } };
        public static readonly System.Collections.Generic.IDictionary<string, string> ImageManagementOnlyPolicyConfiguration =
            new System.Collections.Generic.Dictionary<string, string> { { ConfigEnvironments.ConfigParameter.DesktopDataProtectionEnabled, "false" } };
        public static readonly System.Collections.Generic.IDictionary<string, string> OptimizedForLanPolicyConfiguration =
            new System.Collections.Generic.Dictionary<string, string> { { ConfigEnvironments.ConfigParameter.NetThrottlingEnabled, "false" } };
        public static readonly System.Collections.Generic.IDictionary<string, string> NoClientThrottlingPolicyConfiguration =
            new System.Collections.Generic.Dictionary<string, string> { { ConfigEnvironments.ConfigParameter.DesktopThrottlingMode, "0" } };
        public static readonly System.Collections.Generic.IDictionary<string, string> HideBalloonsPolicyConfiguration =
            new System.Collections.Generic.Dictionary<string, string> { { ConfigEnvironments.ConfigParameter.ShowBalloons, "false" } };

        /// <summary>
        /// Where the management server keeps its local MongoDB files unless told otherwise.
        /// </summary>
        public const string DefaultMongoDbLocalFolder = @"C:\Program Files\Ralsalia\Mirage Management Server\MongoDB";

        /// <summary>
        /// Where the management server is installed, and the folder of its report templates there.
        /// </summary>
        public const string MirageManagementServerFolder = @"C:\Program Files\Ralsalia\Mirage Management Server";
        public const string ReportTemplatesFolder = MirageManagementServerFolder + @"\ReportTemplates";

        /// <summary>
        /// The server's first policy: policy ids start at 1 and a new policy is version 1.0, and
        /// the server's post-install adds the default CVD policy first (the POC booster reads it
        /// as 1, 1.0 too).
        /// </summary>
        public static readonly SerializedObjects.PolicyIdentifier DefaultPolicyIdentifier =
            new SerializedObjects.PolicyIdentifier(1, new SerializedObjects.ImageVersion(1, 0));

        /// <summary>
        /// The policy of a reference CVD on a TrustPoint server: its post-install adds the
        /// TrustPoint image management policy first, so it is also policy 1, version 1.0.
        /// </summary>
        public static readonly SerializedObjects.PolicyIdentifier TrustpointReferncePolicyIdentifier =
            new SerializedObjects.PolicyIdentifier(1, new SerializedObjects.ImageVersion(1, 0));
    }
}

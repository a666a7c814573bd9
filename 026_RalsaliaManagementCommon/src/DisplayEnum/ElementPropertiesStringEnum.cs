/*
 * Supplies numeric-keyed display labels for the property columns of several kinds of management
 * elements. The abstract base adds nothing itself. Each concrete subclass fills itself in its
 * constructor by calling the inherited Add with an int key and a ManagementStrings label. Each
 * class keeps to its own key range: devices below 1000, policies in the 1000s, CVDs 2000s, events
 * 3000s, audit events 4000s, groups 5000s, base images 6000s, tasks 7000s, servers 14000s and
 * gateway servers 20000s. Because of this, no key shown here appears in two classes, even where a
 * label such as Id or Progress repeats.
 */
using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
	/// <summary>
	/// A display string enum represents for each Enum value it's DisplayString.
	/// </summary>
	public abstract class ElementPropertiesStringEnum : DisplayEnum<int>
	{
	}

	/// <summary>
	/// Device property labels keyed from 10 to 402. Unlike the status maps, these classes run no
	/// completeness check after the adds, since the keys are plain numbers with no enum type to
	/// count against.
	/// </summary>
	public class DeviceElementPropertiesStringEnum : ElementPropertiesStringEnum
	{
		public DeviceElementPropertiesStringEnum()
		{
			Add(10, ManagementStrings.Id());
			Add(20, ManagementStrings.Name());
			Add(30, ManagementStrings.Vendor());
			Add(40, ManagementStrings.Model());
			Add(60, ManagementStrings.UserName());
			Add(70, ManagementStrings.Guid());
			Add(80, ManagementStrings.SerialNumber());
		    Add(81, ManagementStrings.MirageId());
            Add(90, ManagementStrings.Version());
			Add(100, ManagementStrings.Hal());
			Add(110, ManagementStrings.LastConnectionTime());
			// Key 300 is added between 110 and 120. The keys in this class are not listed in
			// ascending order, so a key's number does not reflect its place in the list.
			Add(300, ManagementStrings.ConnectionState());
			Add(120, ManagementStrings.AssignedSince());
			Add(123, ManagementStrings.RejectedSince());
			Add(126, ManagementStrings.PendingSince());
			Add(130, ManagementStrings.Cvd());
			Add(150, ManagementStrings.Activity());
			Add(160, ManagementStrings.UploadTotalSize());
			Add(170, ManagementStrings.UploadSizeCompleted());
			Add(180, ManagementStrings.DownloadTotalSize());
			Add(190, ManagementStrings.DownloadSizeCompleted());
			Add(200, ManagementStrings.UploadTotalFiles());
			Add(210, ManagementStrings.UploadFilesCompleted());
			Add(220, ManagementStrings.DownloadTotalFiles());
			Add(230, ManagementStrings.DownloadFilesCompleted());
			Add(240, ManagementStrings.Progress());
			Add(260, ManagementStrings.LastDownloadTime());
			Add(270, ManagementStrings.PendingState()); 
			Add(280, ManagementStrings.Build());
			Add(310, ManagementStrings.OS());
			Add(320, ManagementStrings.MachineType());
			Add(330, ManagementStrings.BranchReflectorStatus());
			Add(340, ManagementStrings.Server());
			Add(350, ManagementStrings.MaxConnections());
			Add(370, ManagementStrings.CacheSize());
			Add(371, ManagementStrings.CacheDrive());
			Add(380, ManagementStrings.DownloadingPeers());
			Add(381, ManagementStrings.WaitingPeers());
			// The Ad labels take 360, 362 and 364, which fall numerically between 350 and 370 even
			// though they are added after 381.
			Add(360, ManagementStrings.AdGroup());
			Add(362, ManagementStrings.AdOrganizationalUnit());
			Add(364, ManagementStrings.AdDomain());
			Add(391, ManagementStrings.IdentifyingNum());
			// Keys 392 to 396 are added in the order 396, 394, 393, 395, 392.
			Add(396, ManagementStrings.BiosCap());
			Add(394, ManagementStrings.BiosDesc());
			Add(393, ManagementStrings.BiosMan());
			Add(395, ManagementStrings.BiosName());
			Add(392, ManagementStrings.BiosVer());
			Add(397, ManagementStrings.OsLicenseType());
			Add(398, ManagementStrings.BranchReflector());
			Add(399, ManagementStrings.Rate());
			Add(402, ManagementStrings.IpAddress());
			// Key 401 is added after 402, the highest key in this class.
			Add(401, ManagementStrings.ExInState());
		}
	}

	/// <summary>
	/// Abstract, so it is used only through its two subclasses. The protected constructor adds the
	/// five labels both of them share: 1000, 1010, 1020, 1030 and 1070.
	/// </summary>
	public abstract class BasePolicyElementPropertiesStringEnum : ElementPropertiesStringEnum
	{
		protected BasePolicyElementPropertiesStringEnum()
		{
			Add(1000, ManagementStrings.Id());
			Add(1010, ManagementStrings.Name());
			Add(1020, ManagementStrings.Version());
			Add(1030, ManagementStrings.Description());
			Add(1070, ManagementStrings.Date());
		}
	}
	/// <summary>
	/// C# runs the base constructor first, so an instance holds 1000, 1010, 1020, 1030 and 1070
	/// from the base, then 1040 added here. It never holds 1050.
	/// </summary>
	public class PolicyElementPropertiesStringEnum : BasePolicyElementPropertiesStringEnum
	{
		public PolicyElementPropertiesStringEnum()
		{
			Add(1040, ManagementStrings.NumberOfAssignedCvds());
		}
	}
	/// <summary>
	/// Holds the five base entries plus 1050. Key 1040 exists only in
	/// PolicyElementPropertiesStringEnum.
	/// </summary>
	public class RefPolicyElementPropertiesStringEnum : BasePolicyElementPropertiesStringEnum
	{
		public RefPolicyElementPropertiesStringEnum()
		{
			Add(1050, ManagementStrings.NumberOfCvds());
		}
	}

	/// <summary>
	/// CVD property labels keyed from 2000 to 2640. Several labels form id, name and version
	/// triples with consecutive keys: the policy at 2020 to 2040, the pending base layer at 2090 to
	/// 2110, and the base layer at 2120 to 2140.
	/// </summary>
	public class CvdElementPropertiesStringEnum : ElementPropertiesStringEnum
	{
		public CvdElementPropertiesStringEnum()
		{
			Add(2000, ManagementStrings.Id());
			Add(2010, ManagementStrings.Name());
			Add(2020, ManagementStrings.CvdPolicy());
			Add(2030, ManagementStrings.CvdPolicyName());
			Add(2040, ManagementStrings.CvdPolicyVersion());
			Add(2050, ManagementStrings.LastUploadTime());
			Add(2060, ManagementStrings.MachineVersion());
			Add(2070, ManagementStrings.TotalSize());
			Add(2080, ManagementStrings.TotalFiles());
			// Key 2360 is added before 2090, among the lowest keys, so ascending order is not kept
			// here either.
			Add(2360, ManagementStrings.Compliance());
			Add(2090, ManagementStrings.PendingBaseLayer());
			Add(2100, ManagementStrings.PendingBaseLayerName());
			Add(2110, ManagementStrings.PendingBaseLayerVersion());
			Add(2120, ManagementStrings.BaseLayer());
			Add(2130, ManagementStrings.BaseLayerName());
			Add(2140, ManagementStrings.BaseLayerVersion());
			Add(2340, ManagementStrings.ConnectionState());
			// Key 2640 is the highest in this class, yet it is added in the middle of the list.
			Add(2640, ManagementStrings.AlarmState());
			Add(2170, ManagementStrings.UserName());
			Add(2580, ManagementStrings.LastUser());
			Add(2180, ManagementStrings.Activity());
			Add(2190, ManagementStrings.UploadTotalSize());
			Add(2200, ManagementStrings.UploadSizeCompleted());
			Add(2210, ManagementStrings.DownloadTotalSize());
			Add(2220, ManagementStrings.DownloadSizeCompleted());
			Add(2230, ManagementStrings.UploadTotalFiles());
			Add(2240, ManagementStrings.UploadFilesCompleted());
			Add(2250, ManagementStrings.DownloadTotalFiles());
			Add(2260, ManagementStrings.DownloadFilesCompleted());
			Add(2270, ManagementStrings.Progress());
			Add(2290, ManagementStrings.LastDownloadTime());
			// Key 2421 follows 2420 numerically, but it is added well before the 2420 entry.
			Add(2421, ManagementStrings.LastConnectionTime());
			Add(2310, ManagementStrings.DeviceVersion());
			Add(2311, ManagementStrings.PendingState());
			Add(2370, ManagementStrings.Build());
			Add(2300, ManagementStrings.DeviceModel());
			Add(2320, ManagementStrings.DeviceVendor());
			Add(2350, ManagementStrings.OS());
			Add(2380, ManagementStrings.MachineType());
			Add(2390, ManagementStrings.BranchReflectorStatus());
			Add(2400, ManagementStrings.Volume());
			Add(2410, ManagementStrings.AdGroup());
			Add(2415, ManagementStrings.AdOrganizationalUnit());
			Add(2420, ManagementStrings.AdDomain());
			Add(2150, ManagementStrings.Reference());
            Add(2430, ManagementStrings.Comment());
			Add(2500, ManagementStrings.WebAccessBlocked());
			Add(2510, ManagementStrings.OsLicenseType());
			Add(2520, ManagementStrings.BranchReflector());
			Add(2530, ManagementStrings.Rate());
			Add(2531, ManagementStrings.IpAddress());
			Add(2590, ManagementStrings.AssignedOn());
			Add(2600, ManagementStrings.ArchivedOn());
            Add(2610, ManagementStrings.CvdUsersName());
		}

	}
	/// <summary>
	/// Event property labels keyed from 3000 to 3120.
	/// </summary>
	public class EventElementPropertiesStringEnum : ElementPropertiesStringEnum
	{
		public EventElementPropertiesStringEnum()
		{
			Add(3000, ManagementStrings.Id());
			Add(3010, ManagementStrings.Type());
			Add(3020, ManagementStrings.Source());
			Add(3030, ManagementStrings.Severity());
			Add(3040, ManagementStrings.Time());
			Add(3050, ManagementStrings.Description());
			Add(3060, ManagementStrings.Details());
			Add(3070, ManagementStrings.DeviceId());
            // Key 3110 is added right after 3070, ahead of 3080 to 3100.
            Add(3110, ManagementStrings.CvdId());
			Add(3080, ManagementStrings.Acknowledged());
			Add(3090, ManagementStrings.Count());
			Add(3100, ManagementStrings.FirstSeen());
			Add(3120, ManagementStrings.MoreDetails());
		}
	}
	/// <summary>
	/// Audit event labels: five keys from 4000 to 4040 in steps of ten, added in ascending order.
	/// </summary>
	public class AuditEventElementPropertiesStringEnum : ElementPropertiesStringEnum
	{
		public AuditEventElementPropertiesStringEnum()
		{
			Add(4000, ManagementStrings.Id());
			Add(4010, ManagementStrings.Time());
			Add(4020, ManagementStrings.Operation());
			Add(4030, ManagementStrings.Details());
			Add(4040, ManagementStrings.UserName());
		}
	}

	/// <summary>
	/// Only two entries, 5000 and 5010.
	/// </summary>
	public class GroupElementPropertiesStringEnum : ElementPropertiesStringEnum
	{
		public GroupElementPropertiesStringEnum()
		{
			Add(5000, ManagementStrings.Id());
			Add(5010, ManagementStrings.Name());
		}
	}
	/// <summary>
	/// Base image labels from 6000 to 6170. Key 6140 is not used, and 6170 is added before 6150 and
	/// 6160.
	/// </summary>
	public class BaseImageElementPropertiesStringEnum : ElementPropertiesStringEnum
	{
		public BaseImageElementPropertiesStringEnum()
		{
			Add(6000, ManagementStrings.Id());
			Add(6010, ManagementStrings.Name());
			Add(6020, ManagementStrings.Description());
			Add(6030, ManagementStrings.Version());
			Add(6040, ManagementStrings.NumberOfAssignedCvds());
			Add(6050, ManagementStrings.NumberOfPendingCvds());
			Add(6060, ManagementStrings.TotalSize());
			Add(6070, ManagementStrings.TotalFiles());
			Add(6080, ManagementStrings.Date());
			Add(6090, ManagementStrings.MachineName());
			Add(6100, ManagementStrings.OS());
			Add(6110, ManagementStrings.DeviceVendor());
			Add(6120, ManagementStrings.Compliance());
			Add(6130, ManagementStrings.MachineType());
			Add(6170, ManagementStrings.Visibility());
			Add(6150, ManagementStrings.Type());
			Add(6160, ManagementStrings.OsLicenseType());
		}
	}

	/// <summary>
	/// Task labels from 7000 to 7090. Key 7090 is added right after 7020, and 7080 is not used.
	/// </summary>
	public class TaskElementPropertiesStringEnum : ElementPropertiesStringEnum
	{
		public TaskElementPropertiesStringEnum()
		{
			Add(7000, ManagementStrings.Id());
			Add(7010, ManagementStrings.Name());
			Add(7020, ManagementStrings.Status());
			Add(7090, ManagementStrings.StatusType());
			Add(7030, ManagementStrings.UserName());
			Add(7040, ManagementStrings.Entity());
			Add(7050, ManagementStrings.Progress());
			Add(7060, ManagementStrings.StartTime());
			Add(7070, ManagementStrings.EndTime());
		}

	}

	/// <summary>
	/// Server labels from 14000 to 14140. Key 14020 is added after 14050, and 14040 is not used.
	/// </summary>
	public class ServerElementPropertiesStringEnum : ElementPropertiesStringEnum
	{
		public ServerElementPropertiesStringEnum()
		{
			Add(14000, ManagementStrings.Id());
			Add(14010, ManagementStrings.Name());
			Add(14030, ManagementStrings.Connections());
			Add(14050, ManagementStrings.MaxConnections());
			Add(14020, ManagementStrings.StatusDuration());
			Add(14060, ManagementStrings.Status());
			Add(14070, ManagementStrings.CPU());
			Add(14080, ManagementStrings.UsedMemory());
			Add(14090, ManagementStrings.PhysicalMem());
			Add(14100, ManagementStrings.UseSsl());
			Add(14110, ManagementStrings.Port());
			Add(14120, ManagementStrings.CertificateSubject());
			Add(14130, ManagementStrings.CertificateIssuer());
            Add(14140, ManagementStrings.Version());
        }
	}

	/// <summary>
	/// Gateway server labels from 20010, not 20000, up to 20190. Keys 20090 and 20100 are not used,
	/// and the entries are added in ascending order.
	/// </summary>
	public class GatewayServerElementPropertiesStringEnum : ElementPropertiesStringEnum
	{
		public GatewayServerElementPropertiesStringEnum()
		{
			Add(20010, ManagementStrings.Id());
			Add(20020, ManagementStrings.Name());
			Add(20030, ManagementStrings.ConfigPort());
			Add(20040, ManagementStrings.Status());
			Add(20050, ManagementStrings.StatusDuration());
			Add(20060, ManagementStrings.UpstreamServer());
			Add(20070, ManagementStrings.MirageServerPort());
			Add(20080, ManagementStrings.Connections());
			Add(20110, ManagementStrings.CPU());
			Add(20120, ManagementStrings.UsedMemory());
			Add(20130, ManagementStrings.PhysicalMem());
			Add(20140, ManagementStrings.CertificateSubject());
			Add(20150, ManagementStrings.CertificateIssuer());
			Add(20160, ManagementStrings.LdapsEnabled());
			Add(20170, ManagementStrings.AuthServer());
			Add(20180, ManagementStrings.BindUser());
			Add(20190, ManagementStrings.TokenTime());
		}
	}
}

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace Ralsalia.Common.SerializedObjects
{
	[SerializableAttribute]
	[DebuggerStepThrough]
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[DesignerCategory("code")]
	public class AddRemoveProgram : IComparable<AddRemoveProgram>
	{
		public static readonly AddRemoveProgram Unknown = new AddRemoveProgram { DisplayName = "Unknown Program" };

		private const char identitySeparator = '|';

		private static readonly Regex VersionWordRegex = new Regex("^[\\d\\.]+$", RegexOptions.Compiled);

		private const string FirefoxString = "Mozilla Firefox";

		private string programIdentity;

		private string displayNameField;

		private string displayVersionField;

		private string installLocationField;

		private string publisherField;

		private string parentKeyNameField;

		private int systemComponentField;

		private string productIdField;

		private string upgradeCodeField;

		private bool isWow6432Field;

		[XmlAttribute()]
		public string DisplayName
		{
			get { return displayNameField; }
			set { displayNameField = value; }
		}

		[XmlAttribute()]
		public string DisplayVersion
		{
			get { return displayVersionField; }
			set { displayVersionField = value; }
		}

		[XmlAttribute()]
		public string InstallLocation
		{
			get { return installLocationField; }
			set { installLocationField = value; }
		}

		[XmlAttribute()]
		public string Publisher
		{
			get { return publisherField; }
			set { publisherField = value; }
		}

		[XmlAttribute()]
		public string ParentKeyName
		{
			get { return parentKeyNameField; }
			set { parentKeyNameField = value; }
		}

		[XmlAttribute()]
		public int SystemComponent
		{
			get { return systemComponentField; }
			set { systemComponentField = value; }
		}

		[XmlAttribute()]
		public string ProductId
		{
			get { return productIdField; }
			set { productIdField = value; }
		}

		[XmlAttribute()]
		public string UpgradeCode
		{
			get { return upgradeCodeField; }
			set { upgradeCodeField = value; }
		}

		[XmlAttribute()]
		public bool IsWow6432
		{
			get { return isWow6432Field; }
			set { isWow6432Field = value; }
		}

		public static IEnumerable<AddRemoveProgram> FindSameButNotEqualPrograms(IEnumerable<AddRemoveProgram> desired, IEnumerable<AddRemoveProgram> actual)
		{
			System.Collections.Generic.HashSet<AddRemoveProgram> differencesOnly = new HashSet<AddRemoveProgram>(actual);
			differencesOnly.RemoveWhere(new AddRemoveProgramCollection(desired).ContainsEqualOrDoesNotContainSame);
			return differencesOnly;
		}

		public static IEnumerable<AddRemoveProgram> ProductWithSameUpgradeCode(IEnumerable<AddRemoveProgram> programs)
		{
			var upgradeCodeSieve = new Dictionary<string, List<AddRemoveProgram>>(StringComparer.OrdinalIgnoreCase);

			foreach (var program in programs)
			{
				if (!string.IsNullOrEmpty(program.UpgradeCode))
				{
					if (!upgradeCodeSieve.ContainsKey(program.UpgradeCode))
						upgradeCodeSieve[program.UpgradeCode] = new List<AddRemoveProgram>();
					upgradeCodeSieve[program.UpgradeCode].Add(program);
				}
			}
				
			var productsWithSameUpgradeCode = new List<AddRemoveProgram>();

			foreach (var programsWithSameUpgradeCode in upgradeCodeSieve.Values)
			{
				if (programsWithSameUpgradeCode.Count > 1)
					productsWithSameUpgradeCode.AddRange(programsWithSameUpgradeCode);
			}

			return productsWithSameUpgradeCode;
		}

		public static AddRemoveProgram[] Superimpose(IEnumerable<IEnumerable<AddRemoveProgram>> programs)
		{
			AddRemoveProgram[] our_overview = new AddRemoveProgram[0];

			foreach (var app in programs)
				our_overview = Superimpose(our_overview, app);

			return our_overview;
		}

		public static AddRemoveProgram[] Superimpose(IEnumerable<AddRemoveProgram> lower, IEnumerable<AddRemoveProgram> upper)
		{
			var superimposed = new List<AddRemoveProgram>(upper);
			var to_overlay = new List<AddRemoveProgram>();

			foreach (var program in lower)
			{
				if (superimposed.FindIndex(program.SameProgram) == -1)
					to_overlay.Add(program);
			}

			superimposed.AddRange(to_overlay);

			return superimposed.ToArray();
		}

		public bool IsMirageClient()
		{
			if (string.IsNullOrEmpty(UpgradeCode))
				return false;

			return String.Compare(UpgradeCode, MirageClientUpgradeCode, StringComparison.OrdinalIgnoreCase) == 0;
		}

		public bool SameProgram(AddRemoveProgram other)
		{
			return SameProgram(this, other);
		}

		public static bool SameProgram(AddRemoveProgram x, AddRemoveProgram y)
		{
			if (SameProductId(x, y))
				return true;

			if (SameUpgradeCode(x, y))
				return true;

			return NoUpgradeCode(x) && NoUpgradeCode(y) && SimiliarNameAndSameLocation(x, y);
		}

		public bool HigherVersion(AddRemoveProgram y)
		{
			if ((string.IsNullOrEmpty(this.UpgradeCode)) || (string.IsNullOrEmpty(y.UpgradeCode)) || (!this.UpgradeCode.Equals(y.UpgradeCode)))
				return false;

			return (this.CompareSameProgamLine(y) > 0);
		}

		public int CompareSameProgamLine(AddRemoveProgram rhs)
		{
			if ((string.IsNullOrEmpty(this.UpgradeCode)) || (string.IsNullOrEmpty(rhs.UpgradeCode)) || (!this.UpgradeCode.Equals(rhs.UpgradeCode)))
				throw new ApplicationException("Programs are not from the same program line");

			string[] version_lhs =
				(string.IsNullOrEmpty(this.DisplayVersion) ? new string[0] : this.DisplayVersion.Split(new char[]{ '.' }, StringSplitOptions.RemoveEmptyEntries));

			string[] version_rhs =
				(string.IsNullOrEmpty(rhs.DisplayVersion) ? new string[0] : rhs.DisplayVersion.Split(new char[]{ '.' }, StringSplitOptions.RemoveEmptyEntries));

			int result = 0;
			int versionPart = 0;

			try
			{
				while ((result == 0) && (version_lhs.Length > versionPart) && (version_rhs.Length > versionPart))
				{
					result |= Int32.Parse(version_lhs[versionPart]) - Int32.Parse(version_rhs[versionPart]);
					versionPart++;
				}
			}
			catch
			{
			}

			if (result == 0)
				result += version_lhs.Length - version_rhs.Length;

			return result;
		}
		
		public bool HigherVersionDifferentUpgradeCode(AddRemoveProgram y)
		{
			if ((string.IsNullOrEmpty(this.UpgradeCode)) || (string.IsNullOrEmpty(y.UpgradeCode)))
				return false;

			return (this.CompareSameProgamLineDifferentUpgradeCode(y) > 0);
		}
		
		public int CompareSameProgamLineDifferentUpgradeCode(AddRemoveProgram rhs)
		{
			if ((string.IsNullOrEmpty(this.UpgradeCode)) || (string.IsNullOrEmpty(rhs.UpgradeCode)))
				throw new ApplicationException("Programs are not from the same program line");

			string[] version_lhs =
				(string.IsNullOrEmpty(this.DisplayVersion) ? new string[0] : this.DisplayVersion.Split(new char[]{ '.' }, StringSplitOptions.RemoveEmptyEntries));

			string[] version_rhs =
				(string.IsNullOrEmpty(rhs.DisplayVersion) ? new string[0] : rhs.DisplayVersion.Split(new char[]{ '.' }, StringSplitOptions.RemoveEmptyEntries));

			int result = 0;
			int versionPart = 0;

			try
			{
				while ((result == 0) && (version_lhs.Length > versionPart) && (version_rhs.Length > versionPart))
				{
					result |= Int32.Parse(version_lhs[versionPart]) - Int32.Parse(version_rhs[versionPart]);
					versionPart++;
				}
			}
			catch
			{
			}

			if (result == 0)
				result += version_lhs.Length - version_rhs.Length;

			return result;
		}

		public string ProgramIdentity
		{
			get
			{
				if (string.IsNullOrEmpty(programIdentity))
					programIdentity = CalculateProgramIdentity();

				return programIdentity;
			}
		}

		private string CalculateProgramIdentity()
		{
			if (NoUpgradeCode(this))
				return CalculateProgramIdentityNoUpgradeCode();

			return UpgradeCode.ToLower();
		}

		private string CalculateProgramIdentityNoUpgradeCode()
		{
			if (string.IsNullOrEmpty(DisplayName))
			{
				if (!string.IsNullOrEmpty(ProductId))
					return ProductId.ToLower();

				return Guid.NewGuid().ToString();
			}

			return CalculateProgramIdentityBasedOnDisplayName();
		}

		private string CalculateProgramIdentityBasedOnDisplayName()
		{
			string installLocation = InstallLocation ?? string.Empty;

			if (string.IsNullOrEmpty(DisplayName))
				return installLocation.ToLower() + identitySeparator + Guid.NewGuid().ToString();

			if (IsFirefox(DisplayName))
				return installLocation.ToLower() + identitySeparator + "Firefox";

			string[] displayNameParts = DisplayNamePartsSansVersion(DisplayName);
			string displayName = string.Join(" ", displayNameParts).ToLower();

			return installLocation.ToLower() + identitySeparator + displayName;
		}

		private static bool NoUpgradeCode(AddRemoveProgram p)
		{
			return string.IsNullOrEmpty(p.UpgradeCode);
		}

		private static bool NoProductId(AddRemoveProgram p)
		{
			return string.IsNullOrEmpty(p.ProductId);
		}

		private static bool SameProductId(AddRemoveProgram x, AddRemoveProgram y)
		{
			if (NoProductId(x) || NoProductId(y))
				return false;

			return BasicStringUtils.EqualsIgnoreCase(x.ProductId, y.ProductId);
		}

		private static bool SameUpgradeCode(AddRemoveProgram x, AddRemoveProgram y)
		{
			if (NoUpgradeCode(x) || NoUpgradeCode(y))
				return false;

			return BasicStringUtils.EqualsIgnoreCase(x.UpgradeCode, y.UpgradeCode);
		}

		private static bool SimiliarNameAndSameLocation(AddRemoveProgram x, AddRemoveProgram y)
		{
			if (string.IsNullOrEmpty(x.DisplayName) || (string.IsNullOrEmpty(y.DisplayName)))
				return false;

			if (!BasicStringUtils.EqualsIgnoreCase(x.InstallLocation, y.InstallLocation))
				return false;

			return BasicStringUtils.EqualsIgnoreCase(x.DisplayName, y.DisplayName)
				|| SimiliarNames(x.DisplayName, y.DisplayName);
		}

		private static bool SimiliarNames(string x, string y)
		{
			if (IsFirefox(x) && IsFirefox(y))
				return true;

			string[] xParts = DisplayNamePartsSansVersion(x);
			string[] yParts = DisplayNamePartsSansVersion(y);

			if (xParts.Length != yParts.Length)
				return false;

			for (int i = 0; i < xParts.Length; ++i)
				if (!BasicStringUtils.EqualsIgnoreCase(xParts[i], yParts[i]))
					return false;

			return true;
		}

		private static bool IsFirefox(string s)
		{
			return s.IndexOf(FirefoxString, StringComparison.OrdinalIgnoreCase) != -1;
		}

		public static bool IsViewAgent(AddRemoveProgram program)
		{
			return VMwareViewAgentUpgradeCode.Equals(program.UpgradeCode)
				|| VMwareViewAgent6UpgradeCode.Equals(program.UpgradeCode);
		}

		private static string[] DisplayNamePartsSansVersion(string displayName)
		{
			string[] displayNameParts = displayName.Split(new char[] { ' ', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
			List<string> displayNamePartsSansVersion = new List<string>();

			foreach (string part in displayNameParts)
				if (!VersionWordRegex.IsMatch(part))
					displayNamePartsSansVersion.Add(part);

			return displayNamePartsSansVersion.ToArray();
		}

		public const string MirageClientUpgradeCode = "B71D62781145E3E4AA6A70F489103818";

		public const string VMwareViewAgentUpgradeCode = "710DA58F4974A0D4DA2D9060EA9C1BD9";

		public const string VMwareViewAgent6UpgradeCode = "810B02521832F5647B2F72FFF09DDDCE";

		public int CompareTo(AddRemoveProgram other)
		{
			return BasicStringUtils.CompareCaseSensitive(this.DisplayName, other.DisplayName);
		}

		public override int GetHashCode()
		{
			return SafeGetHashCode(DisplayName) ^ SafeGetHashCode(DisplayVersion);
		}

		private static int SafeGetHashCode(Object o)
		{
			return o == null ? 0 : o.GetHashCode();
		}

		private bool Equals(AddRemoveProgram other)
		{
			return SystemComponent == other.SystemComponent &&
				   DisplayName == other.DisplayName &&
				   DisplayVersion == other.DisplayVersion &&
				   EqualsInstallLocation(other) &&
				   ParentKeyName == other.ParentKeyName &&
				   Publisher == other.Publisher &&
				   UpgradeCode == other.UpgradeCode &&
				   ProductId == other.ProductId &&
				   IsWow6432 == other.IsWow6432;
		}

		private bool EqualsInstallLocation(AddRemoveProgram other)
		{
			if (InstallLocation == null)
				return other.InstallLocation == null;

			return InstallLocation.Equals(other.InstallLocation, StringComparison.OrdinalIgnoreCase);
		}

		public static bool operator ==(AddRemoveProgram left, AddRemoveProgram right)
		{
			return Equals(left, right);
		}

		public static bool operator !=(AddRemoveProgram left, AddRemoveProgram right)
		{
			return !Equals(left, right);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof(AddRemoveProgram)) return false;
			return Equals(obj as AddRemoveProgram);
		}

		public override string ToString()
		{
			return string.Format("AddRemoveProgram: {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}",
				DisplayName, DisplayVersion, InstallLocation, Publisher, ParentKeyName, SystemComponent, ProductId, UpgradeCode, IsWow6432);
		}

		public bool IsUpdate()
		{
			if (string.IsNullOrEmpty(DisplayName))
				return true;

			if (!string.IsNullOrEmpty(ParentKeyName))
				return true;

			if (this.SystemComponent == 1)
				return true;

			return false;
		}
	}
}

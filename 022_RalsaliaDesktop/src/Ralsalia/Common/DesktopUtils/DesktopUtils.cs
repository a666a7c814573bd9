/*
 * Managed layouts of Setup API structures passed to native code through interop: an INF file
 * context, a GUID and a device info record. Each has a helper that prints it, and the GUID and
 * device record also have field-by-field comparisons.
 */
namespace Ralsalia.Common.DesktopUtils {
  using global::System;
  using System.Linq;
  using System.Runtime.InteropServices;

  public struct INFCONTEXT {
    public IntPtr Inf;
    public IntPtr CurrentInf;
    public UInt32 Section;
    public UInt32 Line;

    public string ToString() {
      return String.Format("{0} {1} {2} {3}", Inf, CurrentInf, Section, Line);
    }
  }

  public struct SetupApiGUID {
    public UInt32 Data1;
    public UInt16 Data2;
    public UInt16 Data3;
    /// <summary>
    /// Marshals Data4 as an inline array of exactly eight bytes, matching the native GUID layout.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
    public byte[] Data4;

    public string ToString() {
      // Prints only the length of Data4, not its bytes.
      return String.Format("{0} {1} {2} {3}", Data1, Data2, Data3, Data4.Length);
    }

    public bool IsEqual(ref SetupApiGUID another) {
      // Data4 matches when both fields refer to the same array, or when both are non-null with
      // equal bytes. If one is null and the other is not, they are unequal.
      return another.Data1 == Data1 && another.Data2 == Data2 && another.Data3 == Data3 && (another.Data4 == Data4 || (another.Data4 != null && Data4 != null && another.Data4.SequenceEqual(Data4)));
    }
  }

  public struct SP_DEVINFO_DATA {
    public Int32 cbSize;
    public SetupApiGUID ClassGuid;
    public UInt32 DevInst;
    public IntPtr Reserved;

    public string ToString() {
      return String.Format("{0} {1} {2} {3}", cbSize, ClassGuid.ToString(), DevInst, Reserved);
    }

    public bool IsEqual(ref SP_DEVINFO_DATA another) {
      // Compares every field, and compares the class GUID by content.
      return another.cbSize == cbSize && another.ClassGuid.IsEqual(ref ClassGuid) && another.DevInst == DevInst && another.Reserved == Reserved;
    }
  }
}

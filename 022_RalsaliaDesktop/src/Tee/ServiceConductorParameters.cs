/*
 * Holds the settings of a Windows service (type, start mode, error control, names, account,
 * description, binary path and delayed start) with value equality over every field.
 */
namespace Ralsalia.Desktop.Tee
{
  using Ralsalia.Desktop.Common;

  public class ServiceConductorParameters
  {
    public Win32Defs.SERVICE_TYPE ServiceType { get; set; }
    public Win32Defs.SERVICE_START ServiceStartSetting { get; set; }
    public Win32Defs.SERVICE_ERROR ServiceError { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string AccountName { get; set; }
    public string Description { get; set; }
    public string ImagePath { get; set; }
    public bool DelayedAutoStart { get; set; }

    public override bool Equals(object obj)
    {
      ServiceConductorParameters other = obj as ServiceConductorParameters;
      if (other == null)
      {
        return false;
      }

      // String equality compares contents, and a null string equals only null.
      return other.ServiceType == this.ServiceType
             && other.ServiceStartSetting == this.ServiceStartSetting
             && other.ServiceError == this.ServiceError
             && other.Name == this.Name
             && other.DisplayName == this.DisplayName
             && other.AccountName == this.AccountName
             && other.Description == this.Description
             && other.ImagePath == this.ImagePath
             && other.DelayedAutoStart == this.DelayedAutoStart;
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // A null string contributes zero. The running hash is multiplied by 397 before each XOR,
        // so field order affects the result, and unchecked lets it wrap.
        int hash = this.Name != null ? this.Name.GetHashCode() : 0;
        hash = (hash * 397) ^ (this.DisplayName != null ? this.DisplayName.GetHashCode() : 0);
        hash = (hash * 397) ^ (this.AccountName != null ? this.AccountName.GetHashCode() : 0);
        hash = (hash * 397) ^ (this.Description != null ? this.Description.GetHashCode() : 0);
        hash = (hash * 397) ^ (this.ImagePath != null ? this.ImagePath.GetHashCode() : 0);
        hash = (hash * 397) ^ this.DelayedAutoStart.GetHashCode();
        hash = (hash * 397) ^ this.ServiceType.GetHashCode();
        hash = (hash * 397) ^ this.ServiceStartSetting.GetHashCode();
        hash = (hash * 397) ^ this.ServiceError.GetHashCode();
        return hash;
      }
    }
  }
}

/*
 * Names two setting kinds; WebConfig is zero and FormAuthAttr one.
 */
namespace Web.Common
{
    public enum SettingType
    {
        WebConfig,
        FormAuthAttr
    }
}

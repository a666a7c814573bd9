/*
 * Holds one named statistic together with its source name and a duration given as text.
 */
namespace Ralsalia.Desktop.Common 
{
  public class SingleDesktopStatistic
  {
    public string SourceName { get; set; }
    public string Name { get; set; }
    public string TimeSpanString { get; set; }
  }
}

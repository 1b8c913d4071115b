/*
 * Plain holder for firmware tag, version, date and product strings.
 */
namespace ZalroRia.DataModels;

public class FirmwareVersionInfo
{
    public string tag { get; set; }
    public string version { get; set; }
    public string date { get; set; }
    public string product { get; set; }
}

/*
 * Plain holder with four string properties: tag, version, date and product.
 */
namespace ZalroRia
{ 
    public class SwitchApiData
    {
        public string tag { get; set; }
        public string version { get; set; }
        public string date { get; set; }
        public string product { get; set; }
    }
}

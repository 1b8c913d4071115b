/*
 * Holds three translated strings for the uninstall text. The null! initialisers mark them as
 * expected to be filled when loaded.
 */
namespace ZalroRia.DataModels
{
    public class Uninstall
    {
        public string Title { get; set; } = null!;
        public string RemoveSettingsQuestion { get; set; } = null!;
        public string NotAffected { get; set; } = null!;
    }
}

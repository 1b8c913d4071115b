/*
 * Plain holder for a model's traits: name, PiaId, WebUrl used for the product page, switch
 * presence, NbrOfNics and a workstation flag.
 */
namespace ZalroRia.Utils
{

    public class ModelProperties
    {
        public string ModelName { get; set; }
        public int PiaId { get; set; }
        public string WebUrl { get; set; }
        public bool HasSwitch { get; set; }
        public int NbrOfNics { get; set; }
        public bool IsWorkstation { get; set; }
    }
}

using System.Collections.Generic;

namespace ZalroRia.DataModels
{
    public class ModelProperties
    {
        public string ModelName { get; set; }  // Name of the model
        public int PiaId { get; set; }         // Numeric PIA identifier

        public string WebUrl { get; set; } // The URL for the device's web page

        /// <summary>
        /// Empty rather than null, so prefix checks need no null guard.
        /// </summary>
        public string SerialNumberPrefix { get; set; } = string.Empty;
        public string DefaultSwitchIp { get; set; } // Default switch IP for the device

        public bool HasManagedSwitch { get; set; }     // Whether the device has a managed switch
        public bool HasPoeManagedSwitch { get; set; }  // Whether the device has a PoE managed switch
        public int NbrOfNics { get; set; }             // Number of NICs in the device
        public bool IsWorkstation { get; set; }        // Whether the device is a workstation
        public bool HasScv { get; set; }	           // Whether the device has a SCV card
        public bool SupportMacFiltering { get; set; }  // Whether the device supports MAC filtering
        public bool SupportsPersistentSwitchLogin { get; set; } // Whether the device supports persistent switch login       
        public List<NicProperties> NicPropertiesList { get; set; }

        // Constructor initializes the list for NIC properties
        public ModelProperties()
        {
            // Always non-null after construction, so NICs can be added without a null check.
            NicPropertiesList = new List<NicProperties>();
        }
    }
}

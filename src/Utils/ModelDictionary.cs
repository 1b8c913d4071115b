/*
 * Holds a fixed table that maps opaque string keys to the hardware properties of each supported
 * model: display name, a numeric id, a web path segment, whether a switch is built in, the network
 * card count and whether the unit is a workstation. The table is filled once by a collection
 * initializer when the class is first used and is then read by key.
 */
using System.Collections.Generic;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Lookups use the default string comparer, so a key must match character for character,
    /// including case. Different keys can describe the same model: the S1264 and S1296 rack entries
    /// appear in two groups under distinct keys with identical values, and the S1232 Rack 16 TB and
    /// 32 TB entries share one id and web path, so an id or web path alone does not identify a
    /// single capacity.
    /// </summary>
    public static class ModelDictionary
    {
        /// <summary>
        /// The field is readonly, but only the reference is fixed: any code can still add, replace
        /// or remove entries at run time. Adding a key already present in this initializer would
        /// throw during type initialization, making the class unusable. HasSwitch is true only for
        /// the S2208, S2212, S2216 and S2224 models, original and Mk II; the two workstation
        /// entries are the only ones with IsWorkstation true; NbrOfNics is 1 or 2 throughout.
        /// </summary>
        public static readonly Dictionary<string, ModelProperties> modelMap = new Dictionary<string, ModelProperties>
        {
            { "UkVEIDRB", new ModelProperties {ModelName = "TELVONEX S1216 Tower 8 TB", PiaId = 81445, WebUrl = "telvonex-s1216-tower", HasSwitch = false, NbrOfNics = 1, IsWorkstation = false} },
            { "R1JFRU4gNUM=", new ModelProperties { ModelName = "TELVONEX S1232 Tower 32 TB", PiaId = 76438, WebUrl = "telvonex-s1232-tower", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "QkFOUUlBTyAx", new ModelProperties { ModelName = "TELVONEX S2108", PiaId = 76546, WebUrl = "telvonex-s2108", HasSwitch = false, NbrOfNics = 1, IsWorkstation = false } },

            { "RElOR1BVIDE=", new ModelProperties { ModelName = "TELVONEX S2208", PiaId = 49695, WebUrl = "telvonex-s2208", HasSwitch = true, NbrOfNics = 1, IsWorkstation = false } },
            { "WU9OR05JTkcgMQ==", new ModelProperties { ModelName = "TELVONEX S2212", PiaId = 49707, WebUrl = "telvonex-s2212", HasSwitch = true, NbrOfNics = 1, IsWorkstation = false } },
            { "VFVDSEVORyAx", new ModelProperties { ModelName = "TELVONEX S2216", PiaId = 49701, WebUrl = "telvonex-s2216", HasSwitch = true, NbrOfNics = 1, IsWorkstation = false } },
            { "SEFJU0hBTiAx", new ModelProperties { ModelName = "TELVONEX S2224", PiaId = 49713, WebUrl = "telvonex-s2224", HasSwitch = true, NbrOfNics = 1, IsWorkstation = false } },

            { "RElOR1BVIDI=", new ModelProperties { ModelName = "TELVONEX S2208 Mk II 4 TB", PiaId = 90757, WebUrl = "telvonex-s2208-mk-ii", HasSwitch = true, NbrOfNics = 1, IsWorkstation = false } },
            { "WU9OR05JTkcgMg==", new ModelProperties { ModelName = "TELVONEX S2212 Mk II 6 TB", PiaId = 90760, WebUrl = "telvonex-s2212-mk-ii", HasSwitch = true, NbrOfNics = 1, IsWorkstation = false } },
            { "VFVDSEVORyAy", new ModelProperties { ModelName = "TELVONEX S2216 Mk II 8 TB", PiaId = 90766, WebUrl = "telvonex-s2216-mk-ii", HasSwitch = true, NbrOfNics = 1, IsWorkstation = false } },
            { "SEFJU0hBTiAy", new ModelProperties { ModelName = "TELVONEX S2224 Mk II 12 TB", PiaId = 90763, WebUrl = "telvonex-s2224-mk-ii", HasSwitch = true, NbrOfNics = 1, IsWorkstation = false } },

            { "UkVEIDNC", new ModelProperties { ModelName = "TELVONEX S1116 Racked", PiaId = 64379, WebUrl = "telvonex-s1116-racked", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "UkVEIDRC", new ModelProperties { ModelName = "TELVONEX S1216 Rack 8 TB", PiaId = 92409, WebUrl = "telvonex-s1216-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "R1JFRU4gNUE=", new ModelProperties { ModelName = "TELVONEX S1232 Rack 16 TB", PiaId = 76435, WebUrl = "telvonex-s1232-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "R1JFRU4gNUI=", new ModelProperties { ModelName = "TELVONEX S1232 Rack 32 TB", PiaId = 76435, WebUrl = "telvonex-s1232-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },

            { "UFVSUExFIDFB", new ModelProperties { ModelName = "TELVONEX S1264 Rack 24 TB", PiaId = 76450, WebUrl = "telvonex-s1264-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "UFVSUExFIDFC", new ModelProperties { ModelName = "TELVONEX S1264 Rack 64 TB", PiaId = 76450, WebUrl = "telvonex-s1264-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "UFVSUExFIDFD", new ModelProperties { ModelName = "TELVONEX S1264 Rack 144 TB", PiaId = 76450, WebUrl = "telvonex-s1264-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "WUVMTE9XIDFB", new ModelProperties { ModelName = "TELVONEX S1296 Rack 96 TB", PiaId = 76462, WebUrl = "telvonex-s1296-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "WUVMTE9XIDFC", new ModelProperties { ModelName = "TELVONEX S1296 Rack 192 TB", PiaId = 76462, WebUrl = "telvonex-s1296-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },

            { "UFVSUExFIDJB", new ModelProperties { ModelName = "TELVONEX S1264 Rack 24 TB", PiaId = 76450, WebUrl = "telvonex-s1264-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "UFVSUExFIDJC", new ModelProperties { ModelName = "TELVONEX S1264 Rack 64 TB", PiaId = 76450, WebUrl = "telvonex-s1264-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "UFVSUExFIDJD", new ModelProperties { ModelName = "TELVONEX S1264 Rack 144 TB", PiaId = 76450, WebUrl = "telvonex-s1264-rack", HasSwitch=false, NbrOfNics = 2, IsWorkstation = false } },
            { "WUVMTE9XIDJB", new ModelProperties { ModelName = "TELVONEX S1296 Rack 96 TB", PiaId = 76462, WebUrl = "telvonex-s1296-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },
            { "WUVMTE9XIDJC", new ModelProperties { ModelName = "TELVONEX S1296 Rack 192 TB", PiaId = 76462, WebUrl = "telvonex-s1296-rack", HasSwitch = false, NbrOfNics = 2, IsWorkstation = false } },

            { "U0tZQkxVRSA0", new ModelProperties{ ModelName = "TELVONEX S9301", PiaId= 81454, WebUrl = "telvonex-s9301", HasSwitch = false, NbrOfNics= 1, IsWorkstation = true } },
            { "QkxBQ0sgMw==", new ModelProperties{ ModelName = "TELVONEX S9302", PiaId= 81466, WebUrl = "telvonex-s9302", HasSwitch = false, NbrOfNics= 1, IsWorkstation = true} }
        };
    }
}

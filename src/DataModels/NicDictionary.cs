/*
 * Maps a device model string to that model's network ports. Each port is a NicProperties built
 * from three arguments: a port name, a text that is sometimes empty, and a relative picture Uri.
 * The static initializer builds the table once, on first use of the class, and nothing in the
 * class changes it afterwards. Every switch model maps to one uplink entry, while the camera
 * recorder group maps to one or two NIC entries each.
 */
using System;
using System.Collections.Generic;

namespace ZalroRia.DataModels
{
    /// <summary>
    /// The field is readonly, which fixes only the reference. The dictionary and its lists stay
    /// mutable, so any consumer that adds, removes or reorders entries changes them for every other
    /// reader of this single shared table. Reading a model that is not in the table with the
    /// indexer throws KeyNotFoundException, while TryGetValue returns false. Each Uri is built with
    /// UriKind.Relative, so a string that is not a valid relative URI would throw during type
    /// initialisation. Like a duplicate key, that surfaces as a TypeInitializationException on
    /// first use. Example: looking up "TELVONEX S1216 Rack" yields two entries, and index 0 is
    /// built from "Embedded NIC 1" and "1 GbE NIC 1".
    /// </summary>
    public static class NicDictionary
    {
        /// <summary>
        /// Keys use the default case-sensitive ordinal comparer, so lookups must match the model
        /// string exactly. "TELVONEX S2208" and "TELVONEX S2208 Mk" are separate keys. A duplicate key in
        /// this initializer throws when the class is first used, which makes the whole table
        /// unavailable. A list holds one entry per port, in the order given. The picture paths are
        /// relative and resolve against whatever base the consumer uses. Some entries pass an empty
        /// label, so consumers must accept an empty string there.
        /// </summary>
        public static readonly Dictionary<string, List<NicProperties>> nicProperties = new Dictionary<string, List<NicProperties>>
        {
            // Network Switches
            { "TELVONEX S2208", new List<NicProperties> { new NicProperties("Server Uplink U2", "Server Uplink", new Uri("..\\..\\Pictures\\S2208-Server-Uplink-U2.png", UriKind.Relative)) } },
            { "TELVONEX S2212", new List<NicProperties> { new NicProperties("Server Uplink U2", "Server Uplink", new Uri("..\\..\\Pictures\\S2212-Server-Uplink-U2.png", UriKind.Relative)) } },
            { "TELVONEX S2216", new List<NicProperties> { new NicProperties("Server Uplink U2", "Server Uplink", new Uri("..\\..\\Pictures\\S2216-Server-Uplink-U2.png", UriKind.Relative)) } },
            { "TELVONEX S2224", new List<NicProperties> { new NicProperties("Server Uplink U2", "Server Uplink", new Uri("..\\..\\Pictures\\S2224-Server-Uplink-U2.png", UriKind.Relative)) } },
            { "TELVONEX S2208 Mk", new List<NicProperties> { new NicProperties("Server Uplink U2", "Server Uplink", new Uri("..\\..\\Pictures\\S2208-Mk-II-Server-Uplink.png", UriKind.Relative)) } },
            { "TELVONEX S2212 Mk", new List<NicProperties> { new NicProperties("Server Uplink U2", "Server Uplink", new Uri("..\\..\\Pictures\\S2212-Mk-II-Server-Uplink.png", UriKind.Relative)) } },
            { "TELVONEX S2216 Mk", new List<NicProperties> { new NicProperties("Server Uplink U2", "Server Uplink", new Uri("..\\..\\Pictures\\S2216-Mk-II-Server-Uplink.png", UriKind.Relative)) } },
            { "TELVONEX S2224 Mk", new List<NicProperties> { new NicProperties("Server Uplink U2", "Server Uplink", new Uri("..\\..\\Pictures\\S2224-Mk-II-Server-Uplink.png", UriKind.Relative)) } },
            { "TELVONEX S2108", new List<NicProperties> { new NicProperties("Server Uplink U2", "Server Uplink", new Uri("..\\..\\Pictures\\S2108-Server-Uplink.png", UriKind.Relative)) } },
            
            // Network Camera Recorders / Video Management Systems
            { "TELVONEX S9301", new List<NicProperties> { new NicProperties("NIC1", "1 GbE NIC 1", new Uri("..\\..\\Pictures\\S9301-1-GbE-NIC-1.png", UriKind.Relative)) } },
            { "TELVONEX S9302", new List<NicProperties> { new NicProperties("NIC1", "1 GbE NIC 1", new Uri("..\\..\\Pictures\\S9302-1-GbE-NIC-2.png", UriKind.Relative)) } },
            { "TELVONEX S1216 Tower", new List<NicProperties> { new NicProperties("NIC1", "1 GbE NIC 1", new Uri("..\\..\\Pictures\\S1216-Tower-1-GbE-NIC-1.png", UriKind.Relative)) } },
            { "TELVONEX S1216 Rack", new List<NicProperties>
                {
                    new NicProperties("Embedded NIC 1", "1 GbE NIC 1", new Uri("..\\..\\Pictures\\S1216-Rack-1-GbE-NIC-1.png", UriKind.Relative)),
                    new NicProperties("Embedded NIC 2", "1 GbE NIC 2", new Uri("..\\..\\Pictures\\S1216-Rack-1-GbE-NIC-2.png", UriKind.Relative))
                }
            },
            { "TELVONEX S1232 Rack", new List<NicProperties>
                {
                    new NicProperties("Embedded NIC 1", "1 GbE NIC 1", new Uri("..\\..\\Pictures\\S1232-Rack-1-GbE-NIC-1.png", UriKind.Relative)),
                    new NicProperties("Embedded NIC 2", "1 GbE NIC 2", new Uri("..\\..\\Pictures\\S1232-Rack-1-GbE-NIC-2.png", UriKind.Relative))
                }
            },
            { "TELVONEX S1232 Tower", new List<NicProperties>
                {
                    new NicProperties("Embedded NIC 1", "1 GbE NIC 1", new Uri("..\\..\\Pictures\\S1232-Tower-1-GbE-NIC-1.png", UriKind.Relative)),
                    new NicProperties("Embedded NIC 2", "1 GbE NIC 2", new Uri("..\\..\\Pictures\\S1232-Tower-1-GbE-NIC-2.png", UriKind.Relative))
                }
            },
            { "TELVONEX S1264 Rack", new List<NicProperties>
                {
                    new NicProperties("Embedded NIC 1", "1 GbE NIC 1", new Uri("..\\..\\Pictures\\S1264-Rack-1-GbE-NIC-1-.png", UriKind.Relative)),
                    new NicProperties("Embedded NIC 2", "1 GbE NIC 2", new Uri("..\\..\\Pictures\\S1264-Rack-1-GbE-NIC-2.png", UriKind.Relative))
                }
            },
            { "TELVONEX S1296 Rack", new List<NicProperties>
                {
                    new NicProperties("10GbE NIC 1", "10 GbE NIC 1", new Uri("..\\..\\Pictures\\S1296-Rack-10-GbE-NIC-1.png", UriKind.Relative)),
                    new NicProperties("10GbE NIC 2", "10 GbE NIC 2", new Uri("..\\..\\Pictures\\S1296-Rack-10-GbE-NIC-2.png", UriKind.Relative))
                }
            },
            { "TELVONEX S1224 Rack", new List<NicProperties>
                {
                    new NicProperties("1 GbE NIC 1", "", new Uri("..\\..\\Pictures\\S1224-Rack-1-GbE-NIC-1.png", UriKind.Relative)),
                    new NicProperties("1 GbE NIC 2", "", new Uri("..\\..\\Pictures\\S1224-Rack-1-GbE-NIC-2.png", UriKind.Relative))
                }
            },
            { "TELVONEX S1228 Rack", new List<NicProperties>
                {
                    new NicProperties("1 GbE NIC 1", "", new Uri("..\\..\\Pictures\\S1224-Rack-1-GbE-NIC-1.png", UriKind.Relative)),
                    new NicProperties("1 GbE NIC 2", "", new Uri("..\\..\\Pictures\\S1224-Rack-1-GbE-NIC-2.png", UriKind.Relative))
                }
            },
        };
    }
}

/*
 * Maps one JSON version entry's version, path, hash and releaseNotesPath keys onto properties for
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System;

namespace ZalroRia
{
    public class SwitchVersionInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("path")]
        public string Path{ get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("releaseNotesPath")]
        public string ReleaseNotesPath { get; set; }
    }
}

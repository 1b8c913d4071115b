/*
 * Maps a signed release response onto nested classes for Newtonsoft.Json. The root holds a
 * "signed" object whose "targets" map keys to entries, and each entry's "custom" block carries the
 * release metadata, such as download URL, file name, length and SHA-512 digest. The classes only
 * hold data.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalroRia.DataModels;

public class AcsReleaseApiResponse
{
    [JsonProperty("signed")]
    public SignedApiResponse Signed { get; set; }
}

public class SignedApiResponse
{
    /// <summary>
    /// The dictionary keys are the JSON object's property names; if "targets" is absent, this stays
    /// null.
    /// </summary>
    [JsonProperty("targets")]
    public Dictionary<string, TargetApiResponse> Targets { get; set; }
}

public class TargetApiResponse
{
    [JsonProperty("custom")]
    public AcsApiResponse Custom { get; set; }
}

public class AcsApiResponse
{
    [JsonProperty("appId")]
    public string AppId { get; set; }

    [JsonProperty("appName")]
    public string AppName { get; set; }

    [JsonProperty("architecture")]
    public string Architecture { get; set; }

    [JsonProperty("args")]
    public string[] Args { get; set; }

    [JsonProperty("downloadURL")]
    public string DownloadUrl { get; set; }

    [JsonProperty("fileName")]
    public string FileName { get; set; }

    [JsonProperty("groupName")]
    public string GroupName { get; set; }

    [JsonProperty("length")]
    public long Length { get; set; }

    [JsonProperty("os")]
    public string Os { get; set; }

    [JsonProperty("releaseTimestamp")]
    public string ReleaseTimestamp { get; set; }

    [JsonProperty("sha512")]
    public string Sha512 { get; set; }

    [JsonProperty("track")]
    public string Track { get; set; }

    [JsonProperty("version")]
    public string Version { get; set; }
}

/*
 * Fixed install folder and executable path for SCV under Program Files, computed once at type
 * initialization.
 */
using System;
using System.IO;

namespace ZalroRia.Utils;

internal static class ScvPaths
{
    public static readonly string ScvBasePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "Dell",
        "SCVTools");

    public static readonly string ScvExePath = Path.Combine(ScvBasePath, "scv.exe");
}

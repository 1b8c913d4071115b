namespace ZalroRia.Support
{
    /// <summary>
    /// Result of system report creation
    ///
    /// FilePath is the generated ZIP; SwitchLogsIncluded reflects the collection outcome
    /// </summary>
    /// <param name="FilePath">Full path to the generated report ZIP</param>
    /// <param name="SwitchLogsIncluded">True when PoE switch logs were requested and collected</param>
    public sealed record SystemReportResult(string FilePath, bool SwitchLogsIncluded);
}

namespace ZalroRia.Support
{
    /// <summary>
    /// Instructions for creating a system report
    ///
    /// IncludeSwitchLogs opts into PoE switch collection, and FileName/FolderPath select where the report is written
    /// </summary>
    public class SystemReportRequest
    {
        /// <summary>
        /// Whether to include logs from PoE switches managed by this device
        /// </summary>
        public bool IncludeSwitchLogs { get; set; }

        /// <summary>
        /// File name for the generated report ZIP
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Folder where the generated report should be written
        /// </summary>
        public string? FolderPath { get; set; }
    }
}

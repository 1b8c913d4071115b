namespace ZalroRia.SwitchUtils
{
    /// <summary>
    /// Result of a file download operation.
    /// </summary>
    public class FileDownloadResult
    {
        /// <summary>
        /// Keeps the array reference as given, so later changes to that array show through
        /// FileData.
        /// </summary>
        public FileDownloadResult(string fileName, byte[] fileData)
        {
            FileName = fileName;
            FileData = fileData;
        }

        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the file data as bytes.
        /// </summary>
        public byte[] FileData { get; set; }
    }
}

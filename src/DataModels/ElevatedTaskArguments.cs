/*
 * Holds the arguments for an elevated task; every property starts null, including the nullable
 * ParentProcessId.
 */
namespace ZalroRia.DataModels
{
    public class ElevatedTaskArguments
    {
        public string TaskData { get; set; } = null;
        public string Feature { get; set; } = null;
        public string AuthToken { get; set; } = null;
        public int? ParentProcessId { get; set; } = null;
    }
}

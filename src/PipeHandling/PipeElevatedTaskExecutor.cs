using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.DataModels;
using Newtonsoft.Json;

namespace ZalroRia.PipeHandling
{
    /// <summary>
    /// Starts an elevated process and waits for its pipe access response.
    /// </summary>
    public class PipeElevatedTaskExecutor
    {
        /// <summary>
        /// Requests elevated access for a folder path.
        /// </summary>
        /// <param name="folderPath">Folder path to grant access for.</param>
        /// <returns>True when the elevated process reports success.</returns>
        public static async Task<bool> ExecuteElevatedTaskForAccessAsync(string folderPath)
        {
            // The "runas" verb requires UseShellExecute; it starts this same executable elevated.
            var startInfo = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath,
                Arguments = BuildArguments(folderPath),
                Verb = "runas",
                UseShellExecute = true
            };

            try
            {
                // Process.Start can return null, or throw if the user declines elevation; both
                // cases end in false.
                var process = Process.Start(startInfo);
                if (process != null)
                {
                    using var pipeClient = new NamedPipeClientStream(
                        ".", 
                        "BackupToolPipe", 
                        PipeDirection.InOut, 
                        PipeOptions.None);

                    // Connects with no timeout, but gives up if the elevated process exits before
                    // it opens the pipe.
                    using var cts = new CancellationTokenSource();
                    var connectTask = pipeClient.ConnectAsync(cts.Token);
                    var exitTask = process.WaitForExitAsync(cts.Token);
                    if (await Task.WhenAny(connectTask, exitTask) != connectTask)
                    {
                        cts.Cancel();
                        return false;
                    }

                    cts.Cancel();
                    await connectTask;

                    using var reader = new StreamReader(pipeClient);
                    var response = await reader.ReadLineAsync();
                    // Anything other than the exact line "Success", including end of stream
                    // (null), counts as failure.
                    return response == "Success";
                }

                return false;
            }
            catch
            {
                Console.WriteLine("Error in named pipe client");
                return false;
            }
        }

        /// <summary>
        /// The single command-line argument of the elevated helper: Base64 of the JSON
        /// ElevatedTaskArguments that App reads.
        /// </summary>
        internal static string BuildArguments(string folderPath)
        {
            var args = new ElevatedTaskArguments
            {
                TaskData = folderPath,
                Feature = "backupTool"
            };

            var json = JsonConvert.SerializeObject(args);
            // Base64 keeps the JSON as one command-line argument with no quoting or escaping
            // needed.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.DataModels;
using ZalroRia.PipeHandling.Security;
using ZalroRia.PipeHandling.Wizard;
using ZalroRia.Utils;

namespace ZalroRia.Wizard.FinishTasks
{
    /// <summary>
    /// Handles incoming task requests to be executed at an elevated security level.
    /// </summary>
    public class ElevatedTaskHandler
    {
        /// <summary>
        /// Decodes the startup arguments and executes the requested tasks through the pipe client.
        /// </summary>
        /// <param name="startupArgs">Input arguments provided at startup of the recorder toolbox.</param>
        public async Task HandleElevatedTasksAsync(string[] startupArgs)
        {
            // The helper needs an encoded payload as its first argument; without one it logs and
            // returns.
            if (startupArgs == null || startupArgs.Length == 0)
            {
                Log.Error("ElevatedTaskHandler: No arguments provided");
                return;
            }

            try
            {
                // Parse the base64 payload into structured data
                string base64Payload = startupArgs[0];
                // The first argument is Base64 of UTF-8 JSON. Bad Base64 or JSON throws and
                // reaches the catch below.
                ElevatedTaskArguments taskArgs = JsonSerializer.Deserialize<ElevatedTaskArguments>(Encoding.UTF8.GetString(Convert.FromBase64String(base64Payload)))!;

                // Validate mandatory authentication property
                if (string.IsNullOrEmpty(taskArgs.AuthToken))
                {
                    // Without a token the pipe call is never made, so no task runs.
                    Log.Error("ElevatedTaskHandler: No authentication token provided");
                    return;
                }

                // Decode the requested task identifiers
                List<string> requestedTasks = DeserializeTaskIdentifiers(taskArgs.TaskData);

                // Create the authentication service used by the pipe client
                var authService = new PipeAuthenticationService();

                // Connect to the pipe and execute the requested tasks
                using (var pipeClientService = new WizardPipeClientService(authService, taskArgs.ParentProcessId))
                {
                    // The token and task list are sent to the pipe service tied to the parent
                    // process id; the client is disposed once the tasks are done.
                    await pipeClientService.ExecuteTasksAsync(taskArgs.AuthToken, requestedTasks, CancellationToken.None);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error($"ElevatedTaskHandler error: {ex.GetType().Name}: {ex.Message}");
                // The exception type and message are logged first, so the cause is recorded even
                // though the rethrow ends the helper.
                throw; // Re-throw so the error propagates and the app fails loudly
            }
        }

        /// <summary>
        /// Converts a base64-encoded JSON string containing serialized task identifiers into a list of strings.
        /// </summary>
        /// <param name="base64EncodedTasks">Base64-encoded JSON string containing serialized task identifiers.</param>
        internal static List<string> DeserializeTaskIdentifiers(string base64EncodedTasks)
        {
            // TaskData is a second, separate layer of Base64 JSON, a string array, nested inside
            // the outer payload.
            string serializedTasks = Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodedTasks));
            return JsonSerializer.Deserialize<List<string>>(serializedTasks)!;
        }
    }
}

/*
 * Builds a diagnostic zip report for the machine. GenerateReport picks a unique output path, has
 * WriteReportContent write the system sections to a temporary text file, and then streams that
 * file into the archive along with local log files and, when asked, a log bundle fetched from the
 * switch. The temporary file is always removed, and a partly written archive is removed on failure
 * or cancellation. The default archive name carries the machine serial number, which comes from
 * the first of several WMI sources that gives a value not in InvalidSerialNumbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Text;
using System.Threading;
using ZalroRia.DataModels;
using ZalroRia.Support;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;

namespace ZalroRia.Utils;

public class ServerReportManager
{
    /// <summary>
    /// Placeholder values that firmware reports in place of a real serial. Lookups trim first and
    /// ignore case, so " to be filled by o.e.m. " is rejected as well.
    /// </summary>
    private static readonly HashSet<string> InvalidSerialNumbers = new(StringComparer.OrdinalIgnoreCase)
    {
        "0",
        "Default string",
        "None",
        "Not Applicable",
        "Not Available",
        "System Serial Number",
        "To be filled by O.E.M.",
        "To be filled by OEM",
        "Unknown"
    };

    public string GatherAndZipInformation(
        SystemReportRequest? request = null,
        SwitchMonitor? switchMonitor = null,
        ApiCommandExecutor? apiCommandExecutor = null,
        TokenManager? tokenManager = null,
        CancellationToken cancellationToken = default)
    {
        // Returns only the archive path and drops the flag that says whether switch logs made it
        // in.
        return GenerateReport(
            request,
            switchMonitor,
            apiCommandExecutor,
            tokenManager,
            cancellationToken).FilePath;
    }

    public SystemReportResult GenerateReport(
        SystemReportRequest? request = null,
        SwitchMonitor? switchMonitor = null,
        ApiCommandExecutor? apiCommandExecutor = null,
        TokenManager? tokenManager = null,
        CancellationToken cancellationToken = default)
    {
        // tempFile and outputPath stay visible to the finally block, so it can clean up whichever
        // of them exists when an exception or cancellation stops the method.
        string? tempFile = null;
        string? outputPath = null;
        // Becomes true only once this call has created the output file, so cleanup never deletes a
        // file that was already there and made FileMode.CreateNew fail.
        bool publishedOutput = false;
        bool switchLogsIncluded = false;

        try
        {
            // Local time, with hyphens between hour, minute and second because ':' is not allowed
            // in Windows file names.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HH-mm-ss");
            // A GUID-named temporary file keeps concurrent reports apart, and it means the archive
            // only ever gets a text file that was fully written.
            tempFile = Path.Combine(Path.GetTempPath(), $"SystemInformation_{Guid.NewGuid():N}.txt");

            string documentsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // An optional log under the common application data folder. It is copied in only if it
            // exists.
            string guidFilePath = Path.Combine(
                programData,
                "Telvonex Communications",
                "TELVONEX Wim Config Utility",
                "Logs",
                "Log.txt");

            // With no requested name the default is NVRSystemReport_<serial>_<timestamp>.zip. A
            // requested name is cleaned and gets .zip added, so "my:report" becomes
            // "my_report.zip".
            string defaultFileName = string.IsNullOrWhiteSpace(request?.FileName)
                ? CreateDefaultReportFileName(timestamp, GetNvrSerialNumber())
                : EnsureZipExtension(SanitizeFileName(request.FileName));
            outputPath = string.IsNullOrWhiteSpace(request?.FolderPath)
                ? Path.Combine(documentsDirectory, defaultFileName)
                : Path.Combine(request.FolderPath, defaultFileName);

            // Adds a " (n)" suffix when the file already exists, so an earlier report is never
            // overwritten.
            outputPath = MakeUniquePath(outputPath);

            // The path always ends in a file name, so the directory part is not null. Missing
            // folders are created, which lets a caller pick a new folder.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

            cancellationToken.ThrowIfCancellationRequested();
            // The writer is disposed before zipping, which flushes the text and releases the file
            // so CreateEntryFromFile can read it.
            using (var writer = new StreamWriter(tempFile))
            {
                WriteReportContent(writer, cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // CreateNew throws if a file has appeared at the path since MakeUniquePath checked it.
            // In that case publishedOutput stays false and the other file is left alone.
            using (var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                publishedOutput = true;
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(tempFile, "SystemInformation.txt");
                    AddArtLogsToArchive(zip, Log.LogDirectory);
                    AddLegacyArtLogToArchive(zip, documentsDirectory);

                    if (File.Exists(guidFilePath))
                    {
                        zip.CreateEntryFromFile(guidFilePath, "TELVONEXWimConfigUtility.txt");
                    }

                    // Switch logs need an explicit request and all three collaborators. If any is
                    // missing, the report is built without them and the result flag stays false.
                    if (request?.IncludeSwitchLogs == true
                        && switchMonitor != null
                        && apiCommandExecutor != null
                        && tokenManager != null)
                    {
                        switchLogsIncluded = AddSwitchLogsToArchive(
                            zip,
                            switchMonitor,
                            apiCommandExecutor,
                            tokenManager,
                            cancellationToken);
                    }
                }
            }

            // A cancellation that arrives after the archive is finished still discards it.
            // outputPath is non-null at this point, so the finally block deletes the file.
            cancellationToken.ThrowIfCancellationRequested();

            var outputToReturn = outputPath;
            // Clearing outputPath marks success, so the finally block keeps the finished archive.
            outputPath = null;
            return new SystemReportResult(outputToReturn, switchLogsIncluded);
        }
        finally
        {
            TryDeleteFile(tempFile);
            if (publishedOutput && outputPath != null)
            {
                TryDeleteFile(outputPath);
            }
        }
    }

    /// <summary>
    /// Writes each section in order. A failing section is logged and rethrown, which aborts the
    /// whole report before any archive exists. Cancellation is checked only between sections, so a
    /// slow query runs to the end first.
    /// </summary>
    protected virtual void WriteReportContent(StreamWriter writer, CancellationToken cancellationToken)
    {
        // Each gatherer is a delegate, so the data is collected only when its turn comes and the
        // Stopwatch times just that section. A null result, as GetImageVersionFromRegistry gives
        // when its key is missing, produces a header with a blank body.
        var sections = new (string Header, Func<string> Gather)[]
        {
            ("General Information:", () => $"Date and Time: {DateTime.Now}\n" +
                                           $"Computer Name: {Environment.MachineName}\n" +
                                           $"System Uptime: {GetSystemUpTime()}"),
            ("Windows Build Information:", GetWindowsBuildInfo),
            ("Image Version:", GetImageVersionFromRegistry),
            ("BIOS Information:", GetBiosInformation),
            ("Network Configuration:", GetNetworkIpSettings),
            ("Installed Windows Updates:", GetInstalledWindowsUpdates),
            ("Installed Software:", GetInstalledPrograms)
        };

        foreach (var section in sections)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var timer = Stopwatch.StartNew();
            Log.Debug($"SystemReport: Collecting section '{section.Header}'.");

            try
            {
                WriteOutputSection(writer, section.Header, section.Gather());

                Log.Debug(
                    $"SystemReport: Section '{section.Header}' completed in " +
                    $"{timer.Elapsed.TotalSeconds:F1} seconds.");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Log.Error($"SystemReport: Section '{section.Header}' failed.\n{exception}");
                throw;
            }
        }
    }

    /// <summary>
    /// Errors are only logged and never thrown, so the cleanup in GenerateReport's finally block
    /// cannot hide the exception that caused it.
    /// </summary>
    private static void TryDeleteFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            Log.Warn($"SystemReport: Could not delete an intermediate report file ({exception.GetType().Name}).");
        }
    }

    internal static string CreateDefaultReportFileName(string timestamp, string serialNumber)
    {
        return CreateDefaultReportBaseName(timestamp, serialNumber) + ".zip";
    }

    internal static string CreateDefaultReportBaseName(string timestamp, string serialNumber)
    {
        // A null or placeholder serial becomes "UnknownSerial", so GetNvrSerialNumber returning
        // null still yields a valid file name.
        var safeSerialNumber = IsValidSerialNumber(serialNumber)
            ? SanitizeFileName(serialNumber.Trim())
            : "UnknownSerial";

        return "NVRSystemReport_" + safeSerialNumber + "_" + timestamp;
    }

    internal static string? GetNvrSerialNumber()
    {
        // The four WMI classes are tried in order. The first that has a row with a usable value
        // wins, and each lookup returns null on failure or no match, so ?? moves on to the next
        // source.
        var serialNumber = GetFirstValidWmiValue(
                               "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct",
                               "IdentifyingNumber")
                           ?? GetFirstValidWmiValue(
                               "SELECT SerialNumber FROM Win32_BIOS",
                               "SerialNumber")
                           ?? GetFirstValidWmiValue(
                               "SELECT SerialNumber FROM Win32_BaseBoard",
                               "SerialNumber")
                           ?? GetFirstValidWmiValue(
                               "SELECT SerialNumber FROM Win32_SystemEnclosure",
                               "SerialNumber");

        // The prefix is forced onto the serial. With a prefix "AB", both "ab123" and "123" become
        // "AB123".
        return NormalizeSerialNumber(serialNumber, NvrModel.SerialNumberPrefix);
    }

    internal static string? NormalizeSerialNumber(string? serialNumber, string prefix)
    {
        if (!IsValidSerialNumber(serialNumber))
        {
            return null;
        }

        serialNumber = serialNumber!.Trim();

        if (string.IsNullOrEmpty(prefix))
        {
            return serialNumber;
        }

        // A prefix that is already there, in any case, is replaced with the exact prefix text
        // rather than added a second time.
        return serialNumber.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? prefix + serialNumber.Substring(prefix.Length)
            : prefix + serialNumber;
    }

    /// <summary>
    /// Returns the first trimmed, valid value across all rows. Any WMI failure, such as an
    /// unsupported class or denied access, gives null, so the caller can try the next source.
    /// </summary>
    private static string? GetFirstValidWmiValue(string query, string propertyName)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();

            foreach (ManagementObject result in results)
            {
                var value = result[propertyName]?.ToString()?.Trim();
                if (IsValidSerialNumber(value))
                {
                    return value;
                }
            }
        }
        catch (Exception)
        {
            return null;
        }

        return null;
    }

    internal static bool IsValidSerialNumber(string? serialNumber)
    {
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return false;
        }

        return !InvalidSerialNumbers.Contains(serialNumber.Trim());
    }

    /// <summary>
    /// Each top-level *.log file becomes a zip entry under its own name. A file that cannot be read
    /// is skipped, and so is a directory that cannot be listed, so logs never stop the report.
    /// </summary>
    internal static void AddArtLogsToArchive(ZipArchive zip, string? logDirectory)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(logDirectory) || !Directory.Exists(logDirectory))
            {
                return;
            }

            foreach (var logPath in Directory.GetFiles(logDirectory, "*.log"))
            {
                try
                {
                    // Sharing ReadWrite and Delete lets the file be read while a logger still has
                    // it open for writing or rotation.
                    using var input = new FileStream(
                        logPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    using var output = zip.CreateEntry(Path.GetFileName(logPath)).Open();
                    input.CopyTo(output);
                }
                catch (Exception exception)
                {
                    Log.Warn($"SystemReport: Skipped an unavailable ART log ({exception.GetType().Name}).");
                }
            }
        }
        catch (Exception exception)
        {
            Log.Warn($"SystemReport: Could not enumerate ART logs ({exception.GetType().Name}).");
        }
    }

    /// <summary>
    /// Only I/O and access errors are absorbed here. Any other exception propagates and aborts
    /// GenerateReport.
    /// </summary>
    internal static void AddLegacyArtLogToArchive(ZipArchive zip, string documentsDirectory)
    {
        var legacyPath = Path.Combine(documentsDirectory, "ZalroRia.log");

        try
        {
            if (File.Exists(legacyPath))
            {
                zip.CreateEntryFromFile(legacyPath, "ZalroRia_old.log");
            }
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            Log.Warn(
                $"SystemReport: Could not include the legacy ART log ({exception.GetType().Name}).");
        }
    }

    /// <summary>
    /// Returns true only if a log bundle was written into the archive. An offline switch, a missing
    /// token or an unknown endpoint each give false with a warning, before any request is sent.
    /// </summary>
    private static bool AddSwitchLogsToArchive(
        ZipArchive zip,
        SwitchMonitor switchMonitor,
        ApiCommandExecutor apiCommandExecutor,
        TokenManager tokenManager,
        CancellationToken cancellationToken)
    {
        if (!switchMonitor.IsOnline)
        {
            Log.Warn("SystemReport: Switch logs unavailable because the switch is offline.");
            return false;
        }

        var authToken = tokenManager.GetTokenAsStringTransient();
        if (string.IsNullOrWhiteSpace(authToken))
        {
            Log.Warn("SystemReport: Switch logs unavailable because there is no authenticated session.");
            return false;
        }

        var ipAddress = switchMonitor.GetIpAddress();
        var protocol = switchMonitor.GetProtocol();
        if (string.IsNullOrWhiteSpace(ipAddress) || string.IsNullOrWhiteSpace(protocol))
        {
            Log.Warn("SystemReport: Switch logs unavailable because the switch endpoint is unknown.");
            return false;
        }

        string? switchSerial = null;
        try
        {
            var serialCommand = new GetSerialNumberCommand(ipAddress, protocol, authToken);
            // Blocks on the async command. GetAwaiter().GetResult() rethrows the original
            // exception, not an AggregateException, so the catch clauses below see the real type.
            var serialResult = apiCommandExecutor
                .ExecuteCommandAsync<SerialNumberInfo[]>(serialCommand, cancellationToken)
                .GetAwaiter()
                .GetResult();
            // Stops here even if the command finished despite cancellation, so the next request is
            // not sent.
            cancellationToken.ThrowIfCancellationRequested();
            // Only the first returned record is used. An empty or null array leaves the serial
            // null, which selects the generic entry name.
            switchSerial = serialResult?.Length > 0 ? serialResult[0]?.SerialNumber : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation must reach GenerateReport so that it deletes the partial archive. The
            // general catch below would otherwise swallow it.
            throw;
        }
        catch (Exception exception)
        {
            // A missing serial is not fatal. The bundle is still fetched and is stored as
            // switch_logs.txt.
            Log.Warn($"SystemReport: Could not resolve the switch serial; using a generic archive entry ({exception.GetType().Name}).");
            switchSerial = null;
        }

        try
        {
            var command = new GetLogsCommand(ipAddress, protocol, authToken);
            var result = apiCommandExecutor
                .ExecuteCommandAsync<FileDownloadResult>(command, cancellationToken)
                .GetAwaiter()
                .GetResult();
            cancellationToken.ThrowIfCancellationRequested();

            if (result?.FileData == null)
            {
                Log.Warn("SystemReport: Switch log request returned no bundle.");
                return false;
            }

            // For example, serial "ABC" gives "switch_logs_ABC.txt".
            var entryName = string.IsNullOrWhiteSpace(switchSerial)
                ? "switch_logs.txt"
                : $"switch_logs_{switchSerial}.txt";

            using var entry = zip.CreateEntry(entryName).Open();
            entry.Write(result.FileData, 0, result.FileData.Length);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Log.Warn($"SystemReport: Could not include the switch log bundle ({exception.GetType().Name}).");
            return false;
        }
    }

    /// <summary>
    /// Tries "name (1).ext", "name (2).ext" and so on until one does not exist. For example,
    /// Report.zip is taken, then Report (1).zip.
    /// </summary>
    private static string MakeUniquePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        string directory = Path.GetDirectoryName(path);
        string nameWithoutExtension = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);

        int i = 1;
        while (true)
        {
            string candidate = Path.Combine(directory, $"{nameWithoutExtension} ({i}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }

            i++;
        }
    }

    private static string SanitizeFileName(string fileName)
    {
        // Each character that is invalid in a file name becomes '_'. A name that ends up empty or
        // blank falls back to "SystemInfoOutput".
        string invalid = new string(Path.GetInvalidFileNameChars());
        foreach (char c in invalid)
        {
            fileName = fileName.Replace(c, '_');
        }

        return string.IsNullOrWhiteSpace(fileName) ? "SystemInfoOutput" : fileName.Trim();
    }

    internal static string EnsureZipExtension(string fileName)
    {
        // The check ignores case, so "x.ZIP" is kept as it is and "x" becomes "x.zip".
        return fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            ? fileName
            : fileName + ".zip";
    }

    private static void WriteOutputSection(StreamWriter writer, string header, string content)
    {
        writer.WriteLine(new string('-', 40));
        writer.WriteLine(header);
        writer.WriteLine(new string('-', 40));
        writer.WriteLine(content);
        writer.WriteLine();
    }

    private static string GetSystemUpTime()
    {
        // The first NextValue call only primes the counter and can report 0, so the value shown
        // comes from the second read. For example, 90061 seconds prints as "1.01:01:01".
        using var sysUpTime = new PerformanceCounter("System", "System Up Time");
        sysUpTime.NextValue(); // pre-read
        var timeSpan = TimeSpan.FromSeconds(sysUpTime.NextValue()); // actual
        return timeSpan.ToString();
    }

    private static string GetWindowsBuildInfo()
    {
        var sb = new StringBuilder();
        // Each registry value that is missing shows the "Not found" default in its place within
        // the version line.
        var buildNumber = RegistryUtils.GetLocalMachineString("CurrentBuildNumber", "Not found", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var revisionNumber = RegistryUtils.GetLocalMachineString("UBR", "Not found", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var version = RegistryUtils.GetLocalMachineString("DisplayVersion", "Not found", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        sb.AppendLine($"Version: {version} (OS Build: {buildNumber}.{revisionNumber})");
        return sb.ToString();
    }

    private static string? GetImageVersionFromRegistry()
    {
        var sb = new StringBuilder();
        // If the key is absent the method returns null rather than an empty string, and the
        // section body is then blank.
        using var baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Telvonex Communications\TELVONEX S-Series");
        if (baseKey == null)
            return null;

        var valueNames = baseKey.GetValueNames();

        // Lists every value under the key as "name: value", skipping empty results.
        foreach (var valueName in valueNames)
        {
            var value = RegistryUtils.GetLocalMachineString(valueName, "Not found", @"SOFTWARE\Telvonex Communications\TELVONEX S-Series");
            if (!string.IsNullOrEmpty(value))
            {
                sb.AppendLine($"{valueName}: {value}");
            }
        }

        return sb.ToString();
    }

    private static string GetBiosInformation()
    {
        var sb = new StringBuilder();
        var result = CommonUtils.PerformWmiQuery("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
        if (result != null)
        {
            // Writes one block per returned row, and each block fetches the OEM string again.
            foreach (ManagementObject mWmi in result)
            {
                sb.AppendLine($"Manufacturer: {mWmi["Manufacturer"]}");
                sb.AppendLine($"Model: {mWmi["Model"]}");
                sb.AppendLine("OEMStringArray: " + SystemInfoUtils.ExtractOemString());
            }
        }

        return sb.ToString();
    }

    private static string GetNetworkIpSettings()
    {
        var sb = new StringBuilder();

        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only interfaces that are up are listed. Each one gets its IPv4 and IPv6 unicast
            // addresses and then its gateways, followed by a blank line.
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                continue;

            sb.AppendLine($"Interface: {nic.Description}");

            var ipProperties = nic.GetIPProperties();
            foreach (var addr in ipProperties.UnicastAddresses)
            {
                if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    sb.AppendLine($"IP Address: {addr.Address}");
                    sb.AppendLine($"Subnet mask: {addr.IPv4Mask}");
                }
            }

            foreach (var gatewayAddr in ipProperties.GatewayAddresses)
            {
                sb.AppendLine($"Gateway: {gatewayAddr.Address}");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static string GetInstalledWindowsUpdates()
    {
        var sb = new StringBuilder();
        var collection = CommonUtils.PerformWmiQuery("SELECT * FROM Win32_QuickFixEngineering");
        if (collection != null)
        {
            foreach (ManagementObject mWmi in collection)
            {
                // Missing properties print placeholders, so each hotfix still takes exactly one
                // line.
                var hotFixId = mWmi["HotFixID"]?.ToString() ?? "N/A";
                var description = mWmi["Description"]?.ToString() ?? "No Description";
                var installedOn = mWmi["InstalledOn"]?.ToString() ?? "Unknown Date";

                sb.AppendLine($"{hotFixId} - {description} - Installed on:{installedOn}");
            }
        }

        return sb.ToString();
    }

    private static string GetInstalledPrograms()
    {
        var sb = new StringBuilder();
        // Win32_Product lists only Windows Installer products, one "Name- Version" line per row.
        var coll = CommonUtils.PerformWmiQuery("SELECT * FROM Win32_Product");
        if (coll != null)
        {
            foreach (ManagementObject mWmi in coll)
            {
                sb.AppendLine($"{mWmi["Name"]}- Version: {mWmi["Version"]}");
            }
        }

        return sb.ToString();
    }
}

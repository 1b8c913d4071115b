/*
 * Declares report generation from a SystemReportRequest, serial-number lookup, a running flag with
 * StateChanged, and ReportPreparationPhase values starting at None.
 */
using System;
using System.Threading.Tasks;

namespace ZalroRia.Support
{
  public enum ReportPreparationPhase
  {
    None,
    Authenticating,
    ResolvingName,
    Generating,
    GeneratingWithSwitchLogs
  }

  public interface ISystemReportService
  {
    bool IsRunning { get; }

    event EventHandler StateChanged;

    Task<string> ResolveSerialNumberAsync();

    Task<SystemReportResult> GenerateAsync(SystemReportRequest request);
  }
}

/*
 * Holds the report panel's values as observable properties; the generated setters raise
 * PropertyChanged, which SystemReportSessionCoordinator watches for PreparationPhase changes to
 * clear IncludeSwitchLogs.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalroRia.Support;

/// <summary>
/// Retains Support's visible report-preparation state across page navigation.
/// </summary>
public partial class SystemReportUiState : ObservableObject
{
	[ObservableProperty]
	public partial bool IsReportExpanded { get; set; }

	[ObservableProperty]
	public partial bool IncludeSwitchLogs { get; set; }

	[ObservableProperty]
	public partial string ReportFileName { get; set; }

	[ObservableProperty]
	public partial bool IsReportFileNameAutomatic { get; set; }

	[ObservableProperty]
	public partial ReportPreparationPhase PreparationPhase { get; set; }
}

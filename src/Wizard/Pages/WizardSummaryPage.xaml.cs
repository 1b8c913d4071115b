/*
 * Shows one SummaryContentData row per wizard task and updates each row's task state as results
 * arrive. Rows are matched to results by task Title, so only the first row with a given title
 * receives an update.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalroRia.DataModels;
using ZalroRia.Wizard.FinishTasks;
using ZalroRia.Wizard.Interfaces;

namespace ZalroRia.Wizard.Pages
{
    public partial class WizardSummaryPage : Page
    {
        private readonly ZalroRia.DataModels.Translations translation = Configuration.AppInfo.Translation;

        public WizardSummaryPage()
        {
            this.InitializeComponent();
            SummaryHeader.Text = translation.Wizard.SummaryHeader;
        }

        public WizardSummaryPage(IEnumerable<IWizardTask> tasks) : this()
        {
            LoadTasks(tasks);
        }

        public void LoadTasks(IEnumerable<IWizardTask> tasks)
        {
            // Clearing first lets LoadTasks be called again with a new list without leaving stale
            // rows.
            SummaryStackPanel.Children.Clear();
            foreach (IWizardTask task in tasks)
            {
                var newTask = new SummaryContentData
                {
                    Task = task,
                    Tag = task.TaskType
                };
                SummaryStackPanel.Children.Add(newTask);
            }
        }

        public void HandleTaskResultsReceived(List<IdentifiedWizardTaskState> taskResults)
        {
            foreach (var result in taskResults)
            {
                // Each lookup and update runs synchronously on the UI dispatcher, because the
                // panel's children belong to the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Relies on each row's DataContext being its IWizardTask.
                    var controlToUpdate = SummaryStackPanel.Children.OfType<SummaryContentData>()
                                                                    .FirstOrDefault(control => ((IWizardTask)control.DataContext).Title == result.Title);
                    // A task already marked Skipped keeps that state, and results whose title has
                    // no row are ignored.
                    if (controlToUpdate != null && controlToUpdate.Task.State != TaskState.Skipped)
                    {
                        controlToUpdate.Task.UpdateState(result.State);
                    }
                });
            }
        }

        public void UpdateUIWithSortedTasks(List<IWizardTask> tasks)
        {
            foreach (var task in tasks)
            {
                // Unlike HandleTaskResultsReceived, this neither dispatches nor protects Skipped
                // tasks, so it must be called on the UI thread and it overwrites any state.
                var controlToUpdate = SummaryStackPanel.Children.OfType<SummaryContentData>()
                                                        .FirstOrDefault(control => ((IWizardTask)control.DataContext).Title == task.Title);

                controlToUpdate?.Task.UpdateState(task.State);
            }
        }
    }
}

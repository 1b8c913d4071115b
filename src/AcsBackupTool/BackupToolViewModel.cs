/*
 * Holds the bindable state for the backup page: progress status, copy progress, selected file name
 * and destination path. Each raises PropertyChanged only when its value actually changes. Setting
 * a non-null SelectedFileName also stores that file's full path under
 * BackupToolVariables.BackupDir and runs the action given to BindCopyFileActions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZalroRia.AcsBackupTool.Models;

namespace ZalroRia.AcsBackupTool
{
    public class BackupToolViewModel : INotifyPropertyChanged
    {
        private string _selectedFileName;
        private string _destinationFilePath;
        private BackupStatus _progressStatus;
        private double _copyProgress;
        /// <summary>
        /// Null until BindCopyFileActions runs; the null-conditional call in SetProperty skips it
        /// until then.
        /// </summary>
        private Action _onSelectDestinationPath;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<string> FileNames { get; } = new ObservableCollection<string>();

        public BackupToolViewModel()
        {
        }
        public void BindCopyFileActions(Action onSelectDestinationPath)
        {
            _onSelectDestinationPath = onSelectDestinationPath;
        }

        public BackupStatus ProgressStatus
        {
            get => _progressStatus;
            set
            {
                if (_progressStatus != value)
                {
                    _progressStatus = value;
                    OnPropertyChanged(nameof(ProgressStatus));
                }
            }
        }
        public double CopyProgress
        {
            get => _copyProgress;
            set
            {
                if (_copyProgress != value)
                {
                    _copyProgress = value;
                    OnPropertyChanged(nameof(CopyProgress));
                }
            }
        }

        public string SelectedFileName
        {
            get => _selectedFileName;
            set => SetProperty(ref _selectedFileName, value);
        }

        public string DestinationFilePath
        {
            get => _destinationFilePath;
            set => SetProperty(ref _destinationFilePath, value);
        }

        private void SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // Default equality compares strings by value, so assigning an equal string raises no
            // event and triggers no action.
            if (!EqualityComparer<T>.Default.Equals(storage, value))
            {
                storage = value;
                OnPropertyChanged(propertyName);

                // Only SelectedFileName triggers this. For example, with BackupDir "D:\b" and the
                // name "x.zip", the stored path is "D:\b\x.zip"; an empty BackupDir leaves just
                // "x.zip".
                if (propertyName == nameof(SelectedFileName) && SelectedFileName != null)
                {
                    BackupToolVariables.SelectedAcsFileToCopy = System.IO.Path.Combine(BackupToolVariables.BackupDir, SelectedFileName);
                    _onSelectDestinationPath?.Invoke();
                }

            }

        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

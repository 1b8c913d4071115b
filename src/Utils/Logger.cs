/*
 * Appends timestamped lines to log.txt in the local application data folder, opening and closing
 * the file for each message; write failures appear in a message box rather than being thrown.
 */
using ZalroRia.AcsBackupTool;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using System;
using System.IO;
using System.Windows;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Represents a utility class for logging messages and exceptions.
    /// </summary>
    public static class Logger
    {
        private static readonly Translations translation = AppInfo.Translation;
        private static readonly string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "log.txt");

        public static void Log(string message)
        {
            try
            {
                using (StreamWriter writer = File.AppendText(logFilePath))
                {
                    // DateTime.Now gives local time, formatted with the current culture.
                    writer.WriteLine($"{DateTime.Now}: {message}");
                }
            }
            catch (Exception ex)
            {
                UIManager.MessageBox("Failed to write to log file. Error: " + ex.Message, translation.Common.Information, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Information, false, false);
            }
        }

        public static void LogBackupToolState(CopyBackupFile copyBackupFile)
        {
        }
    }
}

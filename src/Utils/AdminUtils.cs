using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;

namespace ZalroRia.Utils
{
    public static class AdminUtils
    {
        private static readonly Translations translation = ZalroRia.Configuration.AppInfo.Translation;
        /// <summary>
        /// Determines whether the application is running with administrative privileges.
        /// </summary>
        /// <returns>
        /// True if the application is running as an administrator; otherwise, false.
        /// </returns>
        public static bool IsAppRunningAsAdministrator()
        {
            // Checks the token of the running process, so this is false for an admin-group user
            // until the process is elevated.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Verifies if the current user is part of the 'Administrators' group.
        /// </summary>
        /// <returns>True if the user is in the admin group, otherwise false.</returns>
        public static bool IsUserAdminGroup()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            // Matches on claim values, so group membership counts even when the process is not
            // elevated.
            var adminGroupClaim = principal.Claims.FirstOrDefault(c => c.Value == "S-1-5-32-544");
            return adminGroupClaim != null;
        }

        /// <summary>
        /// Starts the application again with elevated privileges and shuts down the current instance.
        /// Launching the child on a background thread avoids blocking the WPF UI thread during the UAC handshake.
        /// </summary>
        public static void RunAsAdministratorAndRestart()
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = Environment.ProcessPath!,
                Verb = "runas",
                UseShellExecute = true
            };

            // Start the child process on a background thread to keep the UI thread responsive
            // during the UAC handshake.
            try
            {
                // A denied UAC prompt is handled inside this thread, since the surrounding try
                // does not see exceptions thrown here.
                var launchThread = new Thread(() =>
                {
                    try
                    {
                        System.Diagnostics.Process.Start(startInfo);
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // UIManager.MessageBox shows the box on the UI thread itself.
                        UIManager.MessageBox(
                            "Administrator access was denied. The application will continue without elevated privileges.",
                            translation.Common.Information,
                            MessageBoxButton.OK,
                            ZalroRia.Controls.CustomMessageBoxWindow.MessageBoxIcon.Information);
                        return;
                    }

                    // Shut down the current instance on the UI thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
                });
                launchThread.Start();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                UIManager.MessageBox(
                    "Administrator access was denied. The application will continue without elevated privileges.",
                    translation.Common.Information,
                    MessageBoxButton.OK,
                    ZalroRia.Controls.CustomMessageBoxWindow.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Grants the current user full access to the specified folder by modifying its access control list (ACL).
        /// Uses FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
        /// PropagationFlags.None, AccessControlType.Allow. Errors are reported in a message box.
        /// </summary>
        /// <param name="folderPath">The full path to the folder where access should be granted.</param>
        public static void GrantFolderAccess(string folderPath)
        {
            try
            {
                // An empty path or a missing folder returns silently, with no message box.
                if (string.IsNullOrEmpty(folderPath)) return;

                System.IO.DirectoryInfo folderInfo = new System.IO.DirectoryInfo(folderPath);
                if (!folderInfo.Exists) return; // Folder doesn't exist, nothing to grant access to

                System.Security.AccessControl.DirectorySecurity directoryAcl = folderInfo.GetAccessControl();

                // Obtain the SecurityIdentifier (SID) for the current user.
                // This is the unique identifier for the current user account.
                SecurityIdentifier currentUserSid = WindowsIdentity.GetCurrent().User!;

                // Check if the current user already has FullControl permissions to this folder
                // to avoid unnecessary ACL modification and potential errors.
                bool hasFullControl = false;
                foreach (System.Security.AccessControl.FileSystemAccessRule existingRule in directoryAcl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>())
                {
                    // Only rules for the user's own SID are considered, not group rules. HasFlag
                    // requires every FullControl bit.
                    if (existingRule.IdentityReference == currentUserSid && existingRule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.FullControl))
                    {
                        hasFullControl = true;
                        break; // Found existing FullControl rule, no need to add more.
                    }
                }

                if (hasFullControl) return; // Current user already has the desired access, no modification needed

                // Create the new access rule: Allow current user FullControl to the folder and all its contents (files and subfolders).
                System.Security.AccessControl.FileSystemAccessRule newAccessRule = new System.Security.AccessControl.FileSystemAccessRule(
                    currentUserSid,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow);

                // Add access rule to the ACL; stop if the modification did not succeed.
                bool modifyResult;
                // ModifyAccessRule with Add merges the new rule into any matching existing rule.
                if (!directoryAcl.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Add, newAccessRule, out modifyResult)) return;

                // Apply modified ACL back to the folder.
                folderInfo.SetAccessControl(directoryAcl);
            }
            catch (UnauthorizedAccessException ex)
            {
                UIManager.MessageBox("GrantFolderAccess: UnauthorizedAccessException - " + ex.Message, "", System.Windows.MessageBoxButton.OK, ZalroRia.Controls.CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
            }
            catch (Exception ex)
            {
                UIManager.MessageBox("GrantFolderAccess: Error - " + ex.Message, "", System.Windows.MessageBoxButton.OK, ZalroRia.Controls.CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
            }
        }

        /// <summary>
        /// Checks if the current user has full control access to a directory.
        /// </summary>
        /// <param name="directoryPath">The full path to the directory.</param>
        /// <returns>True if the user has full control; otherwise false.</returns>
        public static bool HasFullAccessToDirectory(string directoryPath)
        {
            try
            {
                var directory = new System.IO.DirectoryInfo(directoryPath);

                DirectorySecurity directorySecurity = directory.GetAccessControl();

                var accessRules = directorySecurity.GetAccessRules(
                    includeExplicit: true,
                    includeInherited: true,
                    targetType: typeof(SecurityIdentifier));

                var currentUserIdentity = WindowsIdentity.GetCurrent();

                foreach (FileSystemAccessRule rule in accessRules.OfType<FileSystemAccessRule>())
                {
                    // A rule applies when it names the user's SID or any of the user's groups.
                    if (currentUserIdentity.User!.Equals(rule.IdentityReference) ||
                        currentUserIdentity.Groups!.Contains(rule.IdentityReference))
                    {
                        // Rules without the complete FullControl bits are skipped. The first
                        // full-control rule, in the order GetAccessRules returns, decides the
                        // result.
                        if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                        {
                            if (rule.AccessControlType == AccessControlType.Deny)
                            {
                                return false;
                            }
                            if (rule.AccessControlType == AccessControlType.Allow)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Every failure, including a missing directory or denied ACL read, is reported as
                // no access.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

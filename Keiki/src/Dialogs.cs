/*
 * Shows the program's modal prompts and turns each answer into a small enum that the caller acts
 * on. Every method except PromptApplicationUpdate checks App.WindowsVersion. Unless it is
 * WindowsLegacy, the method uses TaskDialog with named buttons. On legacy Windows it uses
 * System.Windows.MessageBox, or the WinForms folder browser for folder picking. All texts come
 * from Properties.Resources. Most dialogs are owned by App.UsageWindow, the plugin dialogs take an
 * explicit owner, and ShowOK uses the application's main window. PromptApplicationUpdate chains
 * ApplicationUpdateDialog with opening the homepage.
 */
using System;
using WinForms = System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs;
using static Keiki.Compatibility;
using System.Security.Policy;

namespace Keiki
{
    /// <summary>
    /// Each dialog uses the native TaskDialog on newer Windows and a plain WPF MessageBox on
    /// legacy Windows. The MessageBox cannot name its buttons, so its text joins instruction and
    /// body and is worded for Yes, No and Cancel.
    /// </summary>
    public class Dialogs
    {
        /// <summary>
        /// Shows a single-button greeting and ignores the result, so the call only blocks until the
        /// user dismisses it.
        /// </summary>
        public static void WelcomeDialog()
        {
            var caption = Properties.Resources.ProgramName;
            var instruction = Properties.Resources.WelcomeDialogInstruction;
            var text = Properties.Resources.WelcomeDialogText;
            // Only the legacy branch uses this joined text, because TaskDialog receives
            // instruction and body as separate arguments.
            var windowstext = instruction + Environment.NewLine + Environment.NewLine + text;
            if(App.WindowsVersion != WindowsVersion.WindowsLegacy)
            {
                TaskDialog.ShowOK(
                    instruction,
                    text,
                    caption,
                    Properties.Resources.WelcomeDialogContinueButton,
                    TaskDialog.TaskDialogIcon.None,
                    App.UsageWindow);
            }
            else
            {
                System.Windows.MessageBox.Show(App.UsageWindow, windowstext, caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None, System.Windows.MessageBoxResult.No);
            }
        }

        public enum ExitDialogOptions { Hide, Exit, Cancel }
        /// <summary>
        /// Asks whether to hide the window, exit or do nothing. Both branches map Yes to Exit and
        /// No to Hide. Pressing Cancel or closing the dialog leaves the Cancel default in place.
        /// </summary>
        public static ExitDialogOptions ExitDialog()
        {
            string caption = Properties.Resources.ProgramName;
            string instruction = Properties.Resources.ExitDialogInstruction;
            string text = Properties.Resources.ExitDialogText;
            // The legacy body comes from its own resource rather than ExitDialogText, so both
            // texts must be updated together when the choices change.
            string windowstext = instruction + Environment.NewLine + Environment.NewLine + Properties.Resources.ExitDialogTextLegacy;
            var returnvalue = ExitDialogOptions.Cancel;
            if(App.WindowsVersion != WindowsVersion.WindowsLegacy)
            {
                // The hide button is passed in the No position and the exit button in the Yes
                // position, which is why No maps to Hide below.
                var result = TaskDialog.ShowNoYesCancel(
                    instruction,
                    text,
                    caption,
                    Properties.Resources.ExitDialogHideWindowButton,
                    Properties.Resources.ExitDialogExitButton,
                    null,
                    TaskDialog.TaskDialogIcon.None,
                    App.UsageWindow);
                if(result == TaskDialog.TaskDialogResult.Yes)
                {
                    returnvalue = ExitDialogOptions.Exit;
                }
                else if(result == TaskDialog.TaskDialogResult.No)
                {
                    returnvalue = ExitDialogOptions.Hide;
                }
            }
            else
            {
                // No is the default result here and maps to Hide, so pressing Enter on the legacy
                // box hides the window rather than exiting.
                var result = System.Windows.MessageBox.Show(App.UsageWindow, windowstext, caption, System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.None, System.Windows.MessageBoxResult.No);
                if(result == System.Windows.MessageBoxResult.Yes)
                {
                    returnvalue = ExitDialogOptions.Exit;
                }
                else if(result == System.Windows.MessageBoxResult.No)
                {
                    returnvalue = ExitDialogOptions.Hide;
                }
            }
            return returnvalue;
        }

        /// <summary>
        /// Lets the user pick a folder starting at path and returns the chosen folder. If the
        /// picker is cancelled, path comes back unchanged, so callers can assign the result without
        /// checking for cancellation. Neither picker is given an owner window.
        /// </summary>
        public static string ChangeLogsDirectoryDialog(string path)
        {
            string logfolder = path;

            var description = Properties.Resources.ChangeLogsDirectoryDialogTitle;
            if(App.WindowsVersion != WindowsVersion.WindowsLegacy)
            {
                // Folder-picker mode turns the common open dialog into a directory chooser. Both
                // InitialDirectory and DefaultDirectory are set so that it opens at path.
                var cofd = new CommonOpenFileDialog();
                cofd.IsFolderPicker = true;
                cofd.InitialDirectory = path;
                cofd.DefaultDirectory = path;
                cofd.Title = description;
                cofd.ShowHiddenItems = true;
                cofd.EnsurePathExists = true;
                var result = cofd.ShowDialog();
                if(result == CommonFileDialogResult.Ok)
                {
                    // In folder-picker mode, FileName holds the full path of the selected
                    // directory.
                    logfolder = cofd.FileName;
                }
            }
            else
            {
                var fbd = new WinForms.FolderBrowserDialog();
                fbd.Description = description;
                fbd.SelectedPath = path;
                fbd.ShowNewFolderButton = true;
                var result = fbd.ShowDialog();
                if(result == WinForms.DialogResult.OK)
                {
                    logfolder = fbd.SelectedPath;
                }
            }
            return logfolder;
        }

        public enum UpdateDialogOptions { Update, No };
        /// <summary>
        /// Offers the update described by App.NewVersion, App.NewBuildDate and
        /// App.NewVersionDescription. The result starts as No and becomes Update only on OK or Yes.
        /// </summary>
        public static UpdateDialogOptions ApplicationUpdateDialog()
        {
            string caption = Properties.Resources.ProgramName;
            // The format argument is the version, a space, and the short build date in
            // parentheses. For version 2.1 it reads "2.1 (" plus the date plus ")", placed
            // wherever the resource's {0} placeholder sits.
            string instruction = string.Format(Properties.Resources.ApplicationUpdateDialogInstruction, (App.NewVersion + " (" + App.NewBuildDate.ToShortDateString()) + ")");
            string text = Properties.Resources.ApplicationUpdateDialogText;
            string details = App.NewVersionDescription;
            // A message box cannot collapse details, so the legacy text inlines the release notes
            // after their label, between the instruction and the body.
            string windowstext = instruction + Environment.NewLine + Environment.NewLine + Properties.Resources.ApplicationUpdateDialogDetailsLabel + " " + details + Environment.NewLine + Environment.NewLine + text;
            var result = UpdateDialogOptions.No;

            if(App.WindowsVersion != WindowsVersion.WindowsLegacy)
            {
                // The release notes go into the expandable area, which is toggled by the
                // show-details and hide-details labels. Closing the dialog keeps the No default.
                var taskresult = TaskDialog.ShowOKCancelWithExpandedInformation(
                    instruction,
                    text,
                    caption,
                    Properties.Resources.ApplicationUpdateDialogOKButton,
                    Properties.Resources.ApplicationUpdateDialogCancelButton,
                    Properties.Resources.ApplicationUpdateDialogHideDetails,
                    Properties.Resources.ApplicationUpdateDialogShowDetails,
                    details,
                    TaskDialog.TaskDialogIcon.None,
                    App.UsageWindow);
                if(taskresult == TaskDialog.TaskDialogResult.OK)
                {
                    result = UpdateDialogOptions.Update;
                }
                else if(taskresult == TaskDialog.TaskDialogResult.Cancel)
                {
                    result = UpdateDialogOptions.No;
                }
            }
            else
            {
                // A Yes/No box with No as the default, so pressing Enter declines the update.
                var messageboxresult = System.Windows.MessageBox.Show(App.UsageWindow, windowstext, caption, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.None, System.Windows.MessageBoxResult.No);
                if(messageboxresult == System.Windows.MessageBoxResult.Yes)
                {
                    result = UpdateDialogOptions.Update;
                }
                else if(messageboxresult == System.Windows.MessageBoxResult.No)
                {
                    result = UpdateDialogOptions.No;
                }
            }
            return result;
        }

        public enum RestartDialogOptions { Restart, Later }
        /// <summary>
        /// Asks to restart now or later. Choosing later opens a second, informational notice, so
        /// the caller receives Later only after that notice is dismissed.
        /// </summary>
        public static RestartDialogOptions RestartDialog()
        {
            string caption = Properties.Resources.ProgramName;
            string instruction = Properties.Resources.RestartDialogInstruction;
            string text = Properties.Resources.RestartDialogText;
            string windowstext = instruction + Environment.NewLine + Environment.NewLine + text;
            string update = Properties.Resources.RestartDialogRestartLaterConfirmation;
            var returnvalue = RestartDialogOptions.Later;

            if(App.WindowsVersion != WindowsVersion.WindowsLegacy)
            {
                var result = TaskDialog.ShowOKCancel(
                    instruction,
                    text,
                    caption,
                    Properties.Resources.RestartDialogOKButton,
                    Properties.Resources.RestartDialogCancelButton,
                    TaskDialog.TaskDialogIcon.None,
                    App.UsageWindow);
                if(result == TaskDialog.TaskDialogResult.OK)
                {
                    returnvalue = RestartDialogOptions.Restart;
                }
                else if(result == TaskDialog.TaskDialogResult.Cancel)
                {
                    returnvalue = RestartDialogOptions.Later;
                    // This notice is shown only for an explicit Cancel. Any other result that is
                    // not OK returns Later without it.
                    TaskDialog.ShowOK(update, string.Empty, caption, null, TaskDialog.TaskDialogIcon.None, App.UsageWindow);

                }
            }
            else
            {
                var result = System.Windows.MessageBox.Show(App.UsageWindow, windowstext, caption, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.None, System.Windows.MessageBoxResult.No);
                if(result == System.Windows.MessageBoxResult.Yes)
                {
                    returnvalue = RestartDialogOptions.Restart;
                }
                else if(result == System.Windows.MessageBoxResult.No)
                {
                    returnvalue = RestartDialogOptions.Later;
                    // Unlike the other legacy boxes, this follow-up uses the Asterisk image and
                    // passes no default result.
                    System.Windows.MessageBox.Show(App.UsageWindow, update, caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
            }
            return returnvalue;
        }

        public enum PluginUnblockOptions { Unblock, Cancel }
        /// <summary>
        /// Asks, with a warning icon, whether to unblock a plugin, over the caller's owner window
        /// rather than App.UsageWindow. The result starts as Cancel and becomes Unblock only on OK.
        /// </summary>
        public static PluginUnblockOptions PluginUnblockDialog(System.Windows.Window ownerWindow)
        {
            string caption = Properties.Resources.ProgramName;
            string instruction = Properties.Resources.PluginUnblockDialogInstruction;
            string text = Properties.Resources.PluginUnblockDialogText;
            string windowstext = instruction + Environment.NewLine + Environment.NewLine + text;
            var result = PluginUnblockOptions.Cancel;
            if(App.WindowsVersion != WindowsVersion.WindowsLegacy)
            {
                var taskdialogresult = TaskDialog.ShowOKCancel(
                    instruction,
                    text,
                    caption,
                    Properties.Resources.PluginUnblockDialogOKButton,
                    Properties.Resources.PluginUnblockDialogCancelButton,
                    TaskDialog.TaskDialogIcon.Warning,
                    ownerWindow);
                if(taskdialogresult == TaskDialog.TaskDialogResult.OK)
                {
                    result = PluginUnblockOptions.Unblock;
                }
            }
            else
            {
                // Cancel is the default result, so pressing Enter on the legacy box returns
                // Cancel.
                var messageboxresult = System.Windows.MessageBox.Show(ownerWindow, windowstext, caption, System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Exclamation, System.Windows.MessageBoxResult.Cancel);
                if(messageboxresult == System.Windows.MessageBoxResult.OK)
                {
                    result = PluginUnblockOptions.Unblock;
                }
            }
            return result;
        }

        /// <summary>
        /// Shows the PluginUnblockWarningDialog string as a lone informational notice. TaskDialog
        /// gets it as the instruction with a null body, and the legacy box gets it as its whole
        /// text.
        /// </summary>
        public static void PluginUnblockWarning(System.Windows.Window ownerWindow)
        {
            string caption = Properties.Resources.ProgramName;
            string instruction = Properties.Resources.PluginUnblockWarningDialog;
            string text = instruction;
            if(App.WindowsVersion != WindowsVersion.WindowsLegacy)
            {
                TaskDialog.ShowOK(
                    instruction,
                    null,
                    caption,
                    null,
                    TaskDialog.TaskDialogIcon.Information,
                    ownerWindow);
            }
            else
            {
                System.Windows.MessageBox.Show(ownerWindow, text, caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.OK);
            }
        }

        public enum Icon { None, Error, Information }
        /// <summary>
        /// Maps the shared Icon choice to a TaskDialog icon. None, and any value outside the enum,
        /// both fall to TaskDialogIcon.None.
        /// </summary>
        private static TaskDialog.TaskDialogIcon GetTaskDialogIcon(Icon icon)
        {
            switch(icon)
            {
                case Icon.Error:
                    return TaskDialog.TaskDialogIcon.Error;
                case Icon.Information:
                    return TaskDialog.TaskDialogIcon.Information;
                default:
                    return TaskDialog.TaskDialogIcon.None;
            }
        }

        /// <summary>
        /// The same mapping for MessageBox, where Hand is the error glyph and Asterisk is the
        /// information glyph.
        /// </summary>
        private static System.Windows.MessageBoxImage GetMessageBoxIcon(Icon icon)
        {
            switch(icon)
            {
                case Icon.Error:
                    return System.Windows.MessageBoxImage.Hand;
                case Icon.Information:
                    return System.Windows.MessageBoxImage.Asterisk;
                default:
                    return System.Windows.MessageBoxImage.None;
            }
        }

        /// <summary>
        /// Shows a plain notice owned by the application's main window instead of App.UsageWindow.
        /// The body is empty, so the instruction alone carries the message.
        /// </summary>
        public static void ShowOK(string instruction, string caption, Icon icon)
        {
            if(App.WindowsVersion != WindowsVersion.WindowsLegacy)
            {
                TaskDialog.ShowOK(instruction, string.Empty, caption, null, GetTaskDialogIcon(icon), System.Windows.Application.Current.MainWindow);
            }
            else
            {
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, instruction, caption, System.Windows.MessageBoxButton.OK, GetMessageBoxIcon(icon));
            }
        }

        public static void ShowOK(string instruction, string text, string caption, Icon icon)
        {
            if(App.WindowsVersion != WindowsVersion.WindowsLegacy)
            {
                TaskDialog.ShowOK(instruction, text, caption, null, GetTaskDialogIcon(icon), System.Windows.Application.Current.MainWindow);
            }
            else
            {
                // The legacy box joins instruction and body with a blank line. For example,
                // "Saved" and "Done" display as "Saved", an empty line, then "Done".
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, instruction + Environment.NewLine + Environment.NewLine + text, caption, System.Windows.MessageBoxButton.OK, GetMessageBoxIcon(icon));
            }
        }

        /// <summary>
        /// Runs ApplicationUpdateDialog and, on Update, passes App.ApplicationHomepage to
        /// Process.Start so the shell opens it. Nothing happens on No.
        /// </summary>
        public static void PromptApplicationUpdate()
        {
            var result = ApplicationUpdateDialog();
            if(result == UpdateDialogOptions.Update)
            {
                try
                {
                    System.Diagnostics.Process.Start(App.ApplicationHomepage);
                }
                catch(Exception ex)
                {
                    // Any failure to start is reported as the exception message in a box with no
                    // owner and no caption, and the method then returns normally.
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace Keiki
{
    /// <summary>
    /// Wraps the native TaskDialogIndirect call. Each public Show method turns a null or whitespace
    /// label into the standard button and any other label into a custom button with the same ID, so
    /// the result maps the same way in both cases.
    /// </summary>
    public class TaskDialog
    {
        /// <summary>
        /// Defines buttons for use in a TaskDialog.
        /// </summary>
        [Flags]
        private enum TASKDIALOG_COMMON_BUTTON_FLAGS
        {
            /// <summary>
            /// Bit values match the native common-button flags and are combined with OR, so their
            /// order in the flags carries no button order.
            /// </summary>
            TDCBF_OK_BUTTON = 0x0001,
            TDCBF_YES_BUTTON = 0x0002,
            TDCBF_NO_BUTTON = 0x0004,
            TDCBF_CANCEL_BUTTON = 0x0008,
            TDCBF_RETRY_BUTTON = 0x0010,
            TDCBF_CLOSE_BUTTON = 0x0020
        }

        /// <summary>
        /// Defines flags for use in a TaskDialog.
        /// </summary>
        [Flags]
        private enum TASKDIALOG_FLAGS
        {
            TDF_ENABLE_HYPERLINKS = 0x0001,
            TDF_USE_HICON_MAIN = 0x0002,
            TDF_USE_HICON_FOOTER = 0x0004,
            TDF_ALLOW_DIALOG_CANCELLATION = 0x0008,
            TDF_USE_COMMAND_LINKS = 0x0010,
            TDF_USE_COMMAND_LINKS_NO_ICON = 0x0020,
            TDF_EXPAND_FOOTER_AREA = 0x0040,
            TDF_EXPANDED_BY_DEFAULT = 0x0080,
            TDF_VERIFICATION_FLAG_CHECKED = 0x0100,
            TDF_SHOW_PROGRESS_BAR = 0x0200,
            TDF_SHOW_MARQUEE_PROGRESS_BAR = 0x0400,
            TDF_CALLBACK_TIMER = 0x0800,
            TDF_POSITION_RELATIVE_TO_WINDOW = 0x1000,
            TDF_RTL_LAYOUT = 0x2000,
            TDF_NO_DEFAULT_RADIO_BUTTON = 0x4000,
            TDF_CAN_BE_MINIMIZED = 0x8000
        }

        /// <summary>
        /// The TD_ICON enum provides values that you can use in a TaskDialog.
        /// </summary>
        private enum TD_ICON
        {
            /// <summary>
            /// Predefined stock icon identifiers. They are passed through the icon union in place
            /// of an icon handle.
            /// </summary>
            TD_WARNING_ICON = 0xFFFF,
            TD_ERROR_ICON = 0xFFFE,
            TD_INFORMATION_ICON = 0xFFFD,
            TD_SHIELD_ICON = 0xFFFC,
        }

        /// <summary>
        /// A usefule enum for expressing a simple setup for the Task Dialog icon. 
        /// </summary>
        public enum TaskDialogIcon
        {
            /// <summary>
            /// None has no case in Show, so icnMainIcon stays zeroed and the dialog shows no main
            /// icon.
            /// </summary>
            Warning,
            Error,
            Information,
            Shield,
            None
        }

        /// <summary>
        /// Represents legal return values for a TaskDialog.
        /// </summary>
        public enum TaskDialogResult
        {
            /// <summary>
            /// Show never produces Abort or Ignore. Error is the fallback when the pressed button
            /// ID matches none of the mapped IDs.
            /// </summary>
            OK,
            Cancel,
            Abort,
            Retry,
            Ignore,
            Yes,
            No,
            Error
        }

        /// <summary>
        /// Represents the return value for the buttons that a TaskDialog can declare.
        /// </summary>
        private const int IDOK = 1;
        /// <summary>
        /// Custom buttons reuse these IDs, so a custom "Yes" label and the standard Yes button both
        /// come back as TaskDialogResult.Yes.
        /// </summary>
        private const int IDCANCEL = 2;
        private const int IDRETRY = 4;
        private const int IDYES = 6;
        private const int IDNO = 7;

        /// <summary>
        /// Describes a button that a TaskDialog can use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
        private struct TASKDIALOG_BUTTON
        {
            /// <summary>
            /// Field order and Pack = 4 mirror the native button struct. On 64-bit one entry is 12
            /// bytes (a 4-byte ID plus an 8-byte pointer); on 32-bit it is 8 bytes.
            /// </summary>
            public readonly int nButtonID;
            public readonly string pszButtonText;

            public TASKDIALOG_BUTTON(int n, string txt)
            {
                nButtonID = n;
                pszButtonText = txt;
            }
        }

        /// <summary>
        /// An explicit union that provides two values for a TaskDialogConfig to use.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Auto)]
        private struct TASKDIALOGCONFIG_ICON_UNION
        {
            [FieldOffset(0)]
            public readonly Int32 hMainIcon;

            // Declared here in case the need arises to us it, but see
            // http://msdn.microsoft.com/en-us/library/bb787473(VS.85).aspx
            // Needs support from the host app. Not really supported in C#.
            [FieldOffset(0)]
            public readonly Int32 pszIcon;

            // Added because we must initialize the entire explicit layout.
            [FieldOffset(0)]
            public readonly IntPtr spacer;

            /// <summary>
            /// C# requires every field of the overlapping layout to be assigned here.
            /// </summary>
            public TASKDIALOGCONFIG_ICON_UNION(TD_ICON icon)
            {
                // The order is required. The pointer-wide spacer zeroes the whole field first,
                // then hMainIcon writes the low 4 bytes last. On 64-bit, TD_ERROR_ICON ends up as
                // 0x000000000000FFFE. Assigning spacer last would wipe the icon value.
                spacer = IntPtr.Zero;
                pszIcon = 0;
                hMainIcon = (int)icon;
            }
        }

        /// <summary>
        /// Defines a callback delegate to use in our TaskDialogConfig structure.
        /// </summary>
        private delegate int TaskDialogCallbackProc(IntPtr hWnd, uint uNotification, IntPtr wParam, IntPtr lParam, IntPtr dwRefData);


        /// <summary>
        /// This is the big bad structure that we use to specify a TaskDialog's parameters.
        /// This follows the layout defined at
        /// http://msdn.microsoft.com/en-us/library/bb787473.aspx.
        /// Note that the two Custom Button Arrays (pButtons and pRadioButtons) are defined
        /// as pointers; we have the arrays allocated on the unmanaged heap elsewhere, and
        /// these pointers point to those. Similarly, the icnMainIcon describes a
        /// TASKDIALOGCONFIG_ICON_UNION, and this field of the struct does not appear in the
        /// native TASKDIALOGCONFG struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
        private struct TASKDIALOGCONFIG
        {
            public uint cbSize;
            public IntPtr hwndParent;
            public IntPtr hInstance;
            public int dwFlags;
            public TASKDIALOG_COMMON_BUTTON_FLAGS dwCommonButtons;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszWindowTitle;
            /// <summary>
            /// The IntPtr spacer makes this union pointer-sized, which keeps the fields after it at
            /// their native offsets.
            /// </summary>
            public TASKDIALOGCONFIG_ICON_UNION icnMainIcon;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszMainInstruction;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszContent;
            public uint cButtons;
            public IntPtr pButtons;
            public int nDefaultButton;
            public uint cRadioButtons;
            public IntPtr pRadioButtons;
            public int nDefaultRadioButton;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszVerificationText;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszExpandedInformation;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszExpandedControlText;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszCollapsedControlText;
            public TASKDIALOGCONFIG_ICON_UNION icnFooterIcon;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszFooter;
            /// <summary>
            /// Show never sets this, so it stays null and the dialog runs without a callback.
            /// </summary>
            public TaskDialogCallbackProc pfCallback;
            public IntPtr lpCallbackData;
            public uint cxWidth;

        }

        /// <summary>
        /// Displays Task Dialog.
        /// </summary>
        /// <param name="pTaskConfig">Address of TASKDIALOGCONFIG structure that contains information used to display the Task Dialog.</param>
        /// <param name="pnButton">Address of integer variable that receives button identifer.</param>
        /// <param name="pnRadioButton">Address of integer variable that receives radio button identifier.</param>
        /// <param name="pfverificationFlagChecked">Address of flag that receives value of verification checkbox. TRUE if the verification checkbox in the dialog box is checked when the user clicks a button; otherwise, FALSE.</param>
        /// <returns>This function can return one of the following values:
        /// <ul>
        /// <li>S_OK</li>
        /// <li>E_INVALIDARG</li>
        /// <li>E_OUTOFMEMORY</li>
        /// <li>E_FAIL</li>
        /// </ul>
        /// </returns>
        [DllImport("comctl32.dll", EntryPoint = "TaskDialogIndirect", SetLastError = true)]
        private static extern int TaskDialogIndirect(
            [In] ref TASKDIALOGCONFIG pTaskConfig,
            out int pnButton,
            out int pnRadioButton,
            [MarshalAs(UnmanagedType.Bool)] out bool pfverificationFlagChecked);

        /// <summary>
        /// Each label is handled on its own. For example, yes = "Save", no = null and cancel = ""
        /// gives one custom Save button (IDYES) plus the standard No and Cancel buttons.
        /// </summary>
        public static TaskDialogResult ShowYesNoCancel(string maininstruction, string content, string title, string yes, string no, string cancel, TaskDialogIcon icon, Window window)
        {
            TASKDIALOG_COMMON_BUTTON_FLAGS flags = 0;

            LinkedList<TASKDIALOG_BUTTON> ButtonList = new LinkedList<TASKDIALOG_BUTTON>();

            if (String.IsNullOrWhiteSpace(yes))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_YES_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDYES, yes));
            }

            if (String.IsNullOrWhiteSpace(no))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_NO_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDNO, no));
            }

            if (String.IsNullOrWhiteSpace(cancel))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_CANCEL_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDCANCEL, cancel));
            }

            return Show(maininstruction, content, title, ButtonList.ToArray(), flags, icon, window);
        }

        /// <summary>
        /// Same as ShowYesNoCancel except that No is added before Yes. This only changes the order
        /// of the custom buttons in the array.
        /// </summary>
        public static TaskDialogResult ShowNoYesCancel(string maininstruction, string content, string title, string no, string yes, string cancel, TaskDialogIcon icon, Window window)
        {
            TASKDIALOG_COMMON_BUTTON_FLAGS flags = 0;

            LinkedList<TASKDIALOG_BUTTON> ButtonList = new LinkedList<TASKDIALOG_BUTTON>();

            if (String.IsNullOrWhiteSpace(no))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_NO_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDNO, no));
            }

            if (String.IsNullOrWhiteSpace(yes))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_YES_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDYES, yes));
            }

            if (String.IsNullOrWhiteSpace(cancel))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_CANCEL_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDCANCEL, cancel));
            }

            return Show(maininstruction, content, title, ButtonList.ToArray(), flags, icon, window);
        }

        public static TaskDialogResult ShowOK(string maininstruction, string content, string title, string ok, TaskDialogIcon icon, Window window)
        {
            TASKDIALOG_COMMON_BUTTON_FLAGS flags = 0;

            LinkedList<TASKDIALOG_BUTTON> ButtonList = new LinkedList<TASKDIALOG_BUTTON>();

            if (String.IsNullOrWhiteSpace(ok))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_OK_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDOK, ok));
            }

            return Show(maininstruction, content, title, ButtonList.ToArray(), flags, icon, window);
        }

        public static TaskDialogResult ShowOKCancel(string maininstruction, string content, string title, string ok, string cancel, TaskDialogIcon icon, Window window)
        {
            TASKDIALOG_COMMON_BUTTON_FLAGS flags = 0;

            LinkedList<TASKDIALOG_BUTTON> ButtonList = new LinkedList<TASKDIALOG_BUTTON>();

            if (String.IsNullOrWhiteSpace(ok))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_OK_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDOK, ok));
            }

            if (String.IsNullOrWhiteSpace(cancel))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_CANCEL_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDCANCEL, cancel));
            }

            return Show(maininstruction, content, title, ButtonList.ToArray(), flags, icon, window);
        }

        /// <summary>
        /// The expandable section appears only if expandedcontroltext, collapsedcontroltext and
        /// expandedinformation are all non-null. Empty strings still count as given.
        /// </summary>
        public static TaskDialogResult ShowOKCancelWithExpandedInformation(string maininstruction, string content, string title, string ok, string cancel, string expandedcontroltext, string collapsedcontroltext, string expandedinformation, TaskDialogIcon icon, Window window)
        {
            TASKDIALOG_COMMON_BUTTON_FLAGS flags = 0;

            LinkedList<TASKDIALOG_BUTTON> ButtonList = new LinkedList<TASKDIALOG_BUTTON>();

            if (String.IsNullOrWhiteSpace(ok))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_OK_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDOK, ok));
            }

            if (String.IsNullOrWhiteSpace(cancel))
            {
                flags = flags | TASKDIALOG_COMMON_BUTTON_FLAGS.TDCBF_CANCEL_BUTTON;
            }
            else
            {
                ButtonList.AddLast(new TASKDIALOG_BUTTON(IDCANCEL, cancel));
            }

            return Show(maininstruction, content, title, expandedcontroltext, collapsedcontroltext, expandedinformation, ButtonList.ToArray(), flags, icon, window);
        }

        private static TaskDialogResult Show(string maininstruction, string content, string title, TASKDIALOG_BUTTON[] buttons, TASKDIALOG_COMMON_BUTTON_FLAGS commonButtons, TaskDialogIcon icon, Window window)
        {
            return Show(maininstruction, content, title, null, null, null, buttons, commonButtons, icon, window);
        }

        /// <summary>
        /// buttons must be non-null and may be empty. With all labels blank, only standard buttons
        /// are shown and cButtons is 0.
        /// </summary>
        private static TaskDialogResult Show(string maininstruction, string content, string title, string expandedcontroltext, string collapsedcontroltext, string expandedinformation, TASKDIALOG_BUTTON[] buttons, TASKDIALOG_COMMON_BUTTON_FLAGS commonButtons, TaskDialogIcon icon, Window window)
        {
            // Allocate a heap pointer for use in our TASKDIALOGCONFIG below.
            IntPtr buttonPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TASKDIALOG_BUTTON)) * buttons.Length);
            IntPtr iter = buttonPtr;

            // Create the native memory pointers for the TaskDialogButtons
            for (int i = 0; i < buttons.Length; i++)
            {
                Marshal.StructureToPtr(buttons[i], iter, false);
                // Entries are packed back to back. Entry i sits at buttonPtr + i × the struct
                // size, for example +24 for the third entry on 64-bit.
                iter = iter + Marshal.SizeOf(buttons[i]);
            }

            // Construct our TASKDIALOGCONFIG struct
            TASKDIALOGCONFIG config = new TASKDIALOGCONFIG();
            // cbSize is taken from the marshalled layout so it agrees with the field packing on
            // both 32-bit and 64-bit.
            config.cbSize = (uint)Marshal.SizeOf(config);
            config.cButtons = (uint)buttons.Length;
            config.pButtons = buttonPtr;
            config.dwCommonButtons = commonButtons;
            config.pszWindowTitle = title;
            config.pszMainInstruction = maininstruction;
            config.pszContent = content;
            // The three texts are only set together; otherwise they stay null and no expand
            // control is shown. TDF_EXPAND_FOOTER_AREA places the expanded text at the bottom of
            // the dialog rather than below the content.
            if (expandedcontroltext != null && collapsedcontroltext != null && expandedinformation != null)
            {
                config.pszExpandedControlText = expandedcontroltext;
                config.pszCollapsedControlText = collapsedcontroltext;
                config.pszExpandedInformation = expandedinformation;
                config.dwFlags |= (int)TASKDIALOG_FLAGS.TDF_EXPAND_FOOTER_AREA;
            }

            // Set up the icon for the TaskDialog.
            switch (icon)
            {
                case TaskDialogIcon.Error:
                    config.icnMainIcon = new TASKDIALOGCONFIG_ICON_UNION(TD_ICON.TD_ERROR_ICON);
                    break;
                case TaskDialogIcon.Information:
                    config.icnMainIcon = new TASKDIALOGCONFIG_ICON_UNION(TD_ICON.TD_INFORMATION_ICON);
                    break;
                case TaskDialogIcon.Warning:
                    config.icnMainIcon = new TASKDIALOGCONFIG_ICON_UNION(TD_ICON.TD_WARNING_ICON);
                    break;
                case TaskDialogIcon.Shield:
                    config.icnMainIcon = new TASKDIALOGCONFIG_ICON_UNION(TD_ICON.TD_SHIELD_ICON);
                    break;
            }

            // With no window, hwndParent stays zero and the dialog has no owner. The handle is
            // also zero for a window whose native handle does not exist yet.
            if (window != null)
            {
                config.hwndParent = new WindowInteropHelper(window).Handle;
            }

            // Receives the send parameter from the TaskDialog call, which we'll compare against the button IDs.
            int result;
            int radioResult;
            bool verificationChecked;
            // The call blocks until the dialog closes. Only the pressed button ID is used, because
            // no radio buttons or verification box are configured.
            TaskDialogIndirect(ref config, out result, out radioResult, out verificationChecked);

            TaskDialogResult tdr = TaskDialogResult.Error;

            switch (result)
            {
                case IDOK:
                    tdr = TaskDialogResult.OK;
                    break;
                case IDCANCEL:
                    tdr = TaskDialogResult.Cancel;
                    break;
                case IDRETRY:
                    tdr = TaskDialogResult.Retry;
                    break;
                case IDYES:
                    tdr = TaskDialogResult.Yes;
                    break;
                case IDNO:
                    tdr = TaskDialogResult.No;
                    break;
            }

            // Do not forget to free your buffers
            if (buttonPtr != IntPtr.Zero)
            {
                // Freed only after the call returns, because the native dialog reads the button
                // array for as long as it is open. Each entry's label string is freed first.
                for (int i = 0; i < buttons.Length; i++)
                    Marshal.DestroyStructure(buttonPtr + i * Marshal.SizeOf(typeof(TASKDIALOG_BUTTON)), typeof(TASKDIALOG_BUTTON));
                Marshal.FreeHGlobal(buttonPtr);
            }

            return tdr;
        }
    }
}

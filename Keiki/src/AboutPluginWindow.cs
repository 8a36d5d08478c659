/*
 * Shows an about dialog for one plugin's usage retriever, looked up by GUID in
 * App.UsageRetrievers, and lets the user open the author's link and block or unblock the plugin.
 * The constructor copies the retriever's details into the bound properties and makes the window
 * its own DataContext. WindowLoaded then fills in the title, the image and the badges, and removes
 * the minimize and maximize boxes from the native window style. The block button changes the
 * retriever's IsTrusted flag directly, so the change shows on the shared retriever object.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Diagnostics;

namespace Keiki
{
	public partial class AboutPluginWindow : NativeChromeWindow
	{
        /// <summary>
        /// The relevant <c>UsageRetriever</c>
        /// </summary>
        private UsageRetriever retriever;

        /// <summary>
        /// The plugin's name
        /// </summary>
        public string PluginName { get; set; }

        /// <summary>
        /// The plugin's version
        /// </summary>
        public string PluginVersion { get; set; }

        /// <summary>
        /// The plugin's description
        /// </summary>
        public string PluginDescription { get; set; }

        /// <summary>
        /// The plugin's author
        /// </summary>
        public string PluginAuthor { get; set; }

        /// <summary>
        /// The plugin's author's URL
        /// </summary>
        public string PluginAuthorURL { get; set; }

        public AboutPluginWindow(Guid retrieverGuid)
        {
            // An unknown GUID returns before InitializeComponent, so the XAML is not built and
            // retriever stays null for the later handlers.
            if (App.UsageRetrievers.ContainsKey(retrieverGuid))
                retriever = App.UsageRetrievers[retrieverGuid];
            else
                return;

            PluginName = retriever.Name;
            // The version label formats the file name, the version and the short build date into
            // one resource string.
            PluginVersion = String.Format(Properties.Resources.PluginVersionLabel, retriever.Filename, retriever.Version, retriever.BuildDate.ToShortDateString());
            PluginDescription = retriever.Description;
            PluginAuthor = String.Format(Properties.Resources.PluginAuthorLabel, retriever.Author);

            InitializeComponent();

            string URL = retriever.AuthorURL;
            Uri uriTest;
            // RelativeOrAbsolute accepts nearly any string, so the author line is hidden only for
            // text that cannot be parsed; when it is hidden, PluginAuthorURL stays null.
            if (Uri.TryCreate(URL, UriKind.RelativeOrAbsolute, out uriTest))
                PluginAuthorURL = retriever.AuthorURL;
            else
                AuthorURLTextBlock.Visibility = Visibility.Collapsed;

            // The data context is set after all the properties are filled, so the bindings read
            // the final values.
            DataContext = this;
		}

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            Title = String.Format(Properties.Resources.PluginAboutTitle, retriever.Name);
            BlockUnblockButton.Content = retriever.IsTrusted ? Properties.Resources.PluginButtonBlock : Properties.Resources.PluginButtonUnblock;

            var bgBrush = new ImageBrush(retriever.Image);
            RenderOptions.SetBitmapScalingMode(bgBrush, retriever.ImageScalingMode);
            PluginImage.Background = bgBrush;

            TrustedPluginBadge.Visibility = retriever.IsFirstParty ? Visibility.Visible : Visibility.Collapsed;
            // The trusted badge and the warning banner are exclusive: a first-party plugin shows
            // only the badge, any other plugin only the banner.
            WarningBanner.Visibility = retriever.IsFirstParty ? Visibility.Collapsed : Visibility.Visible;

            // Removes the minimize and maximize boxes
            var source = PresentationSource.FromVisual(this) as HwndSource;
            var handle = source.CreateHandleRef();
            var style = NativeMethods.GetWindowLong(handle, NativeMethods.GWL_STYLE);
            // The style is masked at the pointer width of the process, so a 64-bit style value is
            // never squeezed through ToInt32.
            style = IntPtr.Size == 4 ? new IntPtr(style.ToInt32() & ~NativeMethods.WS_MINIMIZEBOX & ~NativeMethods.WS_MAXIMIZEBOX)
                  : new IntPtr(style.ToInt64() & ~NativeMethods.WS_MINIMIZEBOX & ~NativeMethods.WS_MAXIMIZEBOX);
            NativeMethods.SetWindowLong(handle, NativeMethods.GWL_STYLE, style);
        }

        private void AuthorURLHyperlinkClick(object sender, RoutedEventArgs e)
        {
            Uri authorUri;
            // Only absolute http, https or mailto addresses are launched; relative text that
            // passed the constructor's check does nothing here.
            if (Uri.TryCreate(PluginAuthorURL, UriKind.Absolute, out authorUri)
                && (authorUri.Scheme == Uri.UriSchemeHttp || authorUri.Scheme == Uri.UriSchemeHttps || authorUri.Scheme == Uri.UriSchemeMailto))
                Process.Start(authorUri.AbsoluteUri);
        }

        private void BlockUnblockButton_Click(object sender, RoutedEventArgs e)
        {
            // Blocking takes effect at once; unblocking happens only when the dialog returns Unblock.
            if (retriever.IsTrusted)
            {
                retriever.IsTrusted = false;
            }
            else if (Dialogs.PluginUnblockDialog(this) == Dialogs.PluginUnblockOptions.Unblock)
            {
                retriever.IsTrusted = true;
            }

            // The label is refreshed after either branch, including when the unblock dialog is
            // declined.
            BlockUnblockButton.Content = retriever.IsTrusted ? Properties.Resources.PluginButtonBlock : Properties.Resources.PluginButtonUnblock;
        }
    }
}

/*
 * Works out the accent colour the application takes from Windows, packed as a 0xAARRGGBB uint. The
 * source is the DWM colorization value, the active caption colour or, on Windows 8, the immersive
 * start-screen colour. GetSystemColour chooses between the glass and title-bar colours by Windows
 * version, DWM state and high contrast, and App.AppColour calls these according to the chosen
 * ColourSource.
 */
using System.Windows.Media;
using Microsoft.Win32;

namespace Keiki
{
    public class Colour
    {
        public enum ColourSource
        {
            System,
            StartScreen,
            Default,
            Custom
        }

        public static uint GetGlassColour()
        {
            try
            {
                // CreateSubKey opens or creates the key. The DWORD comes back as an int and is
                // reinterpreted as a uint. A missing value falls back to the caption colour, and
                // any exception gives 0.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\DWM"))
                    return key.GetValue("ColorizationColor") == null ? GetTitleBarColour() : (uint)(int)key.GetValue("ColorizationColor");
            }
            catch
            {
                return 0;
            }
        }

        public static byte[] ColourCodeUintToBytes(uint ColourCode)
        {
            var bytes = new byte[4];

            for (int i = 0; i < 4; i++)
                bytes[i] = (byte)((ColourCode >> (3 - i) * 8) & 0xFF);

            return bytes;
        }

        public static uint ColourToUint(Color colour)
        {
            return (uint)((colour.A << 24) | (colour.R << 16) | (colour.G << 8) | colour.B);
        }

        public static uint GetTitleBarColour()
        {
            return ColourToUint(System.Windows.SystemColors.ActiveCaptionColor);
        }

        public static uint GetSystemColour()
        {
            // Uses the glass colour unless Windows is legacy, DWM is off, or Windows 8 or 8.1 is
            // in high contrast; in those cases it uses the title-bar colour.
            return !(App.WindowsVersion == Compatibility.WindowsVersion.WindowsLegacy || Compatibility.IsDWMEnabled == false || ((App.WindowsVersion == Compatibility.WindowsVersion.Windows8 || App.WindowsVersion == Compatibility.WindowsVersion.Windows81) && Compatibility.IsHighContrastTheme())) ? GetGlassColour() : GetTitleBarColour();
        }

        public static uint GetMetroColour()
        {
            // Only Windows 8 takes the immersive path; 8.1 and all other versions use the system
            // colour.
            if (Compatibility.CurrentWindowsVersion != Compatibility.WindowsVersion.Windows8) return GetSystemColour();
            var colorsetnumber = NativeMethods.GetImmersiveUserColorSetPreference(true, false);
            
            // 3 = OutlineFocused
            var colorargb = NativeMethods.GetImmersiveColorFromColorSetEx(colorsetnumber, 3, false, 0);

            var bytes = ColourCodeUintToBytes(colorargb);
            // Takes red from the lowest byte and blue from the second byte: 0xFF0000FF gives alpha
            // FF, red FF, green 00 and blue 00, which is 0xFFFF0000.
            return ColourToUint(Color.FromArgb(bytes[0], bytes[3], bytes[2], bytes[1]));
        }
    }
}

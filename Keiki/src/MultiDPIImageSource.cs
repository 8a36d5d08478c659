/*
 * Supplies XAML with the frame of a multi-page TIFF whose resolution best suits the screen. The
 * static constructor reads both screen axes once through Compatibility.GetScreenCaps and keeps the
 * larger value as DPI. Each instance holds only a pack URI. ProvideValue and the public
 * GetBestFrame decode the TIFF on every call and return null if decoding or frame selection
 * throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;

namespace Keiki
{
    public class MultiDPIImageSource : MarkupExtension
    {
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        private static int DPIX;
        private static int DPIY;
        private static int DPI;

        private Uri imageuri;

        /// <summary>
        /// Create a MultiDPIImageSource from a file in a pack URI format
        /// </summary>
        /// <param name="path">The file where the image is located, relative to the
        /// application pack URI. Can be in the format Images/Image.tif or AssemblyName;component/Image.tif</param>
        public MultiDPIImageSource(string path)
        {
            imageuri = new Uri("pack://application:,,,/" + path);
        }

        static MultiDPIImageSource()
        {
            DPIX = Compatibility.GetScreenCaps(LOGPIXELSX);
            DPIY = Compatibility.GetScreenCaps(LOGPIXELSY);
            DPI = GetDPI(DPIX, DPIY);
        }

        private static int GetDPI(double dpix, double dpiy)
        {
            // Frame DPI values are doubles, so they are rounded first; 95.9 and 96 both become the
            // key 96.
            return GetDPI((int)Math.Round(dpix), (int)Math.Round(dpiy));
        }

        private static int GetDPI(int dpix, int dpiy)
        {
            // The larger axis decides, so 96 by 120 gives 120.
            return Math.Max(dpix, dpiy);
        }

        private BitmapFrame GetBestFrame(System.Collections.ObjectModel.ReadOnlyCollection<BitmapFrame> frames)
        {
            var framesbydpi = new SortedList<int, BitmapFrame>();

            // The sorted list keys frames by ascending DPI. A later frame with a DPI already seen
            // is skipped, so the first such frame wins.
            foreach(BitmapFrame frame in frames)
            {
                if(!framesbydpi.ContainsKey(GetDPI(frame.DpiX, frame.DpiY)))
                {
                    framesbydpi.Add(GetDPI(frame.DpiX, frame.DpiY), frame);
                }
            }

            // Returns the lowest-DPI frame that is at least the screen DPI. With frames at 96, 144
            // and 192 and a screen at 120, the 144 frame is chosen.
            foreach(var frame in framesbydpi)
            {
                if(frame.Key == DPI)
                {
                    return frame.Value;
                }
                else if(DPI < frame.Key)
                {
                    return frame.Value;
                }
            }
            // If the screen DPI is above every frame, the largest frame is used. With no frames,
            // Last throws, and the caller's catch turns that into null.
            return framesbydpi.Last().Value;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                var tiffloader = new TiffBitmapDecoder(imageuri, BitmapCreateOptions.None, BitmapCacheOption.Default);
                return GetBestFrame(tiffloader.Frames);
            }
            catch
            {
                return null;
            }
        }

        public BitmapFrame GetBestFrame()
        {
            try
            {
                var tiffloader = new TiffBitmapDecoder(imageuri, BitmapCreateOptions.None, BitmapCacheOption.Default);
                return GetBestFrame(tiffloader.Frames);
            }
            catch
            {
                return null;
            }
        }
    }
}

/*
 * Supplies a BitmapScalingMode from XAML or code for a multi-frame TIFF resource. Each call
 * decodes the image, keys its frames by DPI and compares those keys with the screen DPI, which the
 * static constructor reads once. A frame that exactly matches the screen DPI gives
 * NearestNeighbor. Otherwise the result is the configured fallback, and any decoding failure gives
 * Unspecified.
 */
using System;
using System.Linq;
using System.Windows.Markup;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Keiki
{
    public class MultiDPIImageScalingMode : MarkupExtension
    {
        private Uri imageuri;
        private BitmapScalingMode fallbackscalingmode;

        #region Constructor

        public MultiDPIImageScalingMode(string path)
        {
            // The path is appended to the application pack root, so it must be relative to the
            // assembly's resources, e.g. "Images/icon.tif"; a malformed result throws here,
            // outside the try blocks.
            this.imageuri = new Uri("pack://application:,,,/" + path);
            this.fallbackscalingmode = BitmapScalingMode.LowQuality;
        }

        public MultiDPIImageScalingMode(string path, BitmapScalingMode scalingmode)
        {
            this.imageuri = new Uri("pack://application:,,,/" + path);
            this.fallbackscalingmode = scalingmode;
        }

        #endregion

        /// <summary>
        /// Passed to Compatibility.GetScreenCaps as the Win32 GetDeviceCaps indexes for logical
        /// pixels per inch on each axis.
        /// </summary>
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        private static int GetDPI(double dpix, double dpiy)
        {
            // Frame DPI is fractional, so it is rounded first: 95.6 by 96.0 becomes 96 by 96,
            // giving 96.
            return GetDPI((int)Math.Round(dpix), (int)Math.Round(dpiy));
        }

        private static int GetDPI(int dpix, int dpiy)
        {
            // The larger axis is used, so a 96 by 120 frame or screen counts as 120.
            return Math.Max(dpix, dpiy);
        }

        private static int DPIX;
        private static int DPIY;
        private static int DPI;

        /// <summary>
        /// Runs once per application domain, so a later change of screen DPI is not seen.
        /// </summary>
        static MultiDPIImageScalingMode()
        {
            DPIX = Compatibility.GetScreenCaps(LOGPIXELSX);
            DPIY = Compatibility.GetScreenCaps(LOGPIXELSY);
            DPI = GetDPI(DPIX, DPIY);
        }

        private BitmapScalingMode GetScalingMode(ReadOnlyCollection<BitmapFrame> frames)
        {
            SortedList<int, BitmapFrame> framesbydpi = new SortedList<int, BitmapFrame>();

            foreach (BitmapFrame frame in frames)
            {
                // Frames sharing a DPI key keep only the first one met.
                if (!framesbydpi.ContainsKey(GetDPI(frame.DpiX, frame.DpiY)))
                {
                    framesbydpi.Add(GetDPI(frame.DpiX, frame.DpiY), frame);
                }
            }

            // Keys ascend, so the loop stops at the first key at or above the screen DPI; e.g.
            // frames 96 and 144 on a 120 screen reach 144 and return the fallback.
            foreach (KeyValuePair<int, BitmapFrame> frame in framesbydpi)
            {
                if (frame.Key == DPI)
                {
                    return BitmapScalingMode.NearestNeighbor;
                }
                else if (DPI < frame.Key)
                {
                    return fallbackscalingmode;
                }
            }

            return fallbackscalingmode;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                // The file is decoded again on every call; a missing resource or non-TIFF data
                // lands in the catch.
                TiffBitmapDecoder tiff = new TiffBitmapDecoder(imageuri, BitmapCreateOptions.None, BitmapCacheOption.Default);
                return GetScalingMode(tiff.Frames);
            }
            catch
            {
                return BitmapScalingMode.Unspecified;
            }
        }

        #region Public Methods

        public BitmapScalingMode GetScalingMode()
        {
            try
            {
                TiffBitmapDecoder tiff = new TiffBitmapDecoder(imageuri, BitmapCreateOptions.None, BitmapCacheOption.Default);
                return GetScalingMode(tiff.Frames);
            }
            catch
            {
                return BitmapScalingMode.Unspecified;
            }
        }

        #endregion
    }
}

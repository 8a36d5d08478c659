/*
 * Draws a WPF radio button glyph from native theme data. Whenever the arranged size changes, it
 * paints every visual state into a GDI DIB section backed by a memory section and wraps each one
 * as a WPF bitmap, indexed by state number. Callbacks for mouse-over, pressed, enabled and checked
 * choose a target state. When animation applies, they record where the fade starts, look up a
 * duration in the shared table, and restart the transition timer and stopwatch.
 * DrawBackgroundAnimated then cross-fades the two state bitmaps by elapsed time. Without a theme
 * handle, frame-control drawing with a colour key and a later alpha pass stands in for themed
 * drawing.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Media = System.Windows.Media;

namespace Keiki
{
  public class NativeRadioButtonChrome : NativeButtonChromeBase
  {
    /// <summary>
    /// The numeric values act as the theme state ids passed to DrawThemeBackground, and they index
    /// images, transitionDurations and (minus one) hbitmaps. Value 0 is never a state, which is why
    /// those arrays are sized count + 1.
    /// </summary>
    enum RADIOBUTTONSTATES
    {
      RBS_UNCHECKEDNORMAL = 1,
      RBS_UNCHECKEDHOT = 2,
      RBS_UNCHECKEDPRESSED = 3,
      RBS_UNCHECKEDDISABLED = 4,
      RBS_CHECKEDNORMAL = 5,
      RBS_CHECKEDHOT = 6,
      RBS_CHECKEDPRESSED = 7,
      RBS_CHECKEDDISABLED = 8
    }
    /// <summary>
    /// The interaction level only; GetRadioButtonState combines it with the check flag to get one
    /// of the eight states above.
    /// </summary>
    enum RenderStates { Normal, Hot, Pressed, Disabled };
    /// <summary>
    /// Part id passed to every theme call for this glyph.
    /// </summary>
    protected const int BP_RADIOBUTTON = 2;

    /// <summary>
    /// oldState is where a fade starts, and currentState is its target. closestState is whichever
    /// of the two the last animated draw showed more strongly. Callbacks start new fades from
    /// closestState, so an interrupted fade begins from what is mostly on screen.
    /// </summary>
    RADIOBUTTONSTATES closestState,
      oldState,
      currentState;

    /// <summary>
    /// Shared by all instances and indexed [from, to] by state number. Row and column 0 and the
    /// diagonal stay 0, and the whole table stays 0 when there is no theme handle or the system is
    /// not Vista or later.
    /// </summary>
    protected static uint[,] transitionDurations;

    public static readonly DependencyProperty BackgroundProperty = Control.BackgroundProperty.AddOwner(
      typeof(NativeRadioButtonChrome), new FrameworkPropertyMetadata(
      null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RenderMouseOverProperty = DependencyProperty.Register(
      "RenderMouseOver",
      typeof(bool),
      typeof(NativeRadioButtonChrome),
      new FrameworkPropertyMetadata(false, new PropertyChangedCallback(OnRenderMouseOverChanged)));
    public static readonly DependencyProperty RenderPressedProperty = DependencyProperty.Register(
      "RenderPressed",
      typeof(bool),
      typeof(NativeRadioButtonChrome),
      new FrameworkPropertyMetadata(false, new PropertyChangedCallback(OnRenderPressedChanged)));
    public static readonly DependencyProperty RenderEnabledProperty = DependencyProperty.Register(
      "RenderEnabled",
      typeof(bool),
      typeof(NativeRadioButtonChrome),
      new FrameworkPropertyMetadata(false, new PropertyChangedCallback(OnRenderEnabledChanged)));
    public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
      "IsChecked",
      typeof(bool),
      typeof(NativeRadioButtonChrome),
      new FrameworkPropertyMetadata(false, new PropertyChangedCallback(OnIsCheckedChanged)));
    public static DependencyProperty AnimatedProperty = DependencyProperty.Register(
     "Animated",
     typeof(NativeChromeBase.AnimationSettings),
     typeof(NativeRadioButtonChrome),
     new UIPropertyMetadata(NativeChromeBase.AnimationSettings.Default));

    public NativeChromeBase.AnimationSettings Animated
    {
      get { return (NativeChromeBase.AnimationSettings)GetValue(AnimatedProperty); }
      set { SetValue(AnimatedProperty, value); }
    }
    /// <summary>
    /// Returns false without Vista or later and an active theme, whatever Animated holds. Default
    /// follows the system client-area animation setting, and otherwise only True animates.
    /// </summary>
    protected override bool Animates()
    {
      if (!NativeChromeBase.IsVistaPlus() || !NativeChromeBase.ThemeActive)
        return false;

      if (this.Animated == NativeChromeBase.AnimationSettings.Default)
        return SystemParameters.ClientAreaAnimation;
      else
        return this.Animated == NativeChromeBase.AnimationSettings.True;
    }

    /// <summary>
    /// UpdateThemeHandle runs here so that transitionDurations exists before any instance callback
    /// indexes it.
    /// </summary>
    static NativeRadioButtonChrome()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(NativeRadioButtonChrome), new FrameworkPropertyMetadata(typeof(NativeRadioButtonChrome)));
      IsEnabledProperty.OverrideMetadata(typeof(NativeRadioButtonChrome), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
      UpdateThemeHandle();
    }
    public NativeRadioButtonChrome()
    {
      // At construction the properties still hold their defaults, and RenderEnabled defaults to
      // false. So all three state fields start as RBS_UNCHECKEDDISABLED (4).
      var state = RenderStates.Normal;

      if (!RenderEnabled)
        state = RenderStates.Disabled;
      else if (RenderMouseOver)
        state = RenderStates.Hot;

      oldState = GetRadioButtonState(state, IsChecked);
      currentState = GetRadioButtonState(state, IsChecked);
      closestState = GetRadioButtonState(state, IsChecked);
      // Eight states plus the unused slot 0 gives length 9, so images[state] needs no offset.
      images = new BitmapSource[Enum.GetValues(typeof(RADIOBUTTONSTATES)).Length + 1];
    }

    public bool IsChecked
    {
      get { return (bool)GetValue(IsCheckedProperty); }
      set { SetValue(IsCheckedProperty, value); }
    }
    /// <summary>
    /// Fills the [from, to] table for every ordered pair of distinct states, 56 entries. The table
    /// must be re-read whenever the theme handle changes.
    /// </summary>
    static void SetTransitionDurations()
    {
      //Get durations.
      int c = Enum.GetValues(typeof(RADIOBUTTONSTATES)).Length + 1;
      transitionDurations = new uint[c, c];
      if (hTheme != IntPtr.Zero && NativeChromeBase.IsVistaPlus())
      {
        foreach (RADIOBUTTONSTATES s1 in Enum.GetValues(typeof(RADIOBUTTONSTATES)))
        {
          foreach (RADIOBUTTONSTATES s2 in Enum.GetValues(typeof(RADIOBUTTONSTATES)))
          {
            if (s1 != s2)
            {
              uint duration;
              NativeChromeBase.GetThemeTransitionDuration(hTheme,
                BP_RADIOBUTTON,
                (int)s1,
                (int)s2,
                NativeChromeBase.ThemeProperty.TMT_TRANSITIONDURATIONS,
                out duration);
              transitionDurations[(int)s1, (int)s2] = duration;
            }
          }
        }
      }
    }
    /// <summary>
    /// While pressed, no fade starts here. The later pressed change builds its target from the new
    /// IsChecked. A disabled chrome skips animation entirely.
    /// </summary>
    static void OnIsCheckedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
      var chrome = (NativeRadioButtonChrome)o;
      if (chrome.RenderEnabled)
      {
        if (chrome.Animates())
        {
          if (!chrome.RenderPressed)
          {
            chrome.oldState = chrome.closestState;
            chrome.currentState = GetRadioButtonState(
              chrome.RenderMouseOver ? RenderStates.Hot : RenderStates.Normal,
              chrome.IsChecked);
            chrome.transitiontimer.Stop();
            // Example: a hovered radio becoming checked fades from RBS_UNCHECKEDHOT (2) to
            // RBS_CHECKEDHOT (6) over transitionDurations[2, 6] milliseconds.
            chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
            chrome.transitiontimer.Start();
            chrome.transitionstopwatch.Restart();
          }
        }
        else
        {
          chrome.InvalidateVisual();
        }
      }
      else
      {
        // A disabled chrome shows the new check state at once, in its disabled look.
        chrome.oldState = chrome.currentState = chrome.closestState = GetRadioButtonState(RenderStates.Disabled, chrome.IsChecked);
        chrome.InvalidateVisual();
      }
    }

    /// <summary>
    /// Composes one fade frame into transitionHbitmap through mdcTemp. It first copies the target
    /// state's bitmap, then blends the old state's bitmap over it with constant alpha 255 - alpha.
    /// At alpha 0 the old state fully covers the target, and at 255 only the target remains. Both
    /// copies use the same device-pixel size, rounded from the DIU bounds. Example: 13 DIU at a
    /// ratio of 1.5 gives 19.5, which rounds to 20.
    /// </summary>
    void GetTransitionBitmap(RADIOBUTTONSTATES fromstate, RADIOBUTTONSTATES tostate,
      byte alpha, Rect bounds)
    {
      int width = (int)Math.Round(bounds.Width * NativeChromeBase.DPIratio),
        height = (int)Math.Round(bounds.Height * NativeChromeBase.DPIratio);

      //Copy bitmap of new state into second memory dc.
      NativeChromeBase.SelectObject(mdc, hbitmaps[(int)tostate - 1]);
      NativeChromeBase.SelectObject(mdcTemp, transitionHbitmap);
      // Full constant alpha, so this copy replaces whatever the previous frame left in the
      // transition bitmap.
      NativeChromeBase.BLENDFUNCTION blend = new NativeChromeBase.BLENDFUNCTION(0, 0, 255, 0);
      NativeChromeBase.AlphaBlend(mdcTemp, 0, 0, width, height,
        mdc, 0, 0, width, height, blend);

      //Copy bitmap of old state into transition dc that alpha blends 
      //it with the current state in the second memory dc.
      NativeChromeBase.SelectObject(mdc, hbitmaps[(int)fromstate - 1]);
      NativeChromeBase.BLENDFUNCTION blend1 = new NativeChromeBase.BLENDFUNCTION(0, 0, (byte)(255 - alpha), 0);
      NativeChromeBase.AlphaBlend(mdcTemp, 0, 0, width, height,
        mdc, 0, 0, width, height, blend1);
    }
    /// <summary>
    /// The base refresh must come first, because SetTransitionDurations reads hTheme.
    /// </summary>
    protected static void UpdateThemeHandle()
    {
      NativeButtonChromeBase.UpdateThemeHandle();
      SetTransitionDurations();
    }
    /// <summary>
    /// The default branch is reached only by values outside the four named render states.
    /// </summary>
    static RADIOBUTTONSTATES GetRadioButtonState(RenderStates state, bool ischecked)
    {
      switch (state)
      {
        case RenderStates.Normal:
          return ischecked ? RADIOBUTTONSTATES.RBS_CHECKEDNORMAL : RADIOBUTTONSTATES.RBS_UNCHECKEDNORMAL;
        case RenderStates.Hot:
          return ischecked ? RADIOBUTTONSTATES.RBS_CHECKEDHOT : RADIOBUTTONSTATES.RBS_UNCHECKEDHOT;
        case RenderStates.Pressed:
          return ischecked ? RADIOBUTTONSTATES.RBS_CHECKEDPRESSED : RADIOBUTTONSTATES.RBS_UNCHECKEDPRESSED;
        case RenderStates.Disabled:
          return ischecked ? RADIOBUTTONSTATES.RBS_CHECKEDDISABLED : RADIOBUTTONSTATES.RBS_UNCHECKEDDISABLED;
        default:
          return RADIOBUTTONSTATES.RBS_UNCHECKEDNORMAL;
      }
    }
    /// <summary>
    /// Sizes of 4 or less in either dimension draw nothing. Equal old and current states draw the
    /// cached image directly.
    /// </summary>
    protected override void DrawBackgroundAnimated(DrawingContext dc, ref Rect bounds)
    {
      if (bounds.Width > 4 && bounds.Height > 4)
      {
        if (oldState == currentState)
        {
          dc.DrawImage(images[(int)currentState], bounds);
        }
        else
        {
          // Divided as a double, so alpha rises with the share of the transition time elapsed.
          byte alpha = (byte)Math.Min(255, 255.0 * ((double)transitionstopwatch.ElapsedMilliseconds / transitiontime));
          // The halfway point flips closestState, so a callback fired mid-fade starts the next
          // fade from whichever image is more visible.
          if (alpha < 128)
            closestState = oldState;
          else
            closestState = currentState;

          GetTransitionBitmap(oldState, currentState, alpha, bounds);
          // GDI has just written the shared memory section, so WPF must be told to re-read it
          // before drawing.
          transitionBitmap.Invalidate();
          dc.DrawImage(transitionBitmap, bounds);
        }
      }
    }
    /// <summary>
    /// Hover changes are ignored while pressed, so the pressed look holds until release. The target
    /// is hot or normal for the current check state.
    /// </summary>
    static void OnRenderMouseOverChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
      var chrome = (NativeRadioButtonChrome)o;
      if (chrome.RenderEnabled)
      {
        if (chrome.Animates())
        {
          if (!chrome.RenderPressed)
          {
            chrome.oldState = chrome.closestState;
            chrome.currentState = GetRadioButtonState(
              chrome.RenderMouseOver ? RenderStates.Hot : RenderStates.Normal,
              chrome.IsChecked);
            chrome.transitiontimer.Stop();
            chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
            chrome.transitiontimer.Start();
            chrome.transitionstopwatch.Restart();
          }
        }
        else
        {
          chrome.InvalidateVisual();
        }
      }
    }
    /// <summary>
    /// No pressed guard here, and pressed outranks hot when choosing the target. Releasing
    /// therefore fades back to hot or normal.
    /// </summary>
    static void OnRenderPressedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
      var chrome = (NativeRadioButtonChrome)o;
      if (chrome.RenderEnabled)
      {
        if (chrome.Animates())
        {
          chrome.oldState = chrome.closestState;
          chrome.currentState = GetRadioButtonState(
            chrome.RenderPressed ? RenderStates.Pressed :
              chrome.RenderMouseOver ? RenderStates.Hot : RenderStates.Normal,
            chrome.IsChecked);
          chrome.transitiontimer.Stop();
          chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
          chrome.transitiontimer.Start();
          chrome.transitionstopwatch.Restart();
        }
        else
        {
          chrome.InvalidateVisual();
        }
      }
    }
    /// <summary>
    /// Picks the target from IsEnabled, not RenderEnabled, and runs whether or not RenderEnabled is
    /// set.
    /// </summary>
    static void OnRenderEnabledChanged(DependencyObject
      o, DependencyPropertyChangedEventArgs e)
    {
      var chrome = (NativeRadioButtonChrome)o;
      if (chrome.Animates())
      {
        chrome.oldState = chrome.closestState;
        chrome.currentState = GetRadioButtonState(
          chrome.IsEnabled ? RenderStates.Normal : RenderStates.Disabled, chrome.IsChecked);
        chrome.transitiontimer.Stop();
        chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
        chrome.transitiontimer.Start();
        chrome.transitionstopwatch.Restart();
      }
      else
      {
        chrome.InvalidateVisual();
      }
    }

    public bool RenderMouseOver
    {
      get { return (bool)GetValue(RenderMouseOverProperty); }
      set { SetValue(RenderMouseOverProperty, value); }
    }
    public bool RenderPressed
    {
      get { return (bool)GetValue(RenderPressedProperty); }
      set { SetValue(RenderPressedProperty, value); }
    }
    public bool RenderEnabled
    {
      get { return (bool)GetValue(RenderEnabledProperty); }
      set { SetValue(RenderEnabledProperty, value); }
    }

    /// <summary>
    /// Bitmaps are rebuilt only when the arranged size differs from the last one. currentbounds is
    /// the size UpdateBitmaps reads.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
      if (!finalSize.Equals(oldSize))
      {
        currentbounds = finalSize;
        oldSize = finalSize;
        UpdateBitmaps();
        firstrender = false;
      }
      return finalSize;
    }
    protected override Size MeasureOverride(Size availableSize)
    {
      // Requests the smaller of 13 and the DIU equivalent of 20 pixels in each dimension.
      double size = Compatibility.PixelToDIU(20);
      return new Size(Math.Min(13, size), Math.Min(13, size));
    }

    /// <summary>
    /// Static drawing picks the state by priority: disabled, then pressed, then hot. Hot is used
    /// only with a theme handle; without one, the hot images are drawn with the same frame flags as
    /// normal.
    /// </summary>
    protected override void DrawBackground(DrawingContext dc, ref Rect bounds)
    {
      if (bounds.Width > 4 && bounds.Height > 4)
      {
        RADIOBUTTONSTATES state;
        state = GetRadioButtonState(RenderStates.Normal, IsChecked);
        if (!this.IsEnabled)
          state = GetRadioButtonState(RenderStates.Disabled, IsChecked);
        else if (RenderPressed)
          state = GetRadioButtonState(RenderStates.Pressed, IsChecked);
        else if (RenderMouseOver && hTheme != IntPtr.Zero)
          state = GetRadioButtonState(RenderStates.Hot, IsChecked);
        dc.DrawImage(images[(int)state], bounds);
      }
    }
    /// <summary>
    /// Frees the previous GDI bitmaps and memory sections, then builds one section and DIB per
    /// state plus one for the fade. It draws each state into its DIB and wraps each section as a
    /// WPF bitmap in images.
    /// </summary>
    protected override void UpdateBitmaps()
    {
      int width = (int)Math.Round(currentbounds.Width * NativeChromeBase.DPIratio),
        height = (int)Math.Round(currentbounds.Height * NativeChromeBase.DPIratio);
      // Without a theme, the frame-control drawing supplies no alpha, so the section is read as
      // Bgr32 and alpha is rebuilt below.
      var pixelformat = hTheme == IntPtr.Zero ? PixelFormats.Bgr32 : PixelFormats.Pbgra32;
      int BitsPerPixel = pixelformat.BitsPerPixel;
      // Example: a width of 20 at 32 bits gives a stride of 80 bytes, and a height of 20 gives an
      // imageSize of 1600.
      int stride = width * ((BitsPerPixel + 7) / 8);
      uint imageSize = (uint)(stride * height);
      int InvalidHandleValue = -1;
      NativeChromeBase.BITMAPV5HEADER bi = new NativeChromeBase.BITMAPV5HEADER();
      bi.bV5Size = (uint)Marshal.SizeOf(bi);
      bi.bV5Width = width;
      // A negative height makes a top-down DIB, so GDI's rows match the top-first row order WPF
      // reads from the section.
      bi.bV5Height = -height;
      bi.bV5Planes = 1;
      bi.bV5BitCount = 32;
      bi.bV5AlphaMask = 0xFF000000;
      bi.bV5RedMask = 0x00FF0000;
      bi.bV5GreenMask = 0x0000FF00;
      bi.bV5BlueMask = 0x000000FF;

      uint dfc = NativeChromeBase.DFC_BUTTON;
      uint dfcs_checked = NativeChromeBase.DFCS_CHECKED;
      uint dfcs_buttonradio = 0x0004;
      uint dfcs_transparent = NativeChromeBase.DFCS_TRANSPARENT;
      uint dfcs_inactive = NativeChromeBase.DFCS_INACTIVE;
      uint dfcs_pushed = NativeChromeBase.DFCS_PUSHED;
      uint dfcs_flags = 0;
      NativeChromeBase.RECT bounds = new NativeChromeBase.RECT()
      {
        _Bottom = height,
        _Left = 0,
        _Right = width,
        _Top = 0
      };

      IntPtr handle = IntPtr.Zero;
      // Bitmaps are deselected first, because GDI will not delete a bitmap still selected into a
      // DC.
      DeselectBitmaps();
      if (hbitmaps != null)
      {
        for (int i = 0; i < hbitmaps.Length; i++)
        {
          if (hbitmaps[i] != IntPtr.Zero)
          {
            NativeChromeBase.DeleteObject(hbitmaps[i]);
            hbitmaps[i] = IntPtr.Zero;
          }
        }
      }
      if (memsections != null)
      {
        for (int i = 0; i < memsections.Length; i++)
        {
          if (memsections[i] != IntPtr.Zero)
          {
            NativeChromeBase.CloseHandle(memsections[i]);
            memsections[i] = IntPtr.Zero;
          }
        }
      }

      // The section close is guarded by the bitmap handle, so this block must run before the next
      // one clears transitionHbitmap.
      if (transitionHbitmap != IntPtr.Zero)
      {
        NativeChromeBase.CloseHandle(transitionMemsection);
        transitionMemsection = IntPtr.Zero;
      }
      if (transitionHbitmap != IntPtr.Zero)
      {
        NativeChromeBase.DeleteObject(transitionHbitmap);
        transitionHbitmap = IntPtr.Zero;
      }

      //Create a new memory section to store each drawn state, and a new GDI bitmap with that section
      //as its backing store.
      hbitmaps = new IntPtr[images.Length - 1];
      memsections = new IntPtr[images.Length - 1];

      // A -1 file handle gives a pagefile-backed section. The DIB section and the WPF bitmap share
      // this memory, so GDI drawing shows up in WPF after Invalidate.
      transitionMemsection = NativeChromeBase.CreateFileMapping(new IntPtr(InvalidHandleValue), IntPtr.Zero,
        NativeChromeBase.FileMapProtection.PageReadWrite, 0, imageSize, null);
      transitionHbitmap = NativeChromeBase.CreateDIBSection(NativeChromeBase.hdc, ref bi,
        0, out handle, transitionMemsection, 0);

      //Create a bitmap source from the memory section for WPF to 
      //use when rendering.
      transitionBitmap = Imaging.CreateBitmapSourceFromMemorySection(transitionMemsection,
        bounds.Width,
        bounds.Height, pixelformat, stride, 0) as InteropBitmap;

      // i runs 1 to 8 and is passed straight to DrawThemeBackground as the state id.
      for (int i = 1; i < images.Length; i++)
      {
        memsections[i - 1] = NativeChromeBase.CreateFileMapping(new IntPtr(InvalidHandleValue),
          IntPtr.Zero, NativeChromeBase.FileMapProtection.PageReadWrite, 0, imageSize, null);
        hbitmaps[i - 1] = NativeChromeBase.CreateDIBSection(NativeChromeBase.hdc, ref bi,
          0, out handle, memsections[i - 1], 0);

        //Select the created bitmap into the memory DC, then draw the radio button state into the memory buffer.
        NativeChromeBase.SelectObject(mdc, hbitmaps[i - 1]);
        if (hTheme != IntPtr.Zero)
        {
          NativeChromeBase.DrawThemeBackground(hTheme, mdc, BP_RADIOBUTTON, i, ref bounds, ref bounds);
        }
        else
        {
          // Example: i = 7 (checked pressed) gives buttonradio | transparent | pushed | checked.
          dfcs_flags = dfcs_buttonradio | dfcs_transparent;
          if (i == (int)RADIOBUTTONSTATES.RBS_CHECKEDDISABLED || i == (int)RADIOBUTTONSTATES.RBS_UNCHECKEDDISABLED)
            dfcs_flags |= dfcs_inactive;
          if (i == (int)RADIOBUTTONSTATES.RBS_CHECKEDPRESSED || i == (int)RADIOBUTTONSTATES.RBS_UNCHECKEDPRESSED)
            dfcs_flags |= dfcs_pushed;
          if (i == (int)RADIOBUTTONSTATES.RBS_CHECKEDNORMAL ||
            i == (int)RADIOBUTTONSTATES.RBS_CHECKEDHOT ||
            i == (int)RADIOBUTTONSTATES.RBS_CHECKEDPRESSED ||
            i == (int)RADIOBUTTONSTATES.RBS_CHECKEDDISABLED)
            dfcs_flags |= dfcs_checked;

          // The frame control is drawn at 12 logical pixels scaled by DPIratio, so 18 pixels at a
          // ratio of 1.5. Any space beyond that keeps the key colour.
          NativeChromeBase.RECT checkbounds = new NativeChromeBase.RECT()
          {
            _Top = 0,
            _Bottom = (int)Math.Round(12 * NativeChromeBase.DPIratio),
            _Left = 0,
            _Right = (int)Math.Round(12 * NativeChromeBase.DPIratio)
          };

          // This brush paints the key colour 0x00FF00FF that the pixel pass below treats as
          // transparent.
          IntPtr keybrush = NativeChromeBase.CreateSolidBrush(0x00FF00FF);
          NativeChromeBase.SelectObject(mdcTemp, transitionHbitmap);
          // The whole bitmap is filled with the key colour first, so pixels the frame control
          // leaves untouched can be found and left transparent.
          NativeChromeBase.FillRect(mdc, ref bounds, keybrush);
          //If the current theme doesn't support the theme, we can fake it with frame control styles magic.
          NativeChromeBase.DrawFrameControl(mdc, ref checkbounds, dfc, dfcs_flags);
          NativeChromeBase.DeleteObject(keybrush);
        }
      }
      for (int i = 1; i < images.Length; i++)
      {
        var image = Imaging.CreateBitmapSourceFromMemorySection(memsections[i - 1],
             bounds.Width,
             bounds.Height, pixelformat, stride, 0);
        // GDI leaves the alpha bytes unset, so alpha is repaired on a copy of the pixels.
        if (hTheme == IntPtr.Zero)
        {
          //GDI can only draw to device dependant bitmaps.
          //Must convert colors back to opaque.
          byte[] pixels = new byte[bounds.Height * stride];
          image.CopyPixels(pixels, stride, 0);

          // Each 4-byte pixel whose blue, green and red differ from 255, 0, 255 becomes opaque.
          // Key pixels keep the alpha byte GDI wrote.
          for (int k = 0; k < pixels.Length / 4; k++)
          {
            //0x00FF00FF reads BGRA.
            if (pixels[k * 4] != 255 || pixels[k * 4 + 1] != 0 || pixels[k * 4 + 2] != 255)
              pixels[k * 4 + 3] = 255;
          }
          // The fixed pixels are wrapped as Bgra32 so their alpha is honoured. This copy no longer
          // shares the memory section.
          image = BitmapSource.Create(bounds.Width, bounds.Height,
            NativeChromeBase.DPIX, NativeChromeBase.DPIY, PixelFormats.Bgra32, null, pixels, stride);
        }

        // Stored at index i, so images[state] matches the enum value used by both draw methods.
        images[i] = image;
      }
    }
  }
}

/*
 * Draws the border of a native Windows edit box as a WPF element: each state of the visual-styles
 * edit border is painted once through GDI into a DIB section that shares a memory section with a
 * WPF bitmap, and the drawing methods only pick or blend those bitmaps. Size changes reach
 * UpdateBitmaps through ArrangeOverride, which rebuilds the per-state bitmaps at the current
 * device-pixel size. The RenderMouseOver, RenderDefaulted and RenderEnabled callbacks choose a
 * target state. When Animates allows, they start a timed transition from closestState, which
 * DrawBackgroundAnimated cross-fades using elapsed stopwatch time against a duration read from the
 * theme. Layout places the child in the theme's content rectangle and falls back to system border
 * metrics when no theme handle is open.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Controls;
namespace Keiki
{
	/// <summary>
	/// State values 1 to 4 index images and transitionDurations directly, and slot 0 of both is
	/// never filled; hbitmaps and memsections have no spare slot, so they are indexed by state
	/// minus one.
	/// </summary>
	public class NativeEditChrome : NativeEditChromeBase
	{
		/// <summary>
		/// Part state ids for EP_EDITTEXT; only ETS_NORMAL is used, as the state passed when
		/// measuring extents and content rectangles.
		/// </summary>
		private enum EDITTEXTSTATES
		{
			ETS_NORMAL = 1,
			ETS_HOT,
			ETS_SELECTED,
			ETS_DISABLED,
			ETS_FOCUSED,
			ETS_READONLY,
			ETS_ASSIST,
			ETS_CUEBANNER
		}
		protected const int EP_EDITTEXT = 1;

		/// <summary>
		/// State ids for the EP_EDITBORDER_NOSCROLL part; their count plus one sizes images and
		/// transitionDurations.
		/// </summary>
		private enum EDITBORDER_NOSCROLLSTATES
		{
			EPSN_NORMAL = 1,
			EPSN_HOT,
			EPSN_FOCUSED,
			EPSN_DISABLED
		}
		protected const int EP_EDITBORDER_NOSCROLL = 6;

		private const int COLOR_WINDOW = 5;
		private const uint EDGE_SUNKEN = 10;
		private const uint BF_RECT = 15;

		/// <summary>
		/// closestState is whichever end of the running transition is currently more visible; each
		/// property callback starts the next transition from it, so an interrupted fade continues
		/// from what is on screen rather than from oldState.
		/// </summary>
		private RenderStates closestState = RenderStates.Normal;
		private RenderStates oldState = RenderStates.Normal;
		private RenderStates currentState = RenderStates.Normal;
		/// <summary>
		/// Values match the EPSN ids one for one, which lets the callbacks index
		/// transitionDurations with a RenderStates value cast to int.
		/// </summary>
		private enum RenderStates
		{
			Normal = 1,
			Hot,
			Focused,
			Disabled
		}
		/// <summary>
		/// Any value outside the four cases falls back to EPSN_NORMAL.
		/// </summary>
		private static EDITBORDER_NOSCROLLSTATES GetRenderState(RenderStates state)
		{
			switch (state)
			{
				case RenderStates.Normal:
				{
					return EDITBORDER_NOSCROLLSTATES.EPSN_NORMAL;
				}
				case RenderStates.Hot:
				{
					return EDITBORDER_NOSCROLLSTATES.EPSN_HOT;
				}
				case RenderStates.Focused:
				{
					return EDITBORDER_NOSCROLLSTATES.EPSN_FOCUSED;
				}
				case RenderStates.Disabled:
				{
					return EDITBORDER_NOSCROLLSTATES.EPSN_DISABLED;
				}
			}

			return EDITBORDER_NOSCROLLSTATES.EPSN_NORMAL;
		}
		/// <summary>
		/// Indexed [from, to] by state id; the diagonal and row and column 0 stay 0, and the whole
		/// table stays 0 when no theme handle is open or the system is older than Vista.
		/// </summary>
		protected static uint[,] transitionDurations;
		public new static readonly DependencyProperty BackgroundProperty;
		public static readonly DependencyProperty RenderMouseOverProperty;
		public static readonly DependencyProperty RenderEnabledProperty;
		public static readonly DependencyProperty RenderDefaultedProperty;
		public static readonly DependencyProperty RenderReadOnlyProperty;

		/// <summary>
		/// Toggles animations for colour transitions between certain control states
		/// <see cref="Animated"/>
		/// Use AnimationSettings.True to enable, or AnimationSettings.False to disable animation
		/// This default is usually true, but changes depending on the current OS, and value of
		/// SystemParameters.ClientAreaAnimation
		/// </summary>
		public new AnimationSettings Animated
		{
			get
			{
				return (AnimationSettings)GetValue(AnimatedProperty);
			}
			set
			{
				SetValue(AnimatedProperty, value);
			}
		}
		public static DependencyProperty AnimatedProperty;
		/// <summary>
		/// Animation needs Vista or later with a theme active; AnimationSettings.Default defers to
		/// SystemParameters.ClientAreaAnimation, while True and False force the choice.
		/// </summary>
		protected override bool Animates()
		{
			if (!IsVistaPlus() || !ThemeActive)
			{
				return false;
			}

			if (Animated == AnimationSettings.Default)
			{
				return SystemParameters.ClientAreaAnimation;
			}
			else
			{
				return (Animated == AnimationSettings.True);
			}
		}
		static NativeEditChrome()
		{
			// This OverrideMetadata call tells the system that this element wants to provide
			// a style that is different than its base class.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(NativeEditChrome),
				new FrameworkPropertyMetadata(typeof(NativeEditChrome)));
			BackgroundProperty = Control.BackgroundProperty.AddOwner(
				typeof(NativeEditChrome),
				new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
			RenderMouseOverProperty = DependencyProperty.Register(
				"RenderMouseOver", typeof(bool), typeof(NativeEditChrome),
				new FrameworkPropertyMetadata(false, OnRenderMouseOverChanged));
			RenderDefaultedProperty = DependencyProperty.Register(
				"RenderDefaulted", typeof(bool), typeof(NativeEditChrome),
				new FrameworkPropertyMetadata(false, OnRenderDefaultedChanged));
			RenderEnabledProperty = DependencyProperty.Register(
				"RenderEnabled", typeof(bool), typeof(NativeEditChrome),
				new FrameworkPropertyMetadata(false, OnRenderEnabledChanged));
			// AffectsRender makes an IsEnabled change trigger a redraw; DrawBackground reads
			// IsEnabled, not RenderEnabled.
			Control.IsEnabledProperty.OverrideMetadata(typeof(NativeEditChrome),
				new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
			AnimatedProperty = DependencyProperty.Register("Animated", typeof(AnimationSettings), typeof(NativeEditChrome),
			new UIPropertyMetadata(AnimationSettings.Default));
			// Calling this last fills transitionDurations once per type, before any instance is
			// drawn.
			UpdateThemeHandle();
		}
		/// <summary>
		/// All three state fields get one value, so DrawBackgroundAnimated sees no transition until
		/// a callback starts one. With RenderEnabled registered with a default of false, the
		/// Disabled branch is taken unless a value is already in effect.
		/// </summary>
		public NativeEditChrome()
		{
			var first_state = RenderStates.Normal;
			if (!RenderEnabled)
			{
				first_state = RenderStates.Disabled;
			}
			else if (RenderMouseOver)
			{
				first_state = RenderStates.Hot;
			}
			oldState = first_state;
			currentState = first_state;
			closestState = first_state;
			// Four border states plus one gives five slots, so images[1] through images[4] line up
			// with the state ids.
			images = new BitmapSource[Enum.GetValues(typeof(EDITBORDER_NOSCROLLSTATES)).Length + 1];
		}

		private static void SetTransitionDurations()
		{
			int statesize = Enum.GetValues(typeof(EDITBORDER_NOSCROLLSTATES)).Length + 1;
			transitionDurations = new uint[statesize, statesize];
			if (hTheme != IntPtr.Zero && IsVistaPlus())
			{
				foreach (EDITBORDER_NOSCROLLSTATES fromstate in Enum.GetValues(typeof(EDITBORDER_NOSCROLLSTATES)))
				{
					foreach (EDITBORDER_NOSCROLLSTATES tostate in Enum.GetValues(typeof(EDITBORDER_NOSCROLLSTATES)))
					{
						if (fromstate != tostate)
						{
							uint time;
							GetThemeTransitionDuration(hTheme,
								EP_EDITBORDER_NOSCROLL,
								(int)fromstate,
								(int)tostate,
								TMT_TRANSITIONDURATIONS,
								out time);
							transitionDurations[(int)fromstate, (int)tostate] = time;
						}
					}
				}
			}
		}
		/// <summary>
		/// Builds the cross-fade in transitionHbitmap: the target state is copied at full opacity,
		/// then the source state is blended over it at 255 - alpha. At alpha 0 the result is the
		/// source alone and at 255 the target alone; at 64 the source still supplies 191/255 of
		/// each pixel. Width and height must match the device-pixel size UpdateBitmaps used.
		/// </summary>
		private void GetTransitionBitmap(
			EDITBORDER_NOSCROLLSTATES fromstate,
			EDITBORDER_NOSCROLLSTATES tostate,
			byte alpha,
			Rect bounds)
		{
			int width = (int)Math.Round(bounds.Width * DPIratio);
			int height = (int)Math.Round(bounds.Height * DPIratio);
			SelectObject(mdc, hbitmaps[(int)tostate - 1]);
			SelectObject(mdcTemp, transitionHbitmap);
			BLENDFUNCTION blendFunction = new BLENDFUNCTION(
				AC_SRC_OVER, // BlendOp
				0, // Flags
				255, // SourceConstantAlpha
				0); // AlphaFormat

			AlphaBlend(
				mdcTemp,
				0,
				0,
				width,
				height,
				mdc,
				0,
				0,
				width,
				height,
				blendFunction);

			SelectObject(mdc, hbitmaps[(int)fromstate - 1]);
			BLENDFUNCTION blendFunction2 = new BLENDFUNCTION(
				AC_SRC_OVER, // BlendOp
				0, // Flags
				(byte)(255 - alpha), // SourceConstantAlpha
				0); // AlphaFormat

			AlphaBlend(
				mdcTemp,
				0,
				0,
				width,
				height,
				mdc,
				0,
				0,
				width,
				height,
				blendFunction2);
		}
		new protected static void UpdateThemeHandle()
		{
			NativeEditChromeBase.UpdateThemeHandle();
			SetTransitionDurations();
		}
		protected override void DrawBackgroundAnimated(DrawingContext dc, ref Rect bounds)
		{
			if (bounds.Width > 4 && bounds.Height > 4)
			{
				if (oldState == currentState)
				{
					dc.DrawImage(images[(int)currentState], bounds);
					return;
				}
				// Elapsed time as a share of transitiontime, scaled to 0–255 and capped at 255
				// once the duration has passed: 50 ms into a 200 ms transition gives 63.75, stored
				// as 63.
				byte alpha = (byte)Math.Min(255, (255.0 * ((double)transitionstopwatch.ElapsedMilliseconds / transitiontime)));
				// Crossing the halfway point switches closestState to the target, so a callback
				// fired now starts its fade from the state that dominates the image.
				if (alpha < 128)
				{
					closestState = oldState;
				}
				else
				{
					closestState = currentState;
				}
				GetTransitionBitmap(GetRenderState(oldState), GetRenderState(currentState), alpha, bounds);
				// The DIB and transitionBitmap share one memory section; Invalidate makes WPF
				// re-read the pixels GDI just wrote instead of showing the previous frame.
				transitionBitmap.Invalidate();
				dc.DrawImage(transitionBitmap, bounds);
			}
		}
		/// <summary>
		/// Ignored while RenderEnabled is false. While the mouse is over the element Hot takes
		/// priority, so no transition starts; OnRenderMouseOverChanged picks Focused or Normal when
		/// the mouse leaves.
		/// </summary>
		private static void OnRenderDefaultedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			var c = (NativeEditChrome)o;
			if (c.RenderEnabled)
			{
				if (c.Animates())
				{
					if (!c.RenderMouseOver)
					{
						c.oldState = c.closestState;
						c.currentState = c.RenderDefaulted ? RenderStates.Focused : RenderStates.Normal;
						// Stopping and starting the timer and restarting the stopwatch resets the
						// fade clock, so alpha counts from 0 for the new pair of states.
						c.transitiontimer.Stop();
						c.transitiontime = transitionDurations[(int)c.oldState, (int)c.currentState];
						c.transitiontimer.Start();
						c.transitionstopwatch.Restart();
					}
				}
				else
				{
					c.InvalidateVisual();
				}
			}
		}
		/// <summary>
		/// Target priority here is Hot, then Focused when RenderDefaulted is set, then Normal.
		/// </summary>
		private static void OnRenderMouseOverChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			var c = (NativeEditChrome)o;
			if (c.RenderEnabled)
			{
				if (c.Animates())
				{
					c.oldState = c.closestState;
					c.currentState = c.RenderMouseOver ? RenderStates.Hot : (c.RenderDefaulted ? RenderStates.Focused : RenderStates.Normal);
					c.transitiontimer.Stop();
					c.transitiontime = transitionDurations[(int)c.oldState, (int)c.currentState];
					c.transitiontimer.Start();
					c.transitionstopwatch.Restart();
				}
				else
				{
					c.InvalidateVisual();
				}
			}
		}
		/// <summary>
		/// Runs even while disabled, since this callback is the one that leaves the Disabled state;
		/// re-enabling always targets Normal, whatever RenderMouseOver or RenderDefaulted hold.
		/// </summary>
		private static void OnRenderEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			var c = (NativeEditChrome)o;
			if (c.Animates())
			{
				c.oldState = c.closestState;
				c.currentState = c.RenderEnabled ? RenderStates.Normal : RenderStates.Disabled;
				c.transitiontimer.Stop();
				c.transitiontime = transitionDurations[(int)c.oldState, (int)c.currentState];
				c.transitiontimer.Start();
				c.transitionstopwatch.Restart();
			}
			else
			{
				c.InvalidateVisual();
			}
		}
		public bool RenderMouseOver
		{
			get
			{
				return (bool)GetValue(RenderMouseOverProperty);
			}
			set
			{
				SetValue(RenderMouseOverProperty, value);
			}
		}
		public bool RenderDefaulted
		{
			get
			{
				return (bool)GetValue(RenderDefaultedProperty);
			}
			set
			{
				SetValue(RenderDefaultedProperty, value);
			}
		}
		public bool RenderEnabled
		{
			get
			{
				return (bool)GetValue(RenderEnabledProperty);
			}
			set
			{
				SetValue(RenderEnabledProperty, value);
			}
		}
		protected override Size ArrangeOverride(Size finalSize)
		{
			UIElement child = Child;
			if (child != null)
			{
				Rect contentRect = GetContentRect(finalSize);
				child.Arrange(contentRect);
			}
			if (!finalSize.Equals(oldSize))
			{
				currentbounds = finalSize;
				oldSize = finalSize;
				if (firstrender)
				{
					// The first size is drawn at once so there is something to show; later size
					// changes stop and restart updatetimer instead of rebuilding on every layout
					// pass.
					UpdateBitmaps();
					firstrender = false;
				}
				else
				{
					updatetimer.Stop();
					updatetimer.Start();
				}
			}
			return finalSize;
		}
		/// <summary>
		/// Measures the child inside the area the border leaves, then reports the child's desired
		/// size grown by the border through GetBackgroundRect; unthemed with 4-pixel borders, a
		/// child wanting 100×20 yields 108×28. With no child it asks for at most 4×4, which the
		/// drawing methods treat as too small to draw.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			UIElement child = Child;
			if (child != null)
			{
				Rect contentRect = GetContentRect(availableSize);
				child.Measure(new Size(contentRect.Width, contentRect.Height));
				Size desiredSize = child.DesiredSize;
				Rect backgroundRect = GetBackgroundRect(desiredSize);
				Size backgroundSize = new Size(backgroundRect.Width, backgroundRect.Height);
				desiredSize.Width = backgroundSize.Width;
				desiredSize.Height = backgroundSize.Height;
				return desiredSize;
			}
			return new Size(Math.Min(4, availableSize.Width), Math.Min(4, availableSize.Height));
		}
		protected Rect GetBackgroundRect(Size contentSize)
		{
			return GetBackgroundRect(new Rect(0, 0, contentSize.Width, contentSize.Height));
		}
		protected Rect GetBackgroundRect(Rect contentRect)
		{
			Rect returnRect;
			// Content coordinates are scaled to device pixels for the theme API, which returns the
			// full background rectangle enclosing that content; the result is scaled back and
			// rounded to whole DIPs. Vista and later measure the no-scroll border part, and
			// earlier systems the plain edit text part.
			if (hTheme != IntPtr.Zero)
			{
				var backgroundrect = new RECT();
				backgroundrect._Left = (int)Math.Round(contentRect.Left * DPIratio);
				backgroundrect._Top = (int)Math.Round(contentRect.Top * DPIratio);
				backgroundrect._Right = (int)Math.Round(contentRect.Right * DPIratio);
				backgroundrect._Bottom = (int)Math.Round(contentRect.Bottom * DPIratio);
				RECT output;
				GetThemeBackgroundExtent(
					hTheme,
					hdc,
					IsVistaPlus() ? EP_EDITBORDER_NOSCROLL : EP_EDITTEXT,
					(int)EDITTEXTSTATES.ETS_NORMAL,
					ref backgroundrect,
					out output);
				returnRect = new Rect(
					new Point(Math.Round(output._Left / DPIratio),
					Math.Round(output._Top / DPIratio)),
					new Point(Math.Round(output._Right / DPIratio),
					Math.Round(output._Bottom / DPIratio)));
			}
			else
			{
				// Without a theme the rectangle grows by the thick border metrics on every side:
				// content (0,0)-(100,20) with borders of 4 gives (-4,-4)-(104,24).
				Size borderSize = new Size(SystemParameters.ThickVerticalBorderWidth, SystemParameters.ThickHorizontalBorderHeight);
				returnRect = new Rect(
								new Point(contentRect.Left - borderSize.Width, contentRect.Top - borderSize.Height),
								new Point(contentRect.Right + borderSize.Width, contentRect.Bottom + borderSize.Height));
			}
			return returnRect;
		}
		protected Rect GetContentRect(Size boundingSize)
		{
			return GetContentRect(new Rect(0, 0, boundingSize.Width, boundingSize.Height));
		}
		/// <summary>
		/// The inverse of GetBackgroundRect: from the outer rectangle it finds the area left for
		/// the child.
		/// </summary>
		protected Rect GetContentRect(Rect boundingRect)
		{
			Rect returnRect;
			if (hTheme != IntPtr.Zero)
			{
				int width;
				// Infinite layout space, which Measure may pass, becomes int.MaxValue; multiplying
				// by DPIratio can exceed the int range, so the products are clamped before the
				// cast.
				if (double.IsInfinity(boundingRect.Width))
				{
					width = int.MaxValue;
				}
				else
				{
					width = (int)Math.Round(boundingRect.Width);
				}
				int height;
				if (double.IsInfinity(boundingRect.Height))
				{
					height = int.MaxValue;
				}
				else
				{
					height = (int)Math.Round(boundingRect.Height);
				}

				// The rectangle always starts at 0,0, so boundingRect.Left and Top do not affect
				// this path.
				var backgroundrect = new RECT();
				backgroundrect._Left = 0;
				backgroundrect._Top = 0;
				backgroundrect._Right = (int)Math.Min(int.MaxValue, Math.Ceiling(width * DPIratio));
				backgroundrect._Bottom = (int)Math.Min(int.MaxValue, Math.Ceiling(height * DPIratio));
				RECT output;
				GetThemeBackgroundContentRect(
					hTheme,
					IntPtr.Zero,
					IsVistaPlus() ? EP_EDITBORDER_NOSCROLL : EP_EDITTEXT,
					(int)EDITTEXTSTATES.ETS_NORMAL,
					ref backgroundrect,
					out output);
				returnRect = new Rect(
					new Point(Math.Round(output._Left / DPIratio),
					Math.Round(output._Top / DPIratio)),
					new Point(Math.Round(output._Right / DPIratio),
					Math.Round(output._Bottom / DPIratio)));
			}
			else
			{
				// edgedx and edgedy are negative, so subtracting them moves Left and Top inward
				// and adding them moves Right and Bottom inward: with 4-pixel borders at DPIratio
				// 1, (0,0)-(100,20) becomes (4,4)-(96,16).
				var edgedx = (-SystemParameters.ThickVerticalBorderWidth / DPIratio);
				var edgedy = (-SystemParameters.ThickHorizontalBorderHeight / DPIratio);
				returnRect =
					new Rect(new Point(boundingRect.Left - edgedx,
						boundingRect.Top - edgedy),
					new Point(boundingRect.Right + edgedx,
						boundingRect.Bottom + edgedy));
			}
			return returnRect;
		}
		/// <summary>
		/// Non-animated path: one prebuilt image is chosen with priority Disabled, then Focused
		/// from RenderDefaulted, then Hot; without a theme only Normal and Disabled are chosen. A
		/// size of 4 or less in either dimension draws nothing.
		/// </summary>
		protected override void DrawBackground(DrawingContext dc, ref Rect bounds)
		{
			if (bounds.Width > 4 && bounds.Height > 4)
			{
				RenderStates state = RenderStates.Normal;
				if (!IsEnabled)
				{
					state = RenderStates.Disabled;
				}
				else if (RenderDefaulted && hTheme != IntPtr.Zero)
				{
					state = RenderStates.Focused;
				}
				else if (RenderMouseOver && hTheme != IntPtr.Zero)
				{
					state = RenderStates.Hot;
				}
				dc.DrawImage(images[(int)state], bounds);
			}
		}

		/// <summary>
		/// Rebuilds every state bitmap and the transition bitmap at the current device-pixel size:
		/// old GDI bitmaps and section handles are released, then each gets a fresh file mapping, a
		/// DIB section GDI draws into, and a WPF bitmap over the same memory.
		/// </summary>
		protected override void UpdateBitmaps()
		{
			int width = (int)Math.Round(currentbounds.Width * DPIratio);
			int height = (int)Math.Round(currentbounds.Height * DPIratio);

			// Premultiplied BGRA is used only when themed parts are drawn on Vista or later;
			// otherwise Bgr32 ignores the alpha byte.
			var fmt = ((hTheme == IntPtr.Zero) || !IsVistaPlus()) ? PixelFormats.Bgr32 : PixelFormats.Pbgra32;
			var bitsPerPixel = fmt.BitsPerPixel;
			// For example, 100×24 device pixels at 32 bits gives a stride of 400 bytes and a
			// 9,600-byte section.
			var stride = width * ((bitsPerPixel + 7) / 8);
			uint sectionSize = (uint)(stride * height);
			var INVALID_HANDLE_VALUE = new IntPtr(-1);
			var bitmapInfo = new BITMAPV5HEADER();
			bitmapInfo.bV5Size = (uint)Marshal.SizeOf(bitmapInfo);
			bitmapInfo.bV5Width = width;
			// A negative height makes a top-down DIB, so its rows sit in memory in the order WPF
			// reads them from the section.
			bitmapInfo.bV5Height = -height;
			bitmapInfo.bV5Planes = 1;
			bitmapInfo.bV5BitCount = 32;
			bitmapInfo.bV5AlphaMask = 0xFF000000;
			bitmapInfo.bV5RedMask = 0x00FF0000;
			bitmapInfo.bV5GreenMask = 0x0000FF00;
			bitmapInfo.bV5BlueMask = 0x000000FF;
			RECT bounds = new RECT() { _Bottom = height, _Left = 0, _Right = width, _Top = 0 };
			uint dwUsage = 0;
			IntPtr dst;
			// Bitmaps are deselected from the memory DCs before DeleteObject, since GDI does not
			// delete a bitmap still selected into a DC.
			DeselectBitmaps();
			if (hbitmaps != null)
			{
				for (int i = 0; i < hbitmaps.Length; i++)
				{
					if (hbitmaps[i] != IntPtr.Zero)
					{
						DeleteObject(hbitmaps[i]);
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
						CloseHandle(memsections[i]);
						memsections[i] = IntPtr.Zero;
					}
				}
			}
			if (transitionHbitmap != IntPtr.Zero)
			{
				CloseHandle(transitionMemsection);
				transitionMemsection = IntPtr.Zero;
			}
			if (transitionHbitmap != IntPtr.Zero)
			{
				DeleteObject(transitionHbitmap);
				transitionHbitmap = IntPtr.Zero;
			}
			hbitmaps = new IntPtr[images.Length - 1];
			memsections = new IntPtr[images.Length - 1];
			// INVALID_HANDLE_VALUE as the file makes CreateFileMapping return a section backed by
			// the paging file, sized to hold exactly one bitmap.
			transitionMemsection = CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, FileMapProtection.PageReadWrite, 0, sectionSize, null);
			transitionHbitmap = CreateDIBSection(hdc, ref bitmapInfo, dwUsage, out dst, transitionMemsection, 0);
			transitionBitmap = (InteropBitmap)Imaging.CreateBitmapSourceFromMemorySection(
					transitionMemsection,
					bounds.Width,
					bounds.Height,
					fmt, stride, 0);
			for (int i = 1; i < images.Length; i++)
			{
				memsections[i - 1] = CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, FileMapProtection.PageReadWrite, 0, sectionSize, null);
				hbitmaps[i - 1] = CreateDIBSection(hdc, ref bitmapInfo, dwUsage, out dst, memsections[i - 1], 0);
				SelectObject(mdc, hbitmaps[i - 1]);
				if (hTheme != IntPtr.Zero)
				{
					// The loop index is passed as the theme state id, so images[i] holds state i.
					DrawThemeBackground(hTheme, mdc, IsVistaPlus() ? EP_EDITBORDER_NOSCROLL : EP_EDITTEXT, i, ref bounds, ref bounds);
				}
				else
				{
					// Without a theme all four bitmaps get the same window-coloured fill and
					// sunken edge.
					var brush = GetSysColorBrush(COLOR_WINDOW);
					FillRect(mdc, ref bounds, brush);
					DrawEdge(mdc, ref bounds, EDGE_SUNKEN, BF_RECT);
				}
			}
			// The WPF bitmaps are created after all drawing is done and read the pixels already in
			// each section.
			for (int i = 1; i < images.Length; i++)
			{
				var image = Imaging.CreateBitmapSourceFromMemorySection(
					memsections[i - 1],
					bounds.Width,
					bounds.Height,
					fmt, stride, 0);
				images[i] = image;
			}
		}
	}
}

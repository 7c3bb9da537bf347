/*
 * Draws a custom window frame for a borderless WinForms form by handling the Win32 non-client
 * messages itself in WndProc. WM_NCCALCSIZE shrinks the client rectangle by
 * QuavilorConstants.BorderPadding. WM_NCHITTEST sorts points into caption, close-button, border or
 * client. WM_NCPAINT and WM_NCACTIVATE build the frame in an off-screen bitmap and copy it onto
 * the window DC. The frame tiles are pre-rendered into a cached GDI bitmap that is rebuilt only
 * when the window size changes, and the title text and the nested CaptionButton are drawn over it
 * on every paint. Non-client mouse messages drive the close button's Over and Pressed flags, each
 * flag change repaints the whole frame, and releasing the button while both flags are set raises
 * its press.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Utility.ResourceManagement;
using Valdano.Utility.WindowsAPI;
using Microsoft.Win32;

namespace Valdano.WusbLite.WindowsSkin
{
	/// <summary>
	/// Derived forms extend the frame through the virtual On* methods, which the private Wm*
	/// handlers call; override OnNonClientAreaPaint to draw onto the off-screen frame.
	/// </summary>
	public class QuavilorForm : Form
	{
		#region Window API Messages, Constants, & Structs

		private const int RDW_INVALIDATE = 0x0001;
		private const int RDW_INTERNALPAINT = 0x0002;
		private const int RDW_ERASE = 0x0004;
		private const int RDW_VALIDATE = 0x0008;
		private const int RDW_NOINTERNALPAINT = 0x0010;
		private const int RDW_NOERASE = 0x0020;
		private const int RDW_NOCHILDREN = 0x0040;
		private const int RDW_ALLCHILDREN = 0x0080;
		private const int RDW_UPDATENOW = 0x0100;
		private const int RDW_ERASENOW = 0x0200;
		private const int RDW_FRAME = 0x0400;
		private const int RDW_NOFRAME = 0x0800;

		//WVR return codes from WM_NCCALCSIZE
		private const int WVR_VALIDRECTS = 0x0400;
		private const int WVR_HREDRAW = 0x0100;
		private const int WVR_VREDRAW = 0x0200;
		private const int WVR_REDRAW = (WVR_HREDRAW | WVR_VREDRAW);

		//Get/SetWindowLong indices
		private const int GWL_STYLE = -16;
		private const int GWL_EXSTYLE = -20;
		private const int WS_THICKFRAME = 0x00040000;
		private const int WS_DLGFRAME = 0x00400000;
		private const int WS_EX_CLIENTEDGE = 0x00000200;
		private const int WS_EX_WINDOWEDGE = 0x00000100;
		private const int WS_EX_STATICEDGE = 0x00020000;
		private const int WS_EX_TOOLWINDOW = 0x80;

		//WM messages
		private const int WM_NCPAINT = 0x85;
		private const int WM_NCACTIVATE = 0x86;
		private const int WM_NCMOUSEMOVE = 0xa0;
		private const int WM_NCLBUTTONDOWN = 0xA1;
		private const int WM_NCLBUTTONUP = 0xa2;
		private const int WM_NCHITTEST = 0x84;
		private const int WM_NCCALCSIZE = 0x83;
		private const int WM_NCMOUSELEAVE = 0x2A2;
		private const int WM_SYSCOMMAND = 0x0112;
		private const int WM_MOUSEFIRST = 0x0200;
		private const int WM_MOUSELAST = 0x020D;
		private const int WM_LBUTTONUP = 0x202;
		private const int WM_MOUSEMOVE = WM_MOUSEFIRST;
		private const int WM_NCLBUTTONDBLCLK = 163;

		//hit test codes
		private const int HTCAPTION = 2;
		private const int HTCLOSE = 20;
		private const int HTBORDER = 18;
		private const int HTCLIENT = 1;

		#endregion

		#region Private Members

		/// <summary>
		/// Frame tiles leased from CompactWusbImagesHelper; PreDrawBorderCache stamps them into
		/// _borderCacheDC, and Dispose releases each lease.
		/// </summary>
		private ImageLease _bgLeftMid;
		private ImageLease _bgRightMid;
		private ImageLease _bgTopMid1Pixel;
		private ImageLease _bgTopMidCenter;
		private ImageLease _bgTopLeftCorner;
		private ImageLease _bgTopRightCorner;
		private ImageLease _bgBottomCenter;
		private ImageLease _bgBottomLeft;
		private ImageLease _bgBottomRight;

		/// <summary>
		/// The only caption button; each change of its state repaints the whole frame through
		/// DrawButton.
		/// </summary>
		private CaptionButton _closeButton;
		/// <summary>
		/// Reused for every TrackMouseEvent call. _trakingMouse records whether a leave
		/// notification is still pending, so HookMouseEvent arms tracking at most once until
		/// WmNCMouseLeave clears the flag.
		/// </summary>
		private TRACKMOUSEEVENT _trackMouseEvent;
		private bool _trakingMouse = false;
		/// <summary>
		/// Set as the first step of Dispose; the paint, calc-size, button-redraw and preference
		/// handlers return early once it is true.
		/// </summary>
		private bool _disposing = false;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Title format; InitializeResources centres it both ways and trims with an ellipsis when
		/// the title rectangle is too narrow.
		/// </summary>
		private StringFormat _titleBarSf = new StringFormat(StringFormatFlags.FitBlackBox);
		/// <summary>
		/// Fallback title font, replaced by the registry caption font when InitializeFonts can read
		/// it.
		/// </summary>
		private Font _titleFont = new Font("Trebuchet MS",10.0f);
		
		/// <summary>
		/// Owned GDI memory DC and bitmap holding the pre-rendered frame at _lastSize.
		/// PreDrawBorderCache recreates both together, and Dispose deletes them.
		/// </summary>
		private IntPtr _borderCacheDC = IntPtr.Zero;
		private IntPtr _borderCacheBitmap = IntPtr.Zero;
		/// <summary>
		/// Window size the cache was last built for; OnNonClientAreaHitTest also reads it to find
		/// the right and bottom borders.
		/// </summary>
		private Size _lastSize = Size.Empty;

		/// <summary>
		/// Written to Message.Result when a non-client message is consumed here instead of being
		/// passed to DefWndProc.
		/// </summary>
		private static readonly IntPtr MESSAGE_HANDLED = new IntPtr(1);
		private static readonly IntPtr MESSAGE_PROCESS = new IntPtr(0);
		
		/// <summary>
		/// Guards _titleFont, which InitializeFonts replaces and OnNonClientAreaPaint reads.
		/// </summary>
		private object _resourceLock = new Object();
		#endregion

		#region Window API
	
		/// <summary>
		/// Every DC from CreateCompatibleDC must be freed with DeleteDC, every bitmap or region
		/// with DeleteObject, and a DC from GetWindowDC with ReleaseDC, as the painting code below
		/// does.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
		private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

		[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CreateCompatibleBitmap")]
		private static extern IntPtr CreateCompatibleBitmap(IntPtr hDC, int nWidth, int nHeight);


		[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "SelectObject")]
		private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

		[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "BitBlt")]
		private static extern bool BitBlt(IntPtr hObject, int nXDest, int nYDest, int nWidth, int nHeight,
			   IntPtr hObjSource, int nXSrc, int nYSrc, TernaryRasterOperations dwRop);


		[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "GdiAlphaBlend")]
		private static extern bool AlphaBlend(
			IntPtr hdcDest,                 // handle to destination DC
			int nXOriginDest,               // x-coord of upper-left corner
			int nYOriginDest,               // y-coord of upper-left corner
			int nWidthDest,                 // destination width
			int nHeightDest,                // destination height
			IntPtr hdcSrc,                  // handle to source DC
			int nXOriginSrc,                // x-coord of upper-left corner
			int nYOriginSrc,                // y-coord of upper-left corner
			int nWidthSrc,                  // source width
			int nHeightSrc,                 // source height 
			BLENDFUNCTION blendFunction);       // alpha-blending function


		[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
		static extern bool DeleteObject(IntPtr hObject);

		[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
		private static extern bool DeleteDC(IntPtr hDC);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetWindowRect")]
		private static extern int GetWindowRect(IntPtr hwnd, ref RECT lpRect);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "RedrawWindow")]
		private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
		static extern bool IsWindowVisible(IntPtr hWnd);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowDC")]
		private static extern IntPtr GetWindowDC(IntPtr hWnd);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ReleaseDC")]
		private static extern Int32 ReleaseDC(
			IntPtr hWnd,
			IntPtr hDC
			);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetSystemMetrics")]
		static extern int GetSystemMetrics(SYSTEM_METRIC smIndex);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
		private static extern int GetWindowLong(IntPtr hwnd, int nIndex);

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "InflateRect")]
		private static extern int InflateRect(ref RECT lpRect,  int x, int y);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern IntPtr GetDCEx(IntPtr hwnd, IntPtr hrgnclip, uint fdwOptions);

		[System.Runtime.InteropServices.DllImport("uxtheme.dll")]
		public extern static Int32 SetWindowTheme(IntPtr hwnd, String pszSubAppName,String pszSubIdList);
		

		[System.Runtime.InteropServices.DllImport("comctl32.dll", EntryPoint = "_TrackMouseEvent", SetLastError = true)]
		private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT tme);
		
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern int SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern bool PeekMessage(IntPtr msg, IntPtr hwnd, int msgMin, int msgMax, int remove);

		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Auto)]
		static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize, 
			IntPtr hdcSrc, ref POINT pprSrc, Int32 crKey, ref BLENDFUNCTION pblend, LayeredWindowFlags dwFlags);

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		private static extern uint SetBkColor(IntPtr hdc,int crColor);

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		private static extern int GetDeviceCaps(IntPtr hdc, DeviceCap nIndex);

		[System.Runtime.InteropServices.DllImport("Gdi32.dll")]
		extern static IntPtr CreateRoundRectRgn(
		   int nLeftRect,
		   int nTopRect,  
		   int nRightRect,  
		   int nBottomRect,
		   int nWidthEllipse,  
		   int nHeightEllipse);

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		static extern IntPtr CreateFontIndirect([In] ref LOGFONT lplf);


		#endregion
		
		/// <summary>
		/// The image helper is started before InitializeResources requests the button and frame
		/// images from it, and the caption font is read before InitializeComponent runs.
		/// </summary>
		public QuavilorForm()
		{
			CompactWusbImagesHelper.Start(this);
			InitializeFonts();
			InitializeResources();
			InitializeComponent();
			
			// With UserPaint and AllPaintingInWmPaint set and OnPaint and OnPaintBackground left
			// empty, the form draws nothing in its client area itself.
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.UserPaint, true);
			// ControlStyles.DoubleBuffer is only valid when UserPiant
			// is true, so we set OptimizedDoubleBuffer instead
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.ResizeRedraw, true);
			DoubleBuffered = true;

			// Lets a change to window metrics reload the caption font; Dispose removes the handler
			// again so the static event stops referencing this form.
			SystemEvents.UserPreferenceChanged+=new UserPreferenceChangedEventHandler(SystemEvents_UserPreferenceChanged);
		}

		#region Font Fix

		/// <summary>
		/// Reads the user's caption font from the registry as a binary LOGFONT and converts it to a
		/// Font. Any exception is logged and the current font is kept, and the finally block
		/// recreates the default font if _titleFont ended up null.
		/// </summary>
		private void InitializeFonts()
		{
			RegistryKey rk = null;
			object rkValue = null;
			LOGFONT lf = new LOGFONT();
			try
			{
				rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop\WindowMetrics");
				if(rk != null)
				{
					rkValue = rk.GetValue("CaptionFont");
					// The type check also skips a value of another registry type, which the byte[]
					// cast would reject.
					if(rkValue != null && rkValue is Byte[])
					{
						MarshalHelper.ByteArrayToObject<LOGFONT>((byte[])rkValue, ref lf);
						Font f = null;
						// The new font is assigned under the same lock OnNonClientAreaPaint holds
						// while it measures and draws, so a paint finishes with one font.
						lock(_resourceLock)
						{
							f = Font.FromLogFont(lf);
							if(f != null)
							{
								_titleFont = f;
							}
						}
					}
					rk.Close();
				}
			}
			catch(Exception ex)
			{
				Logging.Add(ex);
			}
			finally
			{
				if(_titleFont == null)
				{
					_titleFont = new Font("Trebuchet MS",10.0f);
				}
			}
		}

		#endregion

		/// <summary>
		/// Sets up the title format, the close button and the nine frame tiles. An exception here
		/// is only logged, so some fields can stay null; PreDrawBorderCache tests _bgTopLeftCorner
		/// before it draws.
		/// </summary>
		private void InitializeResources()
		{
			try
			{
				_titleBarSf.Alignment = StringAlignment.Center;
				_titleBarSf.LineAlignment = StringAlignment.Center;
				_titleBarSf.Trimming = StringTrimming.EllipsisCharacter;

				// HTCLOSE becomes the button's hit-test code, and the normal image fixes
				// ImageWidth and ImageHeight, which set its bounds.
				_closeButton = new CaptionButton("Close",HTCLOSE,
					CompactWusbImagesHelper.GetImage(CompactWusbImages.CloseButton_Normal),
					CompactWusbImagesHelper.GetImage(CompactWusbImages.CloseButton_Hover),
					CompactWusbImagesHelper.GetImage(CompactWusbImages.CloseButton_Pressed));
				_closeButton.OnPressed+=new EventHandler(_closeButton_OnPressed);
				_closeButton.OnStateChanged += new EventHandler(_closeButton_OnStateChanged);

				_bgLeftMid = CompactWusbImagesHelper.GetImage(CompactWusbImages.Border_Left_Mid);
				_bgRightMid = CompactWusbImagesHelper.GetImage(CompactWusbImages.Border_Right_Mid);
				_bgTopMid1Pixel = CompactWusbImagesHelper.GetImage(CompactWusbImages.Border_Top_Mid1Pixel);
				_bgTopMidCenter = CompactWusbImagesHelper.GetImage(CompactWusbImages.Border_Top_MidCenter);
				_bgTopLeftCorner = CompactWusbImagesHelper.GetImage(CompactWusbImages.Border_Top_Left_Corner);
				_bgTopRightCorner = CompactWusbImagesHelper.GetImage(CompactWusbImages.Border_Top_Right_Corner);
				_bgBottomCenter = CompactWusbImagesHelper.GetImage(CompactWusbImages.Border_Bottom_Center);
				_bgBottomLeft = CompactWusbImagesHelper.GetImage(CompactWusbImages.Border_Bottom_Left);
				_bgBottomRight = CompactWusbImagesHelper.GetImage(CompactWusbImages.Border_Bottom_Right);
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// Adds the frame padding to a client size. With padding 4 left, 4 right, 30 top and 4
		/// bottom, a 200x100 client gives a 208x138 window.
		/// </summary>
		private Size SizeFromClientSize(int clientWidth, int clientHeight) 
		{
			return new Size(clientWidth + QuavilorConstants.BorderPadding.Left + QuavilorConstants.BorderPadding.Right,
				clientHeight + QuavilorConstants.BorderPadding.Top + QuavilorConstants.BorderPadding.Bottom);
		}

		/// <summary>
		/// Replaces WinForms' own frame calculation so its Size and ClientSize conversions match
		/// the padding removed in WM_NCCALCSIZE.
		/// </summary>
		protected override Size SizeFromClientSize(Size clientSize) 
		{
			return SizeFromClientSize(clientSize.Width, clientSize.Height);
		}

		/// <summary>
		/// Requests a WM_NCMOUSELEAVE notification once the pointer is over the close button. If
		/// the call fails, it is logged and _trakingMouse stays false, so the next non-client move
		/// over the button tries again.
		/// </summary>
		private void HookMouseEvent()
		{
			try
			{
				//Already hooked.
				if(_trakingMouse)
					return;

				//Mouse is not being tracked, start tracking
				_trackMouseEvent.dwFlags = TrackMouseEventFlags.TME_LEAVE | TrackMouseEventFlags.TME_NONCLIENT | TrackMouseEventFlags.TME_HOVER;
				_trackMouseEvent.hwndTrack = this.Handle;
				if(TrackMouseEvent(ref _trackMouseEvent) == false)
				{
					int error = Marshal.GetLastWin32Error();
					Logging.Add(String.Format("TrackMouseEvent: FAILED: {0}",error),MessageLevel.Warning);
				}
				else
				{
					_trakingMouse = true;
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}
		
		/// <summary>
		/// Repaints the entire non-client area, not only the button rectangle. The region value 1
		/// makes PaintNonClientArea draw without a clip. This is skipped during Dispose and before
		/// the handle exists.
		/// </summary>
		private void DrawButton(CaptionButton button)
		{
			if(_disposing)
			{
				return;
			}
			try
			{
				if(this.IsHandleCreated)
				{
					//Repaint the whole non client area to regain proper button alpha
					PaintNonClientArea(this.Handle,(IntPtr)1);
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// Places the close button flush with the right edge, 8 pixels above the top, and shrinks
		/// its hit rectangle by 8 pixels on each side. For a 300-wide window and a 40x40 image,
		/// Bounds is (260,-8,40,40) and MouseHitBounds is (268,0,24,24). Only windowRect.Width is
		/// read.
		/// </summary>
		private void UpdateCaptionButtonBounds(Rectangle windowRect)
		{
			try
			{
				//Draw the titlebar buttons
				int buttonRight = windowRect.Width;

				if(_closeButton != null)
				{
					int closeLocY = -8;
					buttonRight -= _closeButton.ImageWidth;
					_closeButton.Bounds = new Rectangle(buttonRight,closeLocY,_closeButton.ImageWidth,_closeButton.ImageHeight);
					_closeButton.MouseHitBounds = new Rectangle(buttonRight + 8,
						closeLocY + 8,
						_closeButton.ImageWidth - 16,
						_closeButton.ImageHeight - 16);
					buttonRight -= 2;
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// Builds the whole frame in one off-screen bitmap the size of the window, so the screen
		/// gets a single blit. The interior is first copied from the window DC so the final blit
		/// writes it back unchanged. The border strips then come from the cache, and
		/// OnNonClientAreaPaint draws on top. A hRgn of 1 leaves the clip region null; any other
		/// value is wrapped with Region.FromHrgn.
		/// </summary>
		private void PaintNonClientArea(IntPtr hWnd, IntPtr hRgn)
		{
			RECT wr = new RECT();
			IntPtr hdc;
			Region r = null;
			try
			{
				//Get the window rect
				if(GetWindowRect(hWnd,ref wr) == 0)
				{
					return;
				}
				// Rebased to (0,0) because the window DC's origin is the window's top-left corner,
				// not the screen position from GetWindowRect.
				Rectangle windowRect = new Rectangle(0,0,wr.Right - wr.Left, wr.Bottom - wr.Top);
				if(windowRect.Width == 0 || windowRect.Height == 0)
				{
					return;
				}
				if(hRgn.ToInt32() != 1)
				{
					r = Region.FromHrgn(hRgn);
				}
				
				//Get the client dc of the window
				hdc = GetWindowDC(hWnd);
				if(hdc == IntPtr.Zero)
				{
					return;
				}
				try
				{
					int dbr = QuavilorConstants.BorderPadding.Right;
					int dbl = QuavilorConstants.BorderPadding.Left;
					int dbt = QuavilorConstants.BorderPadding.Top;
					int dbb = QuavilorConstants.BorderPadding.Bottom;

					IntPtr cacheDC = CreateCompatibleDC(hdc);
					IntPtr cacheBitmap = CreateCompatibleBitmap(hdc,windowRect.Width,windowRect.Height);
					try
					{
						SelectObject(cacheDC,cacheBitmap);

						//Copy our contents already drawn on the client dc into our cache
						BitBlt(cacheDC,dbl,dbt,windowRect.Width - dbl - dbr,windowRect.Height - dbt - dbb,hdc,dbl,dbt,TernaryRasterOperations.SRCCOPY);

						// Rebuilds the cache only when the size changed; it has to run before the
						// strip copies below read _borderCacheDC.
						PreDrawBorderCache(windowRect.Size,hWnd,hdc);
 
						using (Graphics g = Graphics.FromHdc(cacheDC))
						{
							//Copy the cache of the prerendered border into the cache
							BitBlt(cacheDC,0,0,windowRect.Width,dbt,_borderCacheDC,0,0,TernaryRasterOperations.SRCCOPY);
							// The four strips tile the frame without overlap. For a 300x200 window
							// with padding 4/30/4/4 (left, top, right, bottom): top (0,0,300,30),
							// left (0,30,4,170), bottom (4,196,296,4), right (296,30,4,166).
							BitBlt(cacheDC,0,dbt,dbl,windowRect.Height - dbt,_borderCacheDC,0,dbt,TernaryRasterOperations.SRCCOPY);
							BitBlt(cacheDC,dbl,windowRect.Height - dbb,windowRect.Width - dbl,dbb,_borderCacheDC,dbl,windowRect.Height - dbb,TernaryRasterOperations.SRCCOPY);
							BitBlt(cacheDC,windowRect.Width - dbr,windowRect.Y + dbt,dbr,windowRect.Height - dbb - dbt,_borderCacheDC,windowRect.Width - dbr,windowRect.Y + dbt,TernaryRasterOperations.SRCCOPY);

							// The Graphics wraps the off-screen DC, so overrides draw into the
							// bitmap, not onto the screen.
							OnNonClientAreaPaint(g, windowRect, r);
						}

						//Copy the cache to the client DC
						BitBlt(hdc,0,0,windowRect.Width,windowRect.Height,cacheDC,0,0,TernaryRasterOperations.SRCCOPY);
					}
					finally
					{
						//Free resources allocated to the cache
						if(cacheBitmap != IntPtr.Zero)
						{
							// The per-paint bitmap and DC are freed whether drawing succeeded or
							// not; only the border cache outlives this call.
							DeleteObject(cacheBitmap);
						}
						if(cacheDC != IntPtr.Zero)
						{
							DeleteDC(cacheDC);
						}
					}
				}
				finally
				{
					//Release the window DC
					if(hdc != IntPtr.Zero)
					{
						// Released in a finally block so an exception while drawing does not keep
						// the window DC.
						ReleaseDC(hWnd,hdc);
					}
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// Renders the nine frame tiles into _borderCacheDC at the given size. It does nothing when
		/// the size equals _lastSize and both handles exist. The old DC and bitmap are deleted
		/// before new ones are created from the window DC, so only one cache exists at a time.
		/// </summary>
		private void PreDrawBorderCache(Size size, IntPtr hWnd, IntPtr hDC)
		{
			if(_disposing || _bgTopLeftCorner == null)
			{
				return;
			}
			try
			{
				//If the window has bogus size, we can't draw any of this
				if(hWnd == IntPtr.Zero || size.Width <=  0 || size.Height <= 0)
				{
					return;
				}

				//If the size has changed, we need to redraw our cache
				if(_lastSize != size || _borderCacheDC == IntPtr.Zero || _borderCacheBitmap == IntPtr.Zero)
				{
					_lastSize = size;

					//First clean up any old cache
					if(_borderCacheDC != IntPtr.Zero)
					{
						DeleteDC(_borderCacheDC);
					}
					_borderCacheDC = IntPtr.Zero;
					if(_borderCacheBitmap != IntPtr.Zero)
					{
						DeleteObject(_borderCacheBitmap);
					}
					_borderCacheBitmap = IntPtr.Zero;

					//Create a new cache
					_borderCacheDC = CreateCompatibleDC(hDC);
					_borderCacheBitmap = CreateCompatibleBitmap(hDC,size.Width,size.Height);
					SelectObject(_borderCacheDC,_borderCacheBitmap);

					using (Graphics g = Graphics.FromHdc(_borderCacheDC))
					{
						int w = size.Width;
						// Positions the middle top tile. For w 200, 10-pixel corners and a
						// 40-pixel centre tile: (200-10-10)/2 - 20 = 70, so the tile spans columns
						// 70 to 109.
						int centerX = w - _bgTopLeftCorner.Width - _bgTopRightCorner.Width;;
						centerX = centerX/2 - _bgTopMidCenter.Width/2;

						g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

						_bgTopLeftCorner.DrawImage(g, new Point(0,0));
						_bgTopMidCenter.DrawImage(g,new Point(centerX,0));

						// The 1-pixel top tile is stamped once per column: from the left corner up
						// to centerX, then from the end of the centre tile out to the full width.
						for(int x=_bgTopLeftCorner.Width; x<centerX; ++x)
						{
							_bgTopMid1Pixel.DrawImage(g,new Point(x,0));
						}

						for(int x=centerX+_bgTopMidCenter.Width; x<w; ++x)
						{
							_bgTopMid1Pixel.DrawImage(g,new Point(x,0));
						}

						// The left and right edges are tiled row by row between the top and bottom
						// corners; the bottom edge is tiled column by column between the two
						// bottom corners.
						for(int y=_bgTopLeftCorner.Height; y<size.Height-_bgBottomLeft.Height; ++y)
						{
							_bgLeftMid.DrawImage(g,new Point(0,y));
						}

						_bgBottomLeft.DrawImage(g,new Point(0,size.Height-_bgBottomLeft.Height));
						_bgBottomRight.DrawImage(g,new Point(w - _bgBottomRight.Width,size.Height - _bgBottomRight.Height));

						for(int x=_bgBottomLeft.Width;x<w-_bgBottomRight.Width;++x)
						{
							_bgBottomCenter.DrawImage(g,new Point(x,size.Height-_bgBottomCenter.Height));
						}

						for(int y=_bgTopRightCorner.Height; y<size.Height-_bgBottomRight.Height;++y)
						{
							_bgRightMid.DrawImage(g,new Point(w-_bgRightMid.Width,y));
						}

						// Drawn last so it covers the 1-pixel top tiles the second loop stamped
						// out to w.
						_bgTopRightCorner.DrawImage(g,new Point(w-_bgTopRightCorner.Width,0));
					}
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}



		/// <summary>
		/// Subtracts the form's Location from a screen point: screen (350,120) with the form at
		/// (300,100) gives (50,20).
		/// </summary>
		private Point PointToWindow(Point screenPoint)
		{
			return new Point(screenPoint.X - this.Location.X,screenPoint.Y - this.Location.Y);
		}

		#region Windows Event Handling
		/// <summary>
		/// Reloads the caption font only for the Window category; other preference changes are
		/// ignored.
		/// </summary>
		private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
		{
			if(_disposing)
			{
				return;
			}
			try
			{
				if(e.Category == UserPreferenceCategory.Window)
				{
					InitializeFonts();
				}
			}
			catch(Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// CaptionButton.State raises this only when the flags really change, so repeated moves
		/// over the button do not repaint.
		/// </summary>
		private void _closeButton_OnStateChanged(object sender, EventArgs e)
		{
			DrawButton(sender as CaptionButton);
		}

		/// <summary>
		/// Raised by PerformButtonPress. Sends WM_SYSCOMMAND synchronously to this window with the
		/// command value below, and does nothing if no handle exists.
		/// </summary>
		private void _closeButton_OnPressed(object sender, EventArgs e)
		{
			try
			{
				if(this.IsHandleCreated)
				{
					SendMessage(this.Handle, WM_SYSCOMMAND, (IntPtr)0xF060, IntPtr.Zero);
				}
			}
			catch(Exception ex)
			{
				Logging.Add(ex);
			}
		}

		#endregion
		#region Form Base Overrides

		/// <summary>
		/// Fills _trackMouseEvent with this handle and the leave, non-client and hover flags once
		/// the handle exists; HookMouseEvent sets the flags again before each call.
		/// </summary>
		protected override void OnHandleCreated(EventArgs e)
		{
			//Turn off XP style drawing for this window
			try
			{
				SetWindowTheme(this.Handle,"","");
				_trackMouseEvent = new TRACKMOUSEEVENT(100);
				_trackMouseEvent.dwFlags = TrackMouseEventFlags.TME_LEAVE | TrackMouseEventFlags.TME_NONCLIENT | TrackMouseEventFlags.TME_HOVER;
				_trackMouseEvent.hwndTrack = this.Handle;
			}
			catch(Exception ex)
			{
				Logging.Add(ex);
			}
			base.OnHandleCreated(e);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			//Do not do anything - painting will be handled manually
		}
		
		protected override void OnPaint(PaintEventArgs e) 
		{	
			//Do not do anything - painting will be handled manually
		}
		
		protected override void SetBoundsCore(
			int x, 
			int y, 
			int width, 
			int height, 
			BoundsSpecified specified) 
		{

			base.SetBoundsCore(x, y, width, height, specified);
		}

		/// <summary>
		/// Resizes the window to the client size plus padding, keeping its location. UpdateBounds
		/// receives the client size directly, so WinForms stores the value computed here.
		/// </summary>
		protected override void SetClientSizeCore(int clientWidth, int clientHeight) 
		{
			Size borderSize = SizeFromClientSize(clientWidth, clientHeight);

			Point currentLocation = Location;
			if(LicenseManager.UsageMode != LicenseUsageMode.Designtime)
			{
				UpdateBounds(currentLocation.X,currentLocation.Y,borderSize.Width,borderSize.Height,clientWidth,clientHeight);
			}
			else
			{
				// UpdateBounds doesn't work in the design process.  Back off.
				base.SetClientSizeCore(clientWidth, clientHeight);
			}
		}

		#endregion

		#region Window API Abstractions
		/// <summary>
		/// Draws the title in a 35-pixel-high box from the top-left corner. When the text is wider
		/// than the window minus 55, the box narrows to that width so the ellipsis trimming stops
		/// short of the close button. In a 300-wide window, a 280-pixel title gets a 245-wide box,
		/// and a 100-pixel title gets all 300 and is centred across the window.
		/// </summary>
		protected virtual void OnNonClientAreaPaint(Graphics g, Rectangle bounds,Region clipRect)
		{
			if(_disposing)
			{
				return;
			}
			try
			{
				lock(_resourceLock)
				{
					if(_titleFont != null)
					{
						SizeF sz = g.MeasureString(Text,_titleFont);

						int width = 0;

						if(sz.Width > bounds.Width - 55)
						{
							width = bounds.Width - 55;
						}
						else
						{
							width = bounds.Width;
						}

						g.DrawString(Text,_titleFont,Brushes.White,new Rectangle(0,0,width,35),_titleBarSf);
					}
				}

				if(_closeButton != null)
				{
					// Drawn after the text so the button image lies on top of it.
					_closeButton.DrawButton(g, false);
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// Clips the window to a rounded rectangle on each resize. Right and bottom get +1 because
		/// CreateRoundRectRgn excludes those edges, and the native region is deleted once the
		/// Region object has been built from it.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			//Round the corners of the window
			Rectangle formSize = this.Bounds;
			IntPtr hrgn = IntPtr.Zero;
			try
			{
				hrgn = CreateRoundRectRgn(0,0,formSize.Width+1,formSize.Height+1,5,5);
				if(hrgn != IntPtr.Zero)
				{
					this.Region = Region.FromHrgn(hrgn);
				}
			}
			finally
			{
				if(hrgn != IntPtr.Zero)
				{
					DeleteObject(hrgn);
				}
			}
		}

		/// <summary>
		/// Sets Over while the pointer is on the close button and clears it when the pointer moves
		/// elsewhere in the frame; each change repaints through OnStateChanged. Tracking is armed
		/// so leaving the frame entirely also clears the state.
		/// </summary>
		protected virtual void OnNonClientMouseMove(int hitTestCode)
		{
			try
			{
				if(_closeButton != null)
				{
					if(HTCLOSE == hitTestCode)
					{
						_closeButton.SetState(CaptionButton.CaptionButtonState.Over);
						HookMouseEvent();
					}
					else if(_closeButton.IsStateSet(CaptionButton.CaptionButtonState.Over))
					{
						_closeButton.RemoveState(CaptionButton.CaptionButtonState.Over);
					}
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// Sets handled to true when the press is consumed here. A left press on the close button
		/// sets Pressed. A press whose Y lies between BorderPadding.Top minus
		/// BorderPaddingTopMinusGradient and BorderPadding.Top is also consumed. Anything else is
		/// left for DefWndProc.
		/// </summary>
		protected virtual void OnNonClientMouseDown(MouseEventArgs args, out bool handled,int hitTestCode)
		{
			handled = false;
			try
			{
				if(args.Button == MouseButtons.Left)
				{
					if(hitTestCode == HTCLOSE)
					{
						handled = true;
						if(_closeButton != null)
						{
							_closeButton.SetState(CaptionButton.CaptionButtonState.Pressed);
						}
					}
					else if(args.Y >= QuavilorConstants.BorderPadding.Top - QuavilorConstants.BorderPaddingTopMinusGradient)
					{
						if(args.Y <= QuavilorConstants.BorderPadding.Top)
						{
							handled = true;
						}
					}
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}
		
		/// <summary>
		/// Points at or above BorderPadding.Top are the caption unless the close button's hit
		/// rectangle contains them. Points in the left, right or bottom padding are HTBORDER, and
		/// the rest is HTCLIENT. The right and bottom edges come from _lastSize.
		/// </summary>
		protected virtual int OnNonClientAreaHitTest(Point p)
		{
			int code = 0;
			try
			{
				if(p.Y <= QuavilorConstants.BorderPadding.Top)
				{
					if(_closeButton != null && _closeButton.IsHit(p.X,p.Y))
					{
						code = HTCLOSE;
					}
					else
					{
						code = HTCAPTION;
					}
				}
				else if(p.X <= QuavilorConstants.BorderPadding.Left || (p.X >= _lastSize.Width - QuavilorConstants.BorderPadding.Right || p.Y >= _lastSize.Height - QuavilorConstants.BorderPadding.Bottom))
				{
					code = HTBORDER;
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
			//If we aren't covering it, return a client hit test
			return code == 0 ? HTCLIENT : code;
		}

		/// <summary>
		/// Shrinks the proposed window rectangle by the padding on each side, after updating the
		/// caption button from its width if asked. A window (100,100,400,300) as x, y, width,
		/// height with padding 4/30/4/4 (left, top, right, bottom) gives a client of
		/// (104,130,392,266). After an exception the rectangle stays unchanged.
		/// </summary>
		protected virtual void OnNonClientAreaCalcSize(ref Rectangle bounds, bool updateButtons)
		{
			try
			{
				if(updateButtons)
				{
					UpdateCaptionButtonBounds(bounds);
				}

				bounds = new Rectangle(bounds.Left + QuavilorConstants.BorderPadding.Left, 
					bounds.Top + QuavilorConstants.BorderPadding.Top, 
					bounds.Width - QuavilorConstants.BorderPadding.Horizontal, 
					bounds.Height - QuavilorConstants.BorderPadding.Vertical);
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// Clears both Over and Pressed, so a press dragged out of the frame and released elsewhere
		/// never fires the button.
		/// </summary>
		protected virtual void OnNonClientMouseLeave(EventArgs args)
		{
			try
			{
				if(_closeButton != null)
				{
					_closeButton.RemoveState(CaptionButton.CaptionButtonState.Over);
					_closeButton.RemoveState(CaptionButton.CaptionButtonState.Pressed);
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		#endregion

		#region Window API Message Handlers
		/// <summary>
		/// Handles both WM_NCCALCSIZE forms. A zero wParam passes a single RECT; a nonzero one
		/// passes NCCALCSIZE_PARAMS, whose first rectangle is the proposed window rectangle. The
		/// result is written back into the same lParam memory, which is how Windows learns the
		/// client area.
		/// </summary>
		private void WmNCCalcSize(ref Message m)
		{
			if(_disposing)
			{
				return;
			}
			try
			{
				if(m.WParam == IntPtr.Zero)
				{
					RECT bounds = (RECT)m.GetLParam(typeof(RECT));
					Rectangle inBounds = bounds.Rect;
					OnNonClientAreaCalcSize(ref inBounds, true);
					bounds = RECT.FromRectangle(inBounds);

					Marshal.StructureToPtr(bounds, m.LParam, false);
				}
				else if(m.WParam != IntPtr.Zero)
				{
					NCCALCSIZE_PARAMS bounds = (NCCALCSIZE_PARAMS)m.GetLParam(typeof(NCCALCSIZE_PARAMS));
					Rectangle inBounds = bounds.rect0.Rect;
					OnNonClientAreaCalcSize(ref inBounds, true);
					bounds.rect0 = RECT.FromRectangle(inBounds);

					Marshal.StructureToPtr(bounds, m.LParam, false);
				}

				//Overide default processing to prevent DefWndProc from painting the caption
				m.Result = IntPtr.Zero;
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// While minimized, DefWndProc runs. Otherwise the frame is repainted in full and the
		/// message returns 1 without DefWndProc, so Windows does not draw its own active or
		/// inactive caption.
		/// </summary>
		private void WmNCActivate(ref Message msg)
		{
			try
			{
				if(this.WindowState == FormWindowState.Minimized)
				{
					//Allow the window to process as normal if we are minimized
					//Otherwise we will paint the non client area into the taskbar position
					DefWndProc(ref msg);
				}
				else
				{
					//Override the default processing to prevent the client from
					//drawing the title bar
					PaintNonClientArea(msg.HWnd,(IntPtr)1);

					msg.Result = MESSAGE_HANDLED;
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// wParam is the update region handle, or 1 for the whole frame, and goes unchanged to
		/// PaintNonClientArea.
		/// </summary>
		private void WmNCPaint(ref Message msg)
		{
			if(_disposing)
			{
				return;
			}
			try
			{
				PaintNonClientArea(msg.HWnd,msg.WParam);

				//Override the default processing to prevent the client from
				//drawing the title bar
				msg.Result = MESSAGE_HANDLED;
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}

		}

		/// <summary>
		/// The tracking request ends once the leave arrives, so the flag is cleared to let
		/// HookMouseEvent arm it again on the next hover.
		/// </summary>
		private void WmNCMouseLeave(ref Message m)
		{
			try
			{
				_trakingMouse = false;
				OnNonClientMouseLeave(EventArgs.Empty);
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// lParam packs screen X in the low word and Y in the high word, which Point(int) splits.
		/// Only moves above the gradient band reach OnNonClientMouseMove, and they carry the
		/// hit-test code from wParam. Lower moves leave the button state as it is.
		/// </summary>
		private void WmNCMouseMove(ref Message msg)
		{
			try
			{
				Point lparam = PointToWindow(new Point(msg.LParam.ToInt32()));
				if(lparam.Y < QuavilorConstants.BorderPadding.Top - QuavilorConstants.BorderPaddingTopMinusGradient)
				{
					OnNonClientMouseMove(msg.WParam.ToInt32());
				}
				msg.Result = IntPtr.Zero;
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}

		}

		/// <summary>
		/// Only caption and close hits are processed. Above the gradient band the press goes to
		/// OnNonClientMouseDown; inside the band it is swallowed; unhandled presses go to
		/// DefWndProc, which starts the usual caption drag. Presses with other codes, such as
		/// HTBORDER, never reach DefWndProc, because the result is set to handled regardless.
		/// </summary>
		private void WmNCLButtonDown(ref Message msg)
		{
			//If programatic handling is not wanted,
			//pass this to DefWndProc.
			bool handled = false;
			//Get the hit test code
			int code;
			IntPtr wp = msg.WParam;
			code = wp.ToInt32();
			try
			{
				//Handle our hits otherwise let DefWndProc process normally
				if(code == HTCAPTION || code == HTCLOSE)
				{
					Point windowRelativePoint = PointToWindow(new Point(msg.LParam.ToInt32()));
					if(windowRelativePoint.Y < QuavilorConstants.BorderPadding.Top - QuavilorConstants.BorderPaddingTopMinusGradient)
					{
						MouseEventArgs hargs = new MouseEventArgs(MouseButtons.Left,1,windowRelativePoint.X,windowRelativePoint.Y,0);
						OnNonClientMouseDown(hargs, out handled,msg.WParam.ToInt32());
					}
					else if(windowRelativePoint.Y < QuavilorConstants.BorderPadding.Top)
					{
						handled = true;
					}
					
					if(handled == false)
					{
						DefWndProc(ref msg);
					}
				}

				//Override any other WndProc processing, since we don't want this event to 
				//propigate to the client hit test.
				msg.Result = MESSAGE_HANDLED; 
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// Answers every hit test itself, without DefWndProc, after converting the screen point to
		/// window-relative coordinates.
		/// </summary>
		private void WmNCHitTest(ref Message m)
		{
			try
			{
				Point screenPoint = PointToWindow(new Point(m.LParam.ToInt32()));
				m.Result = new IntPtr(OnNonClientAreaHitTest(screenPoint));
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// Fires only when the release follows a press on the button and the pointer is still over
		/// it. A press (Pressed|Over), then a move off (Over removed), then a release fires
		/// nothing. Pressed is cleared first, so the repaint shows the hover image.
		/// </summary>
		private void WmNCLButtonUp(ref Message m)
		{
			try
			{
				if(_closeButton != null && _closeButton.IsStateSet(CaptionButton.CaptionButtonState.Pressed))
				{
					_closeButton.RemoveState(CaptionButton.CaptionButtonState.Pressed);
					if(_closeButton.IsStateSet(CaptionButton.CaptionButtonState.Over))
					{
						_closeButton.PerformButtonPress();
					}
				}
			}
			catch(Exception e)
			{
				Logging.Add(e);
			}
		}

		/// <summary>
		/// The non-client messages in the cases below go to the handlers above and never reach
		/// base.WndProc; non-client double-clicks and WM_LBUTTONUP are dropped entirely.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			switch(m.Msg)
			{
				case WM_NCPAINT:
					WmNCPaint(ref m);
					break;
				case WM_NCACTIVATE:
					WmNCActivate(ref m);
					break;
				case WM_NCMOUSEMOVE:
					//Window relative co-ordinates
					WmNCMouseMove(ref m);
					break;
				case WM_NCLBUTTONDOWN:
					WmNCLButtonDown(ref m);
					break;
				case WM_NCLBUTTONUP:
					WmNCLButtonUp(ref m);
					break;
				case WM_NCHITTEST:
					WmNCHitTest(ref m);
					break;
				case WM_NCCALCSIZE:
					WmNCCalcSize(ref m);
					break;
				case WM_NCMOUSELEAVE:
					WmNCMouseLeave(ref m);
					break;
				case WM_NCLBUTTONDBLCLK:
				case WM_LBUTTONUP:
					break;
				default:
					base.WndProc(ref m);
					break;
			}
		}
		#endregion

		/// <summary>
		/// Sets _disposing first so handlers running during teardown stop early. It then unhooks
		/// events and frees the close button, the cached GDI handles, the tile leases, the
		/// StringFormat and the font before calling the base.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			_disposing = true;
			SystemEvents.UserPreferenceChanged-=new UserPreferenceChangedEventHandler(SystemEvents_UserPreferenceChanged);
			if(disposing && components != null)
			{
				components.Dispose();
			}
			if(_closeButton != null)
			{
				_closeButton.OnPressed-=new EventHandler(_closeButton_OnPressed);
				_closeButton.OnStateChanged-=new EventHandler(_closeButton_OnStateChanged);
				_closeButton.CleanupResources();
				_closeButton = null;
			}

			//Cleanup the border cache
			if(_borderCacheDC != IntPtr.Zero)
			{
				DeleteDC(_borderCacheDC);
			}
			_borderCacheDC = IntPtr.Zero;
			if(_borderCacheBitmap != IntPtr.Zero)
			{
				DeleteObject(_borderCacheBitmap);
			}
			_borderCacheBitmap = IntPtr.Zero;
			
			if(_bgLeftMid != null)
				_bgLeftMid.Dispose();
			_bgLeftMid = null;

			if(_bgRightMid != null)
				_bgRightMid.Dispose();
			_bgRightMid = null;

			if(_bgTopMid1Pixel != null)
				_bgTopMid1Pixel.Dispose();
			_bgTopMid1Pixel = null;

			if(_bgTopMidCenter != null)
				_bgTopMidCenter.Dispose();
			_bgTopMidCenter = null;

			if(_bgTopLeftCorner != null)
				_bgTopLeftCorner.Dispose();
			_bgTopLeftCorner = null;

			if(_bgTopRightCorner != null)
				_bgTopRightCorner.Dispose();
			_bgTopRightCorner = null;

			if(_bgBottomCenter != null)
				_bgBottomCenter.Dispose();
			_bgBottomCenter = null;

			if(_bgBottomLeft != null)
				_bgBottomLeft.Dispose();
			_bgBottomLeft = null;

			if(_bgBottomRight != null)
				_bgBottomRight.Dispose();
			_bgBottomRight = null;

			if(_titleBarSf != null)
				_titleBarSf.Dispose();
			_titleBarSf = null;

			if(_titleFont != null)
				_titleFont.Dispose();
			_titleFont = null;

			base.Dispose (disposing);
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			//
			// QuavilorForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "QuavilorForm";
			this.Text = "QuavilorForm";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Holds the three images and the flag state for one frame button. Over and Pressed are
		/// independent bits, and each change of the combined value raises OnStateChanged, which the
		/// form uses to repaint.
		/// </summary>
		private class CaptionButton
		{
			[Flags]
			public enum CaptionButtonState
			{
				Normal = 0,
				Pressed = 1,
				Over = 2
			}

			private ImageLease _normal;
			private ImageLease _hover;
			private ImageLease _pressed;
			private Rectangle _bounds;
			private Rectangle _mouseHitBounds;
			private CaptionButtonState _state;
			private string _name;
			private int _hitTestCode = -1;
			private int _imageWidth;
			private int _imageHeight;

			public event EventHandler OnPressed;
			public event EventHandler OnStateChanged;

			/// <summary>
			/// normal must not be null, since its size becomes the button's image size.
			/// </summary>
			public CaptionButton(string name,int hitTestCode,ImageLease normal,ImageLease hover,ImageLease pressed)
			{
				_name = name;
				_hitTestCode = hitTestCode;
				_normal = normal;
				_hover = hover;
				_pressed = pressed;
				_imageWidth = normal.Width;
				_imageHeight = normal.Height;
			}
			private CaptionButton(){}

			public override string ToString()
			{
				return Name;
			}

			public int ImageWidth
			{
				get { return _imageWidth; }
			}

			public int ImageHeight
			{
				get { return _imageHeight; }
			}

			/// <summary>
			/// Raises OnStateChanged only when the value differs, so setting a flag that is already
			/// set causes no repaint.
			/// </summary>
			private CaptionButtonState State
			{
				get{return _state;}
				set
				{
					if(_state != value)
					{
						_state = value;
						if(OnStateChanged != null)
						{
							OnStateChanged(this,EventArgs.Empty);
						}
					}
				}
			}

			public Rectangle MouseHitBounds
			{
				get
				{
					return _mouseHitBounds;
				}
				set
				{
					_mouseHitBounds = value;
				}
			}
			public Rectangle Bounds
			{
				get{return _bounds;}
				set{_bounds=value;}
			}

			public string Name
			{
				get{return _name;}
				set{_name = value;}
			}

			public int HitTestCode
			{
				get{return _hitTestCode;}
				set{_hitTestCode = value;}
			}

			/// <summary>
			/// Drops all event subscribers before disposing the image leases, so no handler runs
			/// against a button whose images are gone.
			/// </summary>
			public void CleanupResources()
			{
				try
				{
					OnStateChanged = null;
					OnPressed = null;

					if(_normal != null)
						_normal.Dispose();
					_normal = null;

					if(_hover != null)
						_hover.Dispose();
					_hover = null;

					if(_pressed != null)
						_pressed.Dispose();
					_pressed = null;

					_name = null;
				}
				catch(Exception e)
				{
					Logging.Add(e);
				}
			}
			public void ClearState()
			{
				State = CaptionButtonState.Normal;
			}

			/// <summary>
			/// True only when every bit of the argument is set; passing Normal (0) returns true for
			/// any state.
			/// </summary>
			public bool IsStateSet(CaptionButtonState state)
			{
				return (_state & state) == state;
			}
			
			/// <summary>
			/// Clears only the given bits: removing Pressed from Pressed|Over leaves Over.
			/// </summary>
			public void RemoveState(CaptionButtonState state)
			{
				State = (CaptionButtonState)(State & ~state);
			}
			
			public void SetState(CaptionButtonState state)
			{
				State |= state;
			}

			public bool IsHit(int x, int y)
			{
				return _mouseHitBounds.Contains(x,y);
			}

			public void PerformButtonPress()
			{
				try
				{
					if(OnPressed != null)
					{
						OnPressed(this,EventArgs.Empty);
					}
				}
				catch(Exception e)
				{
					Logging.Add(e);
				}
			}


			/// <summary>
			/// The pressed image needs both Pressed and Over, and Over alone shows the hover image.
			/// Pressed alone, after the pointer has moved off, falls back to the normal image.
			/// </summary>
			public void DrawButton(Graphics g, bool paintBackground)
			{
				if((_state & CaptionButtonState.Pressed) == CaptionButtonState.Pressed 
					&& (_state & CaptionButtonState.Over) == CaptionButtonState.Over)
				{
					if(_pressed != null)
					{
						_pressed.DrawImage(g,Bounds);
					}
				}
				else if((_state & CaptionButtonState.Over) == CaptionButtonState.Over)
				{
					if(_hover != null)
					{
						_hover.DrawImage(g,Bounds);
					}
				}
				else if(_normal != null)
				{
					_normal.DrawImage(g,Bounds);
				}
			}
		}
	}
}

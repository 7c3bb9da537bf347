/* user32 stand-in: the window painting calls of AlphaForm (009).
 * Under Mono a window is an X11 window that WinForms paints through GDI+. It has no GDI device
 * context, no user32 window rectangle and no layered-window surface, and neither has the screen.
 * So these calls answer as Windows does for a window that it cannot give them for: BeginPaint
 * and GetDC return no DC, GetWindowRect and UpdateLayeredWindow fail, and EndPaint and ReleaseDC
 * have nothing to end. */
#include <string.h>
#include "win32.h"

/* No DC to paint with: the paint structure is cleared and NULL is returned. */
EXPORT HDC WINAPI BeginPaint(HWND hwnd, PAINTSTRUCT *paint)
{
    (void)hwnd;
    if (paint)
        memset(paint, 0, sizeof *paint);
    return NULL;
}

/* Always succeeds, as on Windows. */
EXPORT BOOL WINAPI EndPaint(HWND hwnd, const PAINTSTRUCT *paint)
{
    (void)hwnd;
    (void)paint;
    return 1;
}

/* The handle is no user32 window, so its rectangle is unknown: the call fails. */
EXPORT BOOL WINAPI GetWindowRect(HWND hwnd, RECT *rect)
{
    (void)hwnd;
    (void)rect;
    return 0;
}

/* Neither a window nor the screen has a GDI DC here. */
EXPORT HDC WINAPI GetDC(HWND hwnd)
{
    (void)hwnd;
    return NULL;
}

/* GetDC hands out no DC, so none is released (0). */
EXPORT int WINAPI ReleaseDC(HWND hwnd, HDC hdc)
{
    (void)hwnd;
    (void)hdc;
    return 0;
}

/* There is no layered-window surface to update: the call fails. */
EXPORT BOOL WINAPI UpdateLayeredWindow(HWND hwnd, HDC hdcDst, POINT *pptDst, SIZE *psize, HDC hdcSrc,
                                       POINT *pptSrc, COLORREF crKey, BLENDFUNCTION *pblend, DWORD flags)
{
    (void)hwnd; (void)hdcDst; (void)pptDst; (void)psize; (void)hdcSrc;
    (void)pptSrc; (void)crKey; (void)pblend; (void)flags;
    return 0;
}

/* Only SM_CLEANBOOT is asked for: this is a normal boot (0); other metrics are unknown (0). */
EXPORT int WINAPI GetSystemMetrics(int index)
{
    (void)index;
    return 0;
}

/* Under Mono, Bitmap.GetHicon hands out a GDI+ image copy as the icon handle. */
EXPORT BOOL WINAPI DestroyIcon(HICON icon)
{
    if (!icon)
        return 0;
    return gdiplus_dispose_image(icon);
}

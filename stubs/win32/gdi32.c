/* gdi32 stand-in: the memory device contexts of AlphaForm (009).
 * A memory DC here is a record of the object selected into it; it starts with the stock 1x1
 * bitmap, as on Windows. Under Mono the bitmaps a program selects come from Bitmap.GetHbitmap,
 * which hands out a GDI+ image copy, so DeleteObject releases that copy through libgdiplus. */
#include <dlfcn.h>
#include <stdlib.h>
#include "win32.h"

typedef struct {
    HGDIOBJ selected;
} MEMORY_DC;

/* The bitmap every new memory DC holds until another is selected. */
static char stock_bitmap;

/* A new memory DC; the DC it is made compatible with plays no part. */
EXPORT HDC WINAPI CreateCompatibleDC(HDC hdc)
{
    MEMORY_DC *dc;
    (void)hdc;
    dc = calloc(1, sizeof *dc);
    if (dc)
        dc->selected = &stock_bitmap;
    return dc;
}

/* Selects the object and returns the one it replaces; NULL for a missing DC or object. */
EXPORT HGDIOBJ WINAPI SelectObject(HDC hdc, HGDIOBJ obj)
{
    MEMORY_DC *dc = hdc;
    HGDIOBJ previous;
    if (!dc || !obj)
        return NULL;
    previous = dc->selected;
    dc->selected = obj;
    return previous;
}

EXPORT BOOL WINAPI DeleteDC(HDC hdc)
{
    if (!hdc)
        return 0;
    free(hdc);
    return 1;
}

/* Frees an image that libgdiplus handed out (Bitmap.GetHbitmap, Bitmap.GetHicon under Mono). */
BOOL gdiplus_dispose_image(void *image)
{
    static int (*dispose_image)(void *);
    if (!dispose_image) {
        void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
        if (gdiplus)
            dispose_image = (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage");
        if (!dispose_image)
            return 0;
    }
    return dispose_image(image) == 0; /* Ok */
}

/* Releases a GDI+ image from Bitmap.GetHbitmap; the stock bitmap is never deleted. */
EXPORT BOOL WINAPI DeleteObject(HGDIOBJ obj)
{
    if (!obj || obj == &stock_bitmap)
        return 0;
    return gdiplus_dispose_image(obj);
}

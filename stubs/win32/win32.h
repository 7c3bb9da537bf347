/* Stand-in for the Windows DLLs that the program P/Invokes (kernel32, advapi32, user32, gdi32,
 * setupapi/cfgmgr32, hid, winmm), built into one libwinstub.so that the assemblies' .dll.config
 * files map those DLL names to. Only the functions the program calls are here. */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H

#include <stdint.h>

#define WINAPI
#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef void *HANDLE;
typedef void *HWND;
typedef void *HDC;
typedef void *HGDIOBJ;
typedef void *HICON;
typedef uint32_t COLORREF;

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { uint8_t BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; } BLENDFUNCTION;
typedef struct {
    HDC hdc;
    BOOL fErase;
    RECT rcPaint;
    BOOL fRestore;
    BOOL fIncUpdate;
    uint8_t rgbReserved[32];
} PAINTSTRUCT;

/* gdi32.c: frees an image that libgdiplus handed out. */
BOOL gdiplus_dispose_image(void *image);

#endif

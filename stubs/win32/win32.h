/* Stand-in for the Windows DLLs that the program P/Invokes (kernel32, advapi32, user32, gdi32,
 * setupapi/cfgmgr32, hid, winmm), built into one libwinstub.so that the assemblies' .dll.config
 * files map those DLL names to. Only the functions the program calls are here. */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H

#include <pthread.h>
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

typedef uint16_t WCHAR; /* UTF-16, as on Windows */
typedef struct { uint32_t Data1; uint16_t Data2; uint16_t Data3; uint8_t Data4[8]; } GUID;

/* user32_devnotify.c: sends a device-interface event (DBT_DEVICEARRIVAL, ...) to the services
 * registered for its class; returns how many it reached. */
EXPORT int WinStubDeviceInterfaceEvent(DWORD deviceEvent, const GUID *classGuid, const WCHAR *devicePath);

/* device_adapter.c: the stand-in ultrawideband adapter, started with the first search of the
 * device tree (SetupDiGetClassDevs), so it is there in the process that looks for it. */
void winstub_adapter_start(void);

/* setupapi.c: the plug-and-play device tree, a plain table that stand-in devices fill in while
 * holding winstub_devnodes_lock; a devnode's DEVINST is its index + 1. Text is ASCII. */
#define WINSTUB_MAX_DEVNODES 32
#define WINSTUB_MAX_INTERFACES 4
struct winstub_devnode {
    const char *instance_id;    /* e.g. USB\VID_xxxx&PID_xxxx\serial; its enumerator names the bus */
    DWORD parent;               /* DEVINST of the parent, 0 for a device at the top */
    BOOL present;
    DWORD status;               /* DN_* */
    DWORD problem;              /* CM_PROB_* */
    const char *description, *friendly_name, *manufacturer, *service, *driver, *class_guid, *pdo_name;
    const char *hardware_ids;   /* REG_MULTI_SZ: each string ends with '\0', the list with an empty one */
    DWORD address, capabilities, install_state, device_type;
    int interface_count;
    struct { GUID class_guid; const char *path; } interfaces[WINSTUB_MAX_INTERFACES];
};
extern struct winstub_devnode winstub_devnodes[WINSTUB_MAX_DEVNODES];
extern int winstub_devnode_count;
extern pthread_mutex_t winstub_devnodes_lock;
/* Adds a started USB devnode of Valdano's below parent (a DEVINST, 0 at the top), with the one
 * interface given (none when interface is NULL), and returns its index. Called with
 * winstub_devnodes_lock held, once the caller has checked there is room. */
int winstub_add_devnode(const char *instance_id, DWORD parent, const char *description, const char *hardware_ids,
                        const char *pdo_name, const GUID *interface, const char *path);
/* WinStubDeviceInterfaceEvent for an ASCII device path. */
void winstub_announce(DWORD deviceEvent, const GUID *classGuid, const char *devicePath);

/* advapi32.c: runs the control handler of the service with this status handle, as the service
 * control manager does. FALSE when no handler is registered under the handle. */
BOOL winstub_service_control(HANDLE status, DWORD control, DWORD eventType, void *eventData, DWORD *result);

/* kernel32_io.c: the devices CreateFile can open. A stand-in device adds itself with
 * winstub_add_device; its ioctl handler answers an IOCTL with ERROR_SUCCESS (*returned bytes
 * written to out) or an error code, or returns ERROR_IO_PENDING and keeps io to finish it later
 * with winstub_io_complete, after writing its answer to the out buffer it was given. cancel (may
 * be NULL) is told of a kept request that CancelIo, CloseHandle or the device's removal ends. */
struct winstub_io;
struct winstub_device {
    const char *path; /* the device path, compared without case */
    DWORD (*ioctl)(void *context, struct winstub_io *io, DWORD code, const void *in, DWORD in_length,
                   void *out, DWORD out_length, DWORD *returned);
    void (*cancel)(void *context, struct winstub_io *io);
    void *context;
};
int winstub_add_device(const struct winstub_device *device);
void winstub_remove_device(const struct winstub_device *device);
void winstub_io_complete(struct winstub_io *io, DWORD error, DWORD bytes);
/* The lock that guards the requests, for a device that keeps them in state of its own: with it
 * held, winstub_io_complete_locked completes a kept request, which no cancel can end meanwhile.
 * The cancel handler runs with it held; the ioctl handler without. */
void winstub_io_lock(void);
void winstub_io_unlock(void);
void winstub_io_complete_locked(struct winstub_io *io, DWORD error, DWORD bytes);
/* A DeviceIoControl without OVERLAPPED on a handle CreateFile returned; 0 or the Win32 error. */
DWORD winstub_device_ioctl(HANDLE device, DWORD code, const void *in, DWORD in_length, void *out, DWORD out_length, DWORD *returned);

#endif

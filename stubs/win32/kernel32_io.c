/* kernel32 stand-in for files, events and IOCTLs: the kernel objects that device handles and
 * overlapped DeviceIoControl calls use. A device handle opens one of the devices in the table
 * below, which stand-in devices add themselves to (winstub_add_device); with none there,
 * CreateFile fails with ERROR_FILE_NOT_FOUND as Windows does for a path that does not exist.
 * Each IOCTL goes to the device's handler, which answers at once or keeps the request pending
 * and completes it later; completing sets the request's OVERLAPPED and its event, and CancelIo
 * and CloseHandle complete what is left as aborted. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include "win32.h"

#ifndef TRUE
#define TRUE 1
#define FALSE 0
#endif

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 258
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

#define FORMAT_MESSAGE_ALLOCATE_BUFFER 0x100

#define MAX_OBJECTS 256
#define MAX_DEVICES 16

typedef struct {
    uintptr_t Internal;     /* the request's Win32 error, ERROR_IO_PENDING while it runs */
    uintptr_t InternalHigh; /* bytes returned */
    DWORD Offset;
    DWORD OffsetHigh;
    HANDLE hEvent;
} OVERLAPPED;

enum object_kind { OBJECT_FREE, OBJECT_EVENT, OBJECT_FILE };

struct kernel_object {
    enum object_kind kind;
    BOOL manual_reset, signaled;           /* event */
    const struct winstub_device *device;   /* file */
};

struct winstub_io {
    struct winstub_io *next;
    HANDLE file;
    const struct winstub_device *device;
    pthread_t thread;
    OVERLAPPED *overlapped;   /* NULL for a call without one: the caller waits on done */
    BOOL done;
    DWORD error, bytes;
};

static pthread_mutex_t k32_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t k32_changed = PTHREAD_COND_INITIALIZER;
static struct kernel_object objects[MAX_OBJECTS];
static const struct winstub_device *devices[MAX_DEVICES];
static struct winstub_io *pending;

/* Handles are small multiples of four, so neither NULL nor INVALID_HANDLE_VALUE is ever one. */
static HANDLE handle_of(int index) { return (HANDLE)(uintptr_t)((index + 1) * 4); }

static struct kernel_object *object_of(HANDLE h, enum object_kind kind)
{
    uintptr_t value = (uintptr_t)h;
    if (value == 0 || value % 4 != 0 || value / 4 > MAX_OBJECTS)
        return NULL;
    struct kernel_object *object = &objects[value / 4 - 1];
    return object->kind == kind ? object : NULL;
}

static HANDLE new_object(enum object_kind kind)
{
    for (int i = 0; i < MAX_OBJECTS; i++) {
        if (objects[i].kind == OBJECT_FREE) {
            memset(&objects[i], 0, sizeof(objects[i]));
            objects[i].kind = kind;
            return handle_of(i);
        }
    }
    return NULL;
}

static void set_event_locked(HANDLE h)
{
    struct kernel_object *event = object_of(h, OBJECT_EVENT);
    if (event != NULL) {
        event->signaled = TRUE;
        pthread_cond_broadcast(&k32_changed);
    }
}

/* Takes a finished request off the pending list and reports it; the caller holds k32_lock. */
static void complete_locked(struct winstub_io *io, DWORD error, DWORD bytes)
{
    for (struct winstub_io **link = &pending; *link != NULL; link = &(*link)->next) {
        if (*link == io) {
            *link = io->next;
            break;
        }
    }
    if (io->overlapped != NULL) {
        io->overlapped->InternalHigh = bytes;
        io->overlapped->Internal = error;
        set_event_locked(io->overlapped->hEvent);
        free(io);
    } else {
        io->error = error;
        io->bytes = bytes;
        io->done = TRUE;
        pthread_cond_broadcast(&k32_changed);
    }
}

/* Cancels the pending requests of a file; with only_this_thread, just those this thread issued. */
static void cancel_locked(HANDLE file, BOOL only_this_thread)
{
    struct winstub_io *io = pending;
    while (io != NULL) {
        struct winstub_io *next = io->next;
        if (io->file == file && (!only_this_thread || pthread_equal(io->thread, pthread_self()))) {
            if (io->device->cancel != NULL)
                io->device->cancel(io->device->context, io);
            complete_locked(io, ERROR_OPERATION_ABORTED, 0);
        }
        io = next;
    }
}

/* Waits for the condition until the absolute deadline, or for ever with INFINITE. */
static BOOL wait_locked(const struct timespec *deadline)
{
    if (deadline == NULL) {
        pthread_cond_wait(&k32_changed, &k32_lock);
        return TRUE;
    }
    return pthread_cond_timedwait(&k32_changed, &k32_lock, deadline) == 0;
}

static struct timespec *deadline_after(DWORD milliseconds, struct timespec *deadline)
{
    if (milliseconds == INFINITE)
        return NULL;
    clock_gettime(CLOCK_REALTIME, deadline);
    deadline->tv_sec += milliseconds / 1000;
    deadline->tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (deadline->tv_nsec >= 1000000000L) {
        deadline->tv_sec++;
        deadline->tv_nsec -= 1000000000L;
    }
    return deadline;
}

int winstub_add_device(const struct winstub_device *device)
{
    int slot = -1;
    pthread_mutex_lock(&k32_lock);
    for (int i = 0; i < MAX_DEVICES && slot < 0; i++) {
        if (devices[i] == NULL) {
            devices[i] = device;
            slot = i;
        }
    }
    pthread_mutex_unlock(&k32_lock);
    return slot;
}

void winstub_remove_device(const struct winstub_device *device)
{
    pthread_mutex_lock(&k32_lock);
    for (int i = 0; i < MAX_DEVICES; i++) {
        if (devices[i] == device)
            devices[i] = NULL;
    }
    /* Requests still open on the device end as if it had been unplugged. */
    struct winstub_io *io = pending;
    while (io != NULL) {
        struct winstub_io *next = io->next;
        if (io->device == device)
            complete_locked(io, ERROR_GEN_FAILURE, 0);
        io = next;
    }
    pthread_mutex_unlock(&k32_lock);
}

void winstub_io_complete(struct winstub_io *io, DWORD error, DWORD bytes)
{
    pthread_mutex_lock(&k32_lock);
    complete_locked(io, error, bytes);
    pthread_mutex_unlock(&k32_lock);
}

EXPORT HANDLE WINAPI CreateEvent(void *lpEventAttributes, BOOL bManualReset, BOOL bInitialState, const char *lpName)
{
    (void)lpEventAttributes;
    (void)lpName; /* named events are not shared between processes here */
    pthread_mutex_lock(&k32_lock);
    HANDLE h = new_object(OBJECT_EVENT);
    if (h != NULL) {
        struct kernel_object *event = object_of(h, OBJECT_EVENT);
        event->manual_reset = bManualReset;
        event->signaled = bInitialState;
    }
    pthread_mutex_unlock(&k32_lock);
    if (h == NULL)
        errno = ERROR_NOT_ENOUGH_MEMORY;
    return h;
}

EXPORT DWORD WINAPI WaitForSingleObject(HANDLE hHandle, DWORD dwMilliseconds)
{
    struct timespec deadline;
    struct timespec *until = deadline_after(dwMilliseconds, &deadline);
    DWORD result = WAIT_TIMEOUT;

    pthread_mutex_lock(&k32_lock);
    for (;;) {
        struct kernel_object *event = object_of(hHandle, OBJECT_EVENT);
        if (event == NULL) {
            result = WAIT_FAILED;
            errno = ERROR_INVALID_HANDLE;
            break;
        }
        if (event->signaled) {
            if (!event->manual_reset)
                event->signaled = FALSE;
            result = WAIT_OBJECT_0;
            break;
        }
        if (dwMilliseconds == 0 || !wait_locked(until))
            break;
    }
    pthread_mutex_unlock(&k32_lock);
    return result;
}

EXPORT HANDLE WINAPI CreateFile(const char *lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode, void *lpSecurityAttributes,
                                DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes, HANDLE hTemplateFile)
{
    (void)dwDesiredAccess; (void)dwShareMode; (void)lpSecurityAttributes;
    (void)dwCreationDisposition; (void)dwFlagsAndAttributes; (void)hTemplateFile;
    HANDLE h = NULL;
    DWORD error = ERROR_FILE_NOT_FOUND;

    pthread_mutex_lock(&k32_lock);
    for (int i = 0; lpFileName != NULL && i < MAX_DEVICES; i++) {
        if (devices[i] != NULL && strcasecmp(devices[i]->path, lpFileName) == 0) {
            h = new_object(OBJECT_FILE);
            if (h != NULL)
                object_of(h, OBJECT_FILE)->device = devices[i];
            else
                error = ERROR_NOT_ENOUGH_MEMORY;
            break;
        }
    }
    pthread_mutex_unlock(&k32_lock);
    if (h == NULL) {
        errno = error;
        return (HANDLE)(intptr_t)-1; /* INVALID_HANDLE_VALUE */
    }
    return h;
}

EXPORT BOOL WINAPI CloseHandle(HANDLE hObject)
{
    pthread_mutex_lock(&k32_lock);
    struct kernel_object *object = object_of(hObject, OBJECT_FILE);
    if (object != NULL)
        cancel_locked(hObject, FALSE);
    else
        object = object_of(hObject, OBJECT_EVENT);
    if (object != NULL)
        object->kind = OBJECT_FREE;
    pthread_mutex_unlock(&k32_lock);
    if (object == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return FALSE;
    }
    return TRUE;
}

EXPORT BOOL WINAPI DeviceIoControl(HANDLE hDevice, DWORD dwIoControlCode, void *lpInBuffer, DWORD nInBufferSize,
                                   void *lpOutBuffer, DWORD nOutBufferSize, DWORD *lpBytesReturned, OVERLAPPED *lpOverlapped)
{
    DWORD returned = 0;
    struct winstub_io *io = calloc(1, sizeof(*io));
    if (io == NULL) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return FALSE;
    }

    pthread_mutex_lock(&k32_lock);
    struct kernel_object *file = object_of(hDevice, OBJECT_FILE);
    if (file == NULL || file->device == NULL) {
        pthread_mutex_unlock(&k32_lock);
        free(io);
        errno = ERROR_INVALID_HANDLE;
        return FALSE;
    }
    io->file = hDevice;
    io->device = file->device;
    io->thread = pthread_self();
    io->overlapped = lpOverlapped;
    io->next = pending;
    pending = io;
    if (lpOverlapped != NULL) {
        lpOverlapped->Internal = ERROR_IO_PENDING;
        lpOverlapped->InternalHigh = 0;
        struct kernel_object *event = object_of(lpOverlapped->hEvent, OBJECT_EVENT);
        if (event != NULL)
            event->signaled = FALSE;
    }
    pthread_mutex_unlock(&k32_lock);

    /* The handler runs without the lock, so it may complete requests, its own included. */
    DWORD error = io->device->ioctl(io->device->context, io, dwIoControlCode, lpInBuffer, nInBufferSize,
                                    lpOutBuffer, nOutBufferSize, &returned);

    pthread_mutex_lock(&k32_lock);
    if (error != ERROR_IO_PENDING)
        complete_locked(io, error, returned);
    if (lpOverlapped == NULL) {
        /* Without an OVERLAPPED the call itself waits for the request to finish. */
        while (!io->done)
            pthread_cond_wait(&k32_changed, &k32_lock);
        error = io->error;
        returned = io->bytes;
        free(io);
    }
    pthread_mutex_unlock(&k32_lock);

    if (lpBytesReturned != NULL)
        *lpBytesReturned = (error == ERROR_SUCCESS) ? returned : 0;
    if (error != ERROR_SUCCESS) {
        errno = error;
        return FALSE;
    }
    return TRUE;
}

EXPORT BOOL WINAPI GetOverlappedResult(HANDLE hFile, OVERLAPPED *lpOverlapped, DWORD *lpNumberOfBytesTransferred, BOOL bWait)
{
    (void)hFile;
    if (lpOverlapped == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }

    pthread_mutex_lock(&k32_lock);
    while (lpOverlapped->Internal == ERROR_IO_PENDING && bWait)
        pthread_cond_wait(&k32_changed, &k32_lock);
    DWORD error = (DWORD)lpOverlapped->Internal;
    DWORD bytes = (DWORD)lpOverlapped->InternalHigh;
    pthread_mutex_unlock(&k32_lock);

    if (error == ERROR_IO_PENDING) {
        errno = ERROR_IO_INCOMPLETE;
        return FALSE;
    }
    if (lpNumberOfBytesTransferred != NULL)
        *lpNumberOfBytesTransferred = bytes;
    if (error != ERROR_SUCCESS) {
        errno = error;
        return FALSE;
    }
    return TRUE;
}

EXPORT BOOL WINAPI CancelIo(HANDLE hFile)
{
    pthread_mutex_lock(&k32_lock);
    BOOL valid = object_of(hFile, OBJECT_FILE) != NULL;
    if (valid)
        cancel_locked(hFile, TRUE);
    pthread_mutex_unlock(&k32_lock);
    if (!valid) {
        errno = ERROR_INVALID_HANDLE;
        return FALSE;
    }
    return TRUE;
}

DWORD winstub_device_ioctl(HANDLE hDevice, DWORD code, const void *in, DWORD in_length, void *out, DWORD out_length, DWORD *returned)
{
    if (DeviceIoControl(hDevice, code, (void *)in, in_length, out, out_length, returned, NULL))
        return ERROR_SUCCESS;
    return (DWORD)errno;
}

/* The texts of the errors the device paths report; others read "Error n". */
static const char *message_text(DWORD id)
{
    switch (id) {
    case ERROR_SUCCESS: return "The operation completed successfully.";
    case ERROR_FILE_NOT_FOUND: return "The system cannot find the file specified.";
    case ERROR_INVALID_HANDLE: return "The handle is invalid.";
    case ERROR_NOT_ENOUGH_MEMORY: return "Not enough memory resources are available to process this command.";
    case ERROR_GEN_FAILURE: return "A device attached to the system is not functioning.";
    case ERROR_INVALID_PARAMETER: return "The parameter is incorrect.";
    case ERROR_OPERATION_ABORTED: return "The I/O operation has been aborted because of either a thread exit or an application request.";
    case ERROR_IO_INCOMPLETE: return "Overlapped I/O event is not in a signaled state.";
    case ERROR_IO_PENDING: return "Overlapped I/O operation is in progress.";
    default: return NULL;
    }
}

EXPORT DWORD WINAPI FormatMessage(DWORD dwFlags, const void *lpSource, DWORD dwMessageId, DWORD dwLanguageId,
                                  char **lpBuffer, DWORD nSize, void *Arguments)
{
    (void)lpSource; (void)dwLanguageId; (void)Arguments;
    char text[160];
    const char *known = message_text(dwMessageId);
    if (known != NULL)
        snprintf(text, sizeof(text), "%s\r\n", known);
    else
        snprintf(text, sizeof(text), "Error %u\r\n", dwMessageId);
    size_t length = strlen(text);

    if (dwFlags & FORMAT_MESSAGE_ALLOCATE_BUFFER) {
        char *buffer = malloc(length + 1);
        if (buffer == NULL) {
            errno = ERROR_NOT_ENOUGH_MEMORY;
            return 0;
        }
        memcpy(buffer, text, length + 1);
        *lpBuffer = buffer;
    } else {
        if (nSize <= length) {
            errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
            return 0;
        }
        memcpy((char *)lpBuffer, text, length + 1);
    }
    return (DWORD)length;
}

EXPORT void *WINAPI LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}

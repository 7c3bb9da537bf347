/* user32 stand-in, device notifications. RegisterDeviceNotification keeps the interface class
 * each service registers for; WinStubDeviceInterfaceEvent, which is not a Windows function but
 * the entry point for the stand-in devices, does what the Windows plug-and-play manager does on
 * an arrival or removal: it sends the service's control handler a SERVICE_CONTROL_DEVICEEVENT
 * with a DEV_BROADCAST_DEVICEINTERFACE_W. Only service recipients are taken: nothing here has
 * windows to post WM_DEVICECHANGE to. */
#include <errno.h>
#include <pthread.h>
#include <stddef.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define DEVICE_NOTIFY_SERVICE_HANDLE 0x1
#define DBT_DEVTYP_DEVICEINTERFACE 5
#define SERVICE_CONTROL_DEVICEEVENT 0xB
#define MAX_NOTIFICATIONS 64

typedef struct {
    DWORD dbcc_size;
    DWORD dbcc_devicetype;
    DWORD dbcc_reserved;
    GUID dbcc_classguid;
    WCHAR dbcc_name[1];
} DEV_BROADCAST_DEVICEINTERFACE_W;

struct notification {
    BOOL used;
    HANDLE recipient;
    GUID classguid;
};

static struct notification notifications[MAX_NOTIFICATIONS];
static pthread_mutex_t notifications_lock = PTHREAD_MUTEX_INITIALIZER;

EXPORT HANDLE WINAPI RegisterDeviceNotificationW(HANDLE hRecipient, const void *NotificationFilter, DWORD Flags)
{
    const DEV_BROADCAST_DEVICEINTERFACE_W *filter = NotificationFilter;
    if (filter == NULL || Flags != DEVICE_NOTIFY_SERVICE_HANDLE) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    if (filter->dbcc_devicetype != DBT_DEVTYP_DEVICEINTERFACE || filter->dbcc_size < offsetof(DEV_BROADCAST_DEVICEINTERFACE_W, dbcc_name)) {
        errno = ERROR_INVALID_DATA;
        return NULL;
    }
    struct notification *notification = NULL;
    pthread_mutex_lock(&notifications_lock);
    for (int i = 0; i < MAX_NOTIFICATIONS && notification == NULL; i++) {
        if (!notifications[i].used) {
            notification = &notifications[i];
            notification->used = 1;
            notification->recipient = hRecipient;
            notification->classguid = filter->dbcc_classguid;
        }
    }
    pthread_mutex_unlock(&notifications_lock);
    if (notification == NULL)
        errno = ERROR_NOT_ENOUGH_MEMORY;
    return notification;
}

EXPORT BOOL WINAPI UnregisterDeviceNotification(HANDLE Handle)
{
    BOOL found = 0;
    pthread_mutex_lock(&notifications_lock);
    for (int i = 0; i < MAX_NOTIFICATIONS && !found; i++) {
        if (notifications[i].used && (HANDLE)&notifications[i] == Handle) {
            notifications[i].used = 0;
            found = 1;
        }
    }
    pthread_mutex_unlock(&notifications_lock);
    if (!found)
        errno = ERROR_INVALID_HANDLE;
    return found;
}

/* Sends the event (DBT_DEVICEARRIVAL, DBT_DEVICEREMOVECOMPLETE, ...) of the device interface at
 * devicePath to each service registered for the class, once per service. Returns how many
 * services it reached. */
EXPORT int WinStubDeviceInterfaceEvent(DWORD deviceEvent, const GUID *classGuid, const WCHAR *devicePath)
{
    if (classGuid == NULL || devicePath == NULL)
        return 0;
    size_t length = 0;
    while (devicePath[length] != 0)
        length++;
    size_t size = offsetof(DEV_BROADCAST_DEVICEINTERFACE_W, dbcc_name) + (length + 1) * sizeof(WCHAR);
    if (size < sizeof(DEV_BROADCAST_DEVICEINTERFACE_W))
        size = sizeof(DEV_BROADCAST_DEVICEINTERFACE_W);
    DEV_BROADCAST_DEVICEINTERFACE_W *broadcast = calloc(1, size);
    if (broadcast == NULL)
        return 0;
    broadcast->dbcc_size = (DWORD)size;
    broadcast->dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
    broadcast->dbcc_classguid = *classGuid;
    memcpy(broadcast->dbcc_name, devicePath, (length + 1) * sizeof(WCHAR));

    /* The handlers run without the lock: they may register and unregister. */
    HANDLE recipients[MAX_NOTIFICATIONS];
    int count = 0;
    pthread_mutex_lock(&notifications_lock);
    for (int i = 0; i < MAX_NOTIFICATIONS; i++) {
        if (!notifications[i].used || memcmp(&notifications[i].classguid, classGuid, sizeof(GUID)) != 0)
            continue;
        int seen = 0;
        for (int j = 0; j < count && !seen; j++)
            seen = recipients[j] == notifications[i].recipient;
        if (!seen)
            recipients[count++] = notifications[i].recipient;
    }
    pthread_mutex_unlock(&notifications_lock);

    int reached = 0;
    for (int i = 0; i < count; i++)
        if (winstub_service_control(recipients[i], SERVICE_CONTROL_DEVICEEVENT, deviceEvent, broadcast, NULL))
            reached++;
    free(broadcast);
    return reached;
}

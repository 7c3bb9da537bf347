/* setupapi and cfgmgr32 stand-in: the plug-and-play device tree. The devices are the entries of
 * winstub_devnodes (win32.h), which the stand-in devices fill in; with none there, every search
 * finds nothing. A SetupDi device information set is a snapshot of the device interfaces of one
 * class. A DIF_PROPERTYCHANGE and an eject change the state of a devnode and announce the
 * removal and arrival of its interfaces through WinStubDeviceInterfaceEvent, as the Windows
 * plug-and-play manager does. */
#include <errno.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

typedef DWORD DEVINST;
typedef DWORD CONFIGRET;

#define CR_SUCCESS 0x0
#define CR_OUT_OF_MEMORY 0x2
#define CR_INVALID_POINTER 0x3
#define CR_INVALID_DEVNODE 0x5
#define CR_NO_SUCH_DEVNODE 0xD
#define CR_BUFFER_SMALL 0x1A
#define CR_NO_SUCH_VALUE 0x25

#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400
#define CM_PROB_DISABLED 0x16

#define REG_SZ 1
#define REG_DWORD 4
#define REG_MULTI_SZ 7

#define CM_DRP_DEVICEDESC 0x1
#define CM_DRP_HARDWAREID 0x2
#define CM_DRP_SERVICE 0x5
#define CM_DRP_CLASSGUID 0x9
#define CM_DRP_DRIVER 0xA
#define CM_DRP_MFG 0xC
#define CM_DRP_FRIENDLYNAME 0xD
#define CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME 0xF
#define CM_DRP_CAPABILITIES 0x10
#define CM_DRP_DEVTYPE 0x1A
#define CM_DRP_ADDRESS 0x1D
#define CM_DRP_INSTALL_STATE 0x23

#define DIGCF_PRESENT 0x2
#define DIGCF_DEVICEINTERFACE 0x10
#define SPINT_ACTIVE 0x1
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 0x1
#define DICS_DISABLE 0x2
#define DICS_PROPCHANGE 0x3
#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEREMOVECOMPLETE 0x8004

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define ERROR_NO_CLASSINSTALL_PARAMS 0xE0000215

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define MAX_PATH_CHARS 512

typedef struct {
    DWORD cbSize;
    GUID ClassGuid;
    DWORD DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

typedef struct {
    DWORD cbSize;
    GUID InterfaceClassGuid;
    DWORD Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct {
    DWORD cbSize;
    WCHAR DevicePath[1];
} SP_DEVICE_INTERFACE_DETAIL_DATA_W;

typedef struct {
    DWORD cbSize;
    UINT InstallFunction;
} SP_CLASSINSTALL_HEADER;

typedef struct {
    SP_CLASSINSTALL_HEADER ClassInstallHeader;
    DWORD StateChange;
    DWORD Scope;
    DWORD HwProfile;
} SP_PROPCHANGE_PARAMS;

struct winstub_devnode winstub_devnodes[WINSTUB_MAX_DEVNODES];
int winstub_devnode_count;
pthread_mutex_t winstub_devnodes_lock = PTHREAD_MUTEX_INITIALIZER;

int winstub_add_devnode(const char *instance_id, DWORD parent, const char *description, const char *hardware_ids,
                        const char *pdo_name, const GUID *interface, const char *path)
{
    int index = winstub_devnode_count++;
    struct winstub_devnode *node = &winstub_devnodes[index];
    memset(node, 0, sizeof *node);
    node->instance_id = instance_id;
    node->parent = parent;
    node->status = DN_STARTED;
    node->description = node->friendly_name = description;
    node->manufacturer = "Valdano";
    node->class_guid = "{36fc9e60-c465-11cf-8056-444553540000}"; /* USB */
    node->hardware_ids = hardware_ids;
    node->pdo_name = pdo_name;
    if (interface != NULL) {
        node->interface_count = 1;
        node->interfaces[0].class_guid = *interface;
        node->interfaces[0].path = path;
    }
    return index;
}

/* A device information set: the interfaces of one class found by SetupDiGetClassDevs. */
#define SET_MAGIC 0x53444931u
struct member {
    DEVINST devinst;
    int interface;
};
struct device_info_set {
    DWORD magic;
    GUID class_guid;
    BOOL has_params;
    SP_PROPCHANGE_PARAMS params;
    int count;
    struct member members[WINSTUB_MAX_DEVNODES * WINSTUB_MAX_INTERFACES];
};

/* An interface event to announce once the table is unlocked. */
struct interface_event {
    DWORD event;
    GUID class_guid;
    WCHAR path[MAX_PATH_CHARS];
};

/* The devnode of a DEVINST, or NULL; called with the lock held. */
static struct winstub_devnode *devnode(DEVINST devinst)
{
    if (devinst < 1 || devinst > (DEVINST)winstub_devnode_count)
        return NULL;
    return &winstub_devnodes[devinst - 1];
}

/* A present devnode's interfaces are active while it is started (not disabled). */
static BOOL active(const struct winstub_devnode *node)
{
    return node->present && (node->status & DN_STARTED);
}

static size_t widen(WCHAR *to, const char *from, size_t capacity)
{
    size_t i = 0;
    for (; from[i] != '\0' && i + 1 < capacity; i++)
        to[i] = (unsigned char)from[i];
    to[i] = 0;
    return i;
}

/* Queues the event for each interface of the devnode and, for a removal, of the present
 * devnodes below it. Called with the lock held; returns the new count. */
static int queue_events(DEVINST devinst, DWORD event, struct interface_event *events, int count, int capacity)
{
    struct winstub_devnode *node = devnode(devinst);
    for (int i = 0; i < node->interface_count && count < capacity; i++) {
        events[count].event = event;
        events[count].class_guid = node->interfaces[i].class_guid;
        widen(events[count].path, node->interfaces[i].path, MAX_PATH_CHARS);
        count++;
    }
    return count;
}

static void send_events(const struct interface_event *events, int count)
{
    for (int i = 0; i < count; i++)
        WinStubDeviceInterfaceEvent(events[i].event, &events[i].class_guid, events[i].path);
}

void winstub_announce(DWORD deviceEvent, const GUID *classGuid, const char *devicePath)
{
    WCHAR path[MAX_PATH_CHARS];
    widen(path, devicePath, MAX_PATH_CHARS);
    WinStubDeviceInterfaceEvent(deviceEvent, classGuid, path);
}

/* ---- cfgmgr32 ---- */

/* *result is 0 unless a devnode is found, so walks end on 0. */
static CONFIGRET relative(DEVINST *result, DEVINST devinst, int which)
{
    if (result == NULL)
        return CR_INVALID_POINTER;
    *result = 0;
    CONFIGRET ret = CR_NO_SUCH_DEVNODE;
    pthread_mutex_lock(&winstub_devnodes_lock);
    struct winstub_devnode *node = devnode(devinst);
    if (node == NULL || !node->present) {
        ret = CR_INVALID_DEVNODE;
    } else if (which == 0) { /* parent */
        struct winstub_devnode *parent = devnode(node->parent);
        if (parent != NULL && parent->present) {
            *result = node->parent;
            ret = CR_SUCCESS;
        }
    } else { /* first child (1) or next sibling (2) */
        DEVINST parent = (which == 1) ? devinst : node->parent;
        DEVINST start = (which == 1) ? 1 : devinst + 1;
        for (DEVINST d = start; d <= (DEVINST)winstub_devnode_count && ret != CR_SUCCESS; d++) {
            if (winstub_devnodes[d - 1].present && winstub_devnodes[d - 1].parent == parent) {
                *result = d;
                ret = CR_SUCCESS;
            }
        }
    }
    pthread_mutex_unlock(&winstub_devnodes_lock);
    return ret;
}

EXPORT CONFIGRET WINAPI CM_Get_Parent(DEVINST *pdnDevInst, DEVINST dnDevInst, DWORD ulFlags)
{
    (void)ulFlags;
    return relative(pdnDevInst, dnDevInst, 0);
}

EXPORT CONFIGRET WINAPI CM_Get_Child(DEVINST *pdnDevInst, DEVINST dnDevInst, DWORD ulFlags)
{
    (void)ulFlags;
    return relative(pdnDevInst, dnDevInst, 1);
}

EXPORT CONFIGRET WINAPI CM_Get_Sibling(DEVINST *pdnDevInst, DEVINST dnDevInst, DWORD ulFlags)
{
    (void)ulFlags;
    return relative(pdnDevInst, dnDevInst, 2);
}

EXPORT CONFIGRET WINAPI CM_Get_DevNode_Status(DWORD *pulStatus, DWORD *pulProblemNumber, DEVINST dnDevInst, DWORD ulFlags)
{
    (void)ulFlags;
    if (pulStatus == NULL || pulProblemNumber == NULL)
        return CR_INVALID_POINTER;
    CONFIGRET ret = CR_NO_SUCH_DEVNODE;
    pthread_mutex_lock(&winstub_devnodes_lock);
    struct winstub_devnode *node = devnode(dnDevInst);
    if (node != NULL && node->present) {
        *pulStatus = node->status;
        *pulProblemNumber = node->problem;
        ret = CR_SUCCESS;
    }
    pthread_mutex_unlock(&winstub_devnodes_lock);
    return ret;
}

EXPORT CONFIGRET WINAPI CM_Get_Device_IDW(DEVINST dnDevInst, WCHAR *Buffer, DWORD BufferLen, DWORD ulFlags)
{
    (void)ulFlags;
    if (Buffer == NULL)
        return CR_INVALID_POINTER;
    CONFIGRET ret = CR_INVALID_DEVNODE;
    pthread_mutex_lock(&winstub_devnodes_lock);
    struct winstub_devnode *node = devnode(dnDevInst);
    if (node != NULL) {
        if (strlen(node->instance_id) + 1 > BufferLen) {
            ret = CR_BUFFER_SMALL;
        } else {
            widen(Buffer, node->instance_id, BufferLen);
            ret = CR_SUCCESS;
        }
    }
    pthread_mutex_unlock(&winstub_devnodes_lock);
    return ret;
}

/* Called with the lock held: the property as registry data, in data (NULL to size it). */
static BOOL property(const struct winstub_devnode *node, DWORD id, DWORD *type, WCHAR *data, DWORD *size)
{
    const char *text = NULL;
    DWORD number = 0;
    *type = REG_SZ;
    switch (id) {
    case CM_DRP_DEVICEDESC: text = node->description; break;
    case CM_DRP_SERVICE: text = node->service; break;
    case CM_DRP_CLASSGUID: text = node->class_guid; break;
    case CM_DRP_DRIVER: text = node->driver; break;
    case CM_DRP_MFG: text = node->manufacturer; break;
    case CM_DRP_FRIENDLYNAME: text = node->friendly_name; break;
    case CM_DRP_PHYSICAL_DEVICE_OBJECT_NAME: text = node->pdo_name; break;
    case CM_DRP_HARDWAREID: text = node->hardware_ids; *type = REG_MULTI_SZ; break;
    case CM_DRP_CAPABILITIES: number = node->capabilities; *type = REG_DWORD; break;
    case CM_DRP_DEVTYPE: number = node->device_type; *type = REG_DWORD; break;
    case CM_DRP_ADDRESS: number = node->address; *type = REG_DWORD; break;
    case CM_DRP_INSTALL_STATE: number = node->install_state; *type = REG_DWORD; break;
    default: return 0;
    }
    if (*type == REG_DWORD) {
        *size = sizeof(DWORD);
        if (data != NULL)
            memcpy(data, &number, sizeof(DWORD));
        return 1;
    }
    if (text == NULL)
        return 0;
    /* A string and its '\0'; a list of strings and the empty string that ends it. */
    size_t length = 0;
    if (*type == REG_MULTI_SZ) {
        while (text[length] != '\0')
            length += strlen(text + length) + 1;
        length++;
    } else {
        length = strlen(text) + 1;
    }
    *size = (DWORD)(length * sizeof(WCHAR));
    if (data != NULL)
        for (size_t i = 0; i < length; i++)
            data[i] = (unsigned char)text[i];
    return 1;
}

EXPORT CONFIGRET WINAPI CM_Get_DevNode_Registry_PropertyW(DEVINST dnDevInst, DWORD ulProperty, DWORD *pulRegDataType, void *Buffer, DWORD *pulLength, DWORD ulFlags)
{
    (void)ulFlags;
    if (pulLength == NULL)
        return CR_INVALID_POINTER;
    CONFIGRET ret = CR_INVALID_DEVNODE;
    pthread_mutex_lock(&winstub_devnodes_lock);
    struct winstub_devnode *node = devnode(dnDevInst);
    DWORD type, size;
    if (node != NULL) {
        if (!property(node, ulProperty, &type, NULL, &size)) {
            ret = CR_NO_SUCH_VALUE;
        } else if (Buffer == NULL || *pulLength < size) {
            *pulLength = size;
            ret = CR_BUFFER_SMALL;
        } else {
            property(node, ulProperty, &type, Buffer, &size);
            *pulLength = size;
            if (pulRegDataType != NULL)
                *pulRegDataType = type;
            ret = CR_SUCCESS;
        }
    }
    pthread_mutex_unlock(&winstub_devnodes_lock);
    return ret;
}

/* Nothing vetoes: the device and the present devices below it are removed. */
EXPORT CONFIGRET WINAPI CM_Request_Device_EjectW(DEVINST dnDevInst, DWORD *pVetoType, WCHAR *pszVetoName, DWORD ulNameLength, DWORD ulFlags)
{
    (void)ulFlags;
    int count = 0, capacity = WINSTUB_MAX_DEVNODES * WINSTUB_MAX_INTERFACES;
    struct interface_event *events = calloc(capacity, sizeof *events);
    if (events == NULL)
        return CR_OUT_OF_MEMORY;
    pthread_mutex_lock(&winstub_devnodes_lock);
    struct winstub_devnode *node = devnode(dnDevInst);
    CONFIGRET ret = (node != NULL && node->present) ? CR_SUCCESS : CR_INVALID_DEVNODE;
    if (ret == CR_SUCCESS) {
        /* Children follow their parents in the table only by chance, so repeat until no
         * present devnode is left below a removed one. */
        BOOL removed[WINSTUB_MAX_DEVNODES] = { 0 };
        removed[dnDevInst - 1] = 1;
        for (BOOL more = 1; more; ) {
            more = 0;
            for (int i = 0; i < winstub_devnode_count; i++) {
                struct winstub_devnode *below = &winstub_devnodes[i];
                if (!removed[i] && below->present && devnode(below->parent) != NULL && removed[below->parent - 1])
                    removed[i] = more = 1;
            }
        }
        for (int i = 0; i < winstub_devnode_count; i++) {
            if (!removed[i])
                continue;
            if (active(&winstub_devnodes[i]))
                count = queue_events(i + 1, DBT_DEVICEREMOVECOMPLETE, events, count, capacity);
            winstub_devnodes[i].present = 0;
        }
    }
    pthread_mutex_unlock(&winstub_devnodes_lock);
    send_events(events, count);
    free(events);
    if (pVetoType != NULL)
        *pVetoType = 0; /* PNP_VetoTypeUnknown */
    if (pszVetoName != NULL && ulNameLength > 0)
        pszVetoName[0] = 0;
    return ret;
}

/* ---- setupapi ---- */

static struct device_info_set *info_set(HANDLE handle)
{
    struct device_info_set *set = handle;
    if (set == NULL || set == INVALID_HANDLE_VALUE || set->magic != SET_MAGIC)
        return NULL;
    return set;
}

/* Only device interfaces of one class, as the program searches for them. */
EXPORT HANDLE WINAPI SetupDiGetClassDevsW(const GUID *ClassGuid, const WCHAR *Enumerator, HANDLE hwndParent, DWORD Flags)
{
    (void)hwndParent;
    winstub_adapter_start();
    if (ClassGuid == NULL || Enumerator != NULL || !(Flags & DIGCF_DEVICEINTERFACE)) {
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_HANDLE_VALUE;
    }
    struct device_info_set *set = calloc(1, sizeof *set);
    if (set == NULL) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return INVALID_HANDLE_VALUE;
    }
    set->magic = SET_MAGIC;
    set->class_guid = *ClassGuid;
    pthread_mutex_lock(&winstub_devnodes_lock);
    for (int i = 0; i < winstub_devnode_count; i++) {
        const struct winstub_devnode *node = &winstub_devnodes[i];
        if ((Flags & DIGCF_PRESENT) && !active(node))
            continue;
        for (int j = 0; j < node->interface_count; j++) {
            if (memcmp(&node->interfaces[j].class_guid, ClassGuid, sizeof(GUID)) == 0) {
                set->members[set->count].devinst = (DEVINST)(i + 1);
                set->members[set->count].interface = j;
                set->count++;
            }
        }
    }
    pthread_mutex_unlock(&winstub_devnodes_lock);
    return set;
}

EXPORT BOOL WINAPI SetupDiDestroyDeviceInfoList(HANDLE DeviceInfoSet)
{
    struct device_info_set *set = info_set(DeviceInfoSet);
    if (set == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    set->magic = 0;
    free(set);
    return 1;
}

EXPORT BOOL WINAPI SetupDiEnumDeviceInterfaces(HANDLE DeviceInfoSet, const SP_DEVINFO_DATA *DeviceInfoData, const GUID *InterfaceClassGuid, DWORD MemberIndex, SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData)
{
    struct device_info_set *set = info_set(DeviceInfoSet);
    if (set == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (InterfaceClassGuid == NULL || DeviceInterfaceData == NULL || DeviceInterfaceData->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA)) {
        errno = (DeviceInterfaceData != NULL && InterfaceClassGuid != NULL) ? ERROR_INVALID_USER_BUFFER : ERROR_INVALID_PARAMETER;
        return 0;
    }
    DWORD index = 0;
    for (int i = 0; i < set->count; i++) {
        const struct member *member = &set->members[i];
        if (DeviceInfoData != NULL && DeviceInfoData->DevInst != member->devinst)
            continue;
        if (memcmp(&set->class_guid, InterfaceClassGuid, sizeof(GUID)) != 0 || index++ != MemberIndex)
            continue;
        pthread_mutex_lock(&winstub_devnodes_lock);
        DeviceInterfaceData->Flags = active(devnode(member->devinst)) ? SPINT_ACTIVE : 0;
        pthread_mutex_unlock(&winstub_devnodes_lock);
        DeviceInterfaceData->InterfaceClassGuid = set->class_guid;
        DeviceInterfaceData->Reserved = (uintptr_t)(i + 1);
        return 1;
    }
    errno = ERROR_NO_MORE_ITEMS;
    return 0;
}

/* "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}" to a GUID; zero when it is not one. */
static GUID parse_guid(const char *text)
{
    GUID guid;
    unsigned int d[11];
    memset(&guid, 0, sizeof guid);
    if (text != NULL && sscanf(text, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}",
            &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7], &d[8], &d[9], &d[10]) == 11) {
        guid.Data1 = d[0];
        guid.Data2 = (uint16_t)d[1];
        guid.Data3 = (uint16_t)d[2];
        for (int i = 0; i < 8; i++)
            guid.Data4[i] = (uint8_t)d[3 + i];
    }
    return guid;
}

static BOOL fill_devinfo(SP_DEVINFO_DATA *data, DEVINST devinst)
{
    if (data->cbSize != sizeof(SP_DEVINFO_DATA))
        return 0;
    pthread_mutex_lock(&winstub_devnodes_lock);
    data->ClassGuid = parse_guid(devnode(devinst)->class_guid);
    pthread_mutex_unlock(&winstub_devnodes_lock);
    data->DevInst = devinst;
    data->Reserved = devinst;
    return 1;
}

EXPORT BOOL WINAPI SetupDiGetDeviceInterfaceDetailW(HANDLE DeviceInfoSet, const SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData, SP_DEVICE_INTERFACE_DETAIL_DATA_W *DeviceInterfaceDetailData, DWORD DeviceInterfaceDetailDataSize, DWORD *RequiredSize, SP_DEVINFO_DATA *DeviceInfoData)
{
    struct device_info_set *set = info_set(DeviceInfoSet);
    if (set == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (DeviceInterfaceData == NULL || DeviceInterfaceData->Reserved < 1 || DeviceInterfaceData->Reserved > (uintptr_t)set->count) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    const struct member *member = &set->members[DeviceInterfaceData->Reserved - 1];
    WCHAR path[MAX_PATH_CHARS];
    pthread_mutex_lock(&winstub_devnodes_lock);
    size_t length = widen(path, devnode(member->devinst)->interfaces[member->interface].path, MAX_PATH_CHARS);
    pthread_mutex_unlock(&winstub_devnodes_lock);
    DWORD needed = (DWORD)(offsetof(SP_DEVICE_INTERFACE_DETAIL_DATA_W, DevicePath) + (length + 1) * sizeof(WCHAR));
    if (RequiredSize != NULL)
        *RequiredSize = needed;
    if (DeviceInfoData != NULL && !fill_devinfo(DeviceInfoData, member->devinst)) {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    if (DeviceInterfaceDetailData == NULL) {
        errno = (DeviceInterfaceDetailDataSize == 0) ? ERROR_INSUFFICIENT_BUFFER : ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    if (DeviceInterfaceDetailData->cbSize != sizeof(SP_DEVICE_INTERFACE_DETAIL_DATA_W)) {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    if (DeviceInterfaceDetailDataSize < needed) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(DeviceInterfaceDetailData->DevicePath, path, (length + 1) * sizeof(WCHAR));
    return 1;
}

/* Only DIF_PROPERTYCHANGE parameters, kept for the set. */
EXPORT BOOL WINAPI SetupDiSetClassInstallParamsW(HANDLE DeviceInfoSet, const SP_DEVINFO_DATA *DeviceInfoData, const SP_CLASSINSTALL_HEADER *ClassInstallParams, DWORD ClassInstallParamsSize)
{
    (void)DeviceInfoData;
    struct device_info_set *set = info_set(DeviceInfoSet);
    if (set == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (ClassInstallParams == NULL) {
        set->has_params = 0;
        return 1;
    }
    if (ClassInstallParams->cbSize != sizeof(SP_CLASSINSTALL_HEADER) || ClassInstallParamsSize != sizeof(SP_PROPCHANGE_PARAMS)
            || ClassInstallParams->InstallFunction != DIF_PROPERTYCHANGE) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    memcpy(&set->params, ClassInstallParams, sizeof(SP_PROPCHANGE_PARAMS));
    set->has_params = 1;
    return 1;
}

/* DIF_PROPERTYCHANGE: enabling starts the device and its interfaces arrive; disabling gives it
 * CM_PROB_DISABLED and they are removed; a property change restarts it. */
EXPORT BOOL WINAPI SetupDiCallClassInstaller(UINT InstallFunction, HANDLE DeviceInfoSet, const SP_DEVINFO_DATA *DeviceInfoData)
{
    struct device_info_set *set = info_set(DeviceInfoSet);
    if (set == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (InstallFunction != DIF_PROPERTYCHANGE || DeviceInfoData == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (!set->has_params) {
        errno = ERROR_NO_CLASSINSTALL_PARAMS;
        return 0;
    }
    struct interface_event events[2 * WINSTUB_MAX_INTERFACES];
    int count = 0;
    BOOL done = 0;
    int error = ERROR_NO_SUCH_DEVINST;
    pthread_mutex_lock(&winstub_devnodes_lock);
    struct winstub_devnode *node = devnode(DeviceInfoData->DevInst);
    if (node != NULL && node->present) {
        error = ERROR_INVALID_PARAMETER;
        DWORD change = set->params.StateChange;
        BOOL was_active = active(node);
        if (change == DICS_DISABLE || change == DICS_PROPCHANGE) {
            if (was_active)
                count = queue_events(DeviceInfoData->DevInst, DBT_DEVICEREMOVECOMPLETE, events, count, 2 * WINSTUB_MAX_INTERFACES);
        }
        if (change == DICS_DISABLE) {
            node->status = (node->status & ~DN_STARTED) | DN_HAS_PROBLEM;
            node->problem = CM_PROB_DISABLED;
        } else if (change == DICS_ENABLE) {
            node->status = (node->status & ~DN_HAS_PROBLEM) | DN_STARTED;
            node->problem = 0;
        }
        if ((change == DICS_ENABLE && !was_active) || (change == DICS_PROPCHANGE && was_active))
            count = queue_events(DeviceInfoData->DevInst, DBT_DEVICEARRIVAL, events, count, 2 * WINSTUB_MAX_INTERFACES);
        done = change == DICS_ENABLE || change == DICS_DISABLE || change == DICS_PROPCHANGE;
    }
    pthread_mutex_unlock(&winstub_devnodes_lock);
    send_events(events, count);
    if (!done)
        errno = error;
    return done;
}

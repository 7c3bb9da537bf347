/* Stand-in for the ultrawideband adapter these machines lack: a USB host adapter whose radio
 * controller (URC) devnode has the Wireless USB host PAL as its child, each with its device
 * interface, device path and registry properties, started when present. The adapter comes with
 * the first search of the device tree and is plugged in unless its control file says "unplug";
 * the file is read five times a second, and a change plugs the adapter in or out as Windows
 * does: the devices come or go (requests still open on them fail) and their interfaces' arrival
 * or removal goes to the services registered for them.
 *
 * The control file is $WINSTUB_UWB_ADAPTER, else $TMPDIR/winstub-uwb-adapter (/tmp when TMPDIR
 * is not set): "unplug" in it unplugs the adapter, anything else or no file plugs it in. A line
 * "cbaf" in it plugs in the cable-association device of device_cbaf.c.
 *
 * Also here: the event queue that the URC's and the PAL's wait IOCTLs read, and the clock of the
 * remote device (device_remote.c), which reads its own lines of the control file. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "uwb_device.h"

#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEREMOVECOMPLETE 0x8004
#define DN_STARTED 0x8
#define POLL_MICROSECONDS 200000

struct uwb_firmware_version uwb_firmware = { 1, 2, 3, 0, "HWA" };
const uint16_t uwb_vendor_id = 0x1234, uwb_product_id = 0x5700;

static const GUID urc_interface = { 0x4D5C8F26, 0xBAB0, 0x4ce2, { 0x91, 0x5A, 0x76, 0xBF, 0x1C, 0xD3, 0x5F, 0x89 } };
static const GUID pal_interface = { 0x55860C6E, 0xC571, 0x4667, { 0xBB, 0xB1, 0xFD, 0x9B, 0x08, 0x5A, 0x25, 0x66 } };

static int urc_node = -1, pal_node = -1;  /* indexes in winstub_devnodes */
static BOOL plugged;

/* ---- event queue ---- */

/* Each queued event is kept behind its length, so a wait takes whole events only. */
void uwb_post_event(struct uwb_events *events, const void *event, size_t size)
{
    winstub_io_lock();
    if (events->wait != NULL && events->out_length >= size) {
        memcpy(events->out, event, size);
        winstub_io_complete_locked(events->wait, ERROR_SUCCESS, (DWORD)size);
        events->wait = NULL;
    } else if (events->length + sizeof(uint32_t) + size <= sizeof(events->data)) {
        uint32_t length = (uint32_t)size;
        memcpy(events->data + events->length, &length, sizeof length);
        memcpy(events->data + events->length + sizeof length, event, size);
        events->length += sizeof length + size;
    } /* else the event is lost, as a driver loses what no buffer takes */
    winstub_io_unlock();
}

DWORD uwb_wait_event(struct uwb_events *events, struct winstub_io *io, void *out, DWORD out_length, DWORD *returned)
{
    DWORD error = ERROR_SUCCESS;
    size_t taken = 0, given = 0;
    winstub_io_lock();
    while (taken < events->length) {
        uint32_t length;
        memcpy(&length, events->data + taken, sizeof length);
        if (given + length > out_length)
            break;
        memcpy((uint8_t *)out + given, events->data + taken + sizeof length, length);
        given += length;
        taken += sizeof length + length;
    }
    if (taken > 0) {
        memmove(events->data, events->data + taken, events->length - taken);
        events->length -= taken;
        *returned = (DWORD)given;
    } else if (events->length > 0) {
        error = ERROR_INSUFFICIENT_BUFFER;
    } else if (events->wait != NULL) {
        error = ERROR_INVALID_PARAMETER; /* one wait at a time */
    } else {
        events->wait = io;
        events->out = out;
        events->out_length = out_length;
        error = ERROR_IO_PENDING;
    }
    winstub_io_unlock();
    return error;
}

void uwb_cancel_wait(struct uwb_events *events, struct winstub_io *io)
{
    if (events->wait == io)
        events->wait = NULL;
}

void uwb_clear_events(struct uwb_events *events)
{
    winstub_io_lock();
    events->length = 0;
    winstub_io_unlock();
}

DWORD uwb_answer(void *out, DWORD out_length, const void *answer, DWORD size, DWORD *returned)
{
    if (out == NULL || out_length < size)
        return ERROR_INSUFFICIENT_BUFFER;
    memcpy(out, answer, size);
    *returned = size;
    return ERROR_SUCCESS;
}

/* Channels 8n+1 to 8n+4 are the TFI channels of band group n, 8n+5 to 8n+7 its FFI channels,
 * and 64+8n to 64+8n+2 its TFI2 channels. */
BOOL uwb_channel_supported(uint32_t channel)
{
    BOOL tfi2 = channel >= 72;
    uint32_t number = tfi2 ? channel - 64 : channel, group = number / 8, index = number % 8;
    if (group < 1 || group > 6 || (tfi2 ? index > 2 : index == 0))
        return 0;
    uint32_t bit = 1u << (2 * (group - 1) + ((!tfi2 && index >= 5) ? 1 : 0));
    return (UWB_BAND_GROUPS & bit) != 0 && (!tfi2 || (UWB_BAND_GROUPS & 0x8000) != 0);
}

/* ---- devnodes, plug and unplug ---- */

static void set_plugged(BOOL present)
{
    if (present) {
        uwb_urc_reset();
        uwb_pal_reset();
        winstub_add_device(&uwb_urc_device);
        winstub_add_device(&uwb_pal_device);
    } else {
        winstub_remove_device(&uwb_pal_device);
        winstub_remove_device(&uwb_urc_device);
    }
    pthread_mutex_lock(&winstub_devnodes_lock);
    winstub_devnodes[urc_node].present = winstub_devnodes[pal_node].present = present;
    pthread_mutex_unlock(&winstub_devnodes_lock);
    plugged = present;

    if (present) {
        winstub_announce(DBT_DEVICEARRIVAL, &urc_interface, URC_PATH);
        winstub_announce(DBT_DEVICEARRIVAL, &pal_interface, PAL_PATH);
    } else {
        winstub_announce(DBT_DEVICEREMOVECOMPLETE, &pal_interface, PAL_PATH);
        winstub_announce(DBT_DEVICEREMOVECOMPLETE, &urc_interface, URC_PATH);
    }
}

void uwb_control_path(char *path, size_t size)
{
    const char *file = getenv("WINSTUB_UWB_ADAPTER");
    if (file != NULL && *file != '\0') {
        snprintf(path, size, "%s", file);
    } else {
        const char *tmp = getenv("TMPDIR");
        snprintf(path, size, "%s/winstub-uwb-adapter", (tmp != NULL && *tmp != '\0') ? tmp : "/tmp");
    }
}

static BOOL wants_plugged(void)
{
    char path[1024], word[16] = "";
    uwb_control_path(path, sizeof path);
    FILE *control = fopen(path, "r");
    if (control != NULL) {
        if (fscanf(control, "%15s", word) != 1)
            word[0] = '\0';
        fclose(control);
    }
    return strcmp(word, "unplug") != 0;
}

static void *plug(void *present)
{
    set_plugged(present != NULL);
    return NULL;
}

/* Each change runs on a thread of its own: the services' handlers run on it, and the runtime
 * that a handler attaches the thread to lets the process end only once the thread has. */
static void *watch_control_file(void *unused)
{
    (void)unused;
    for (;;) {
        usleep(POLL_MICROSECONDS);
        BOOL present = wants_plugged();
        pthread_t change;
        if (present != plugged && pthread_create(&change, NULL, plug, present ? (void *)1 : NULL) == 0)
            pthread_join(change, NULL);
        uwb_cbaf_watch();
        uwb_remote_tick(plugged);
    }
    return NULL;
}

static void start(void)
{
    pthread_mutex_lock(&winstub_devnodes_lock);
    if (winstub_devnode_count + 2 <= WINSTUB_MAX_DEVNODES) {
        urc_node = winstub_add_devnode("USB\\VID_1234&PID_5700&MI_00\\6&2F1A7C&0&0000", 0, "Ultrawideband Radio Controller",
                               "USB\\VID_1234&PID_5700&MI_00\0USB\\Class_E0&SubClass_02&Prot_02\0", "\\Device\\USBPDO-7",
                               &urc_interface, URC_PATH);
        pal_node = winstub_add_devnode("USB\\VID_1234&PID_5700&MI_01\\6&2F1A7C&0&0001", (DWORD)urc_node + 1, "Wireless USB Host Adapter",
                               "USB\\VID_1234&PID_5700&MI_01\0USB\\Class_E0&SubClass_02&Prot_01\0", "\\Device\\USBPDO-8",
                               &pal_interface, PAL_PATH);
    }
    pthread_mutex_unlock(&winstub_devnodes_lock);
    if (pal_node < 0)
        return;

    if (wants_plugged())
        set_plugged(1);
    uwb_cbaf_start();
    pthread_t watcher;
    if (pthread_create(&watcher, NULL, watch_control_file, NULL) == 0)
        pthread_detach(watcher);
}

void winstub_adapter_start(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, start);
}

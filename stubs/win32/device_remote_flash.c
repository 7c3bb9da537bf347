/* Stand-in for the flash of the Wireless USB device in range of the adapter (device_remote.c) and
 * for the interface its admin image shows the host. The device's product image is the one its
 * flash (device_flash.c) boots; the device starts it again at each disconnect. While the device
 * runs its admin image and is connected, the host sees a Valdano admin interface below the host
 * PAL, whose passthrough IOCTLs (002 WirelessUSB/ValdanoAdminDriver.cs) carry the boot protocol
 * to the device's flash: a write hands it a request, a read takes its answer. */
#include <string.h>
#include "uwb_device.h"

#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEREMOVECOMPLETE 0x8004
#define DN_STARTED 0x8
#define ERROR_NO_DATA 232

#define IOCTL_ADMIN_PASSTHROUGH_WRITE UWB_IOCTL(0x880)
#define IOCTL_ADMIN_PASSTHROUGH_READ UWB_IOCTL(0x881)

#define PRODUCT_ID 0x5720
#define ADMIN_PRODUCT_ID 0x5721
#define ADMIN_PATH "\\\\?\\usb#vid_1234&pid_5721#5&1d2e3f&0&2#{6d3ba2f2-33d7-40fa-b2fd-6e51ecaff609}"

/* ValdanoAdminDeviceClassNew */
static const GUID admin_interface = { 0x6D3BA2F2, 0x33D7, 0x40fa, { 0xB2, 0xFD, 0x6E, 0x51, 0xEC, 0xAF, 0xF6, 0x09 } };
static const uint8_t factory_mac[6] = { 0x02, 0x56, 0x44, 0x00, 0x10, 0x01 }; /* its MAC address (device_remote.c) */
/* the product image it leaves the factory with: version 123 */
static const struct uwb_firmware_version factory_firmware = { 1, 0, 123, 0, "BRIDGE_MSD-123" };

static pthread_mutex_t flash_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t change_lock = PTHREAD_MUTEX_INITIALIZER;
static struct uwb_flash flash;
static BOOL formatted;
static struct uwb_firmware_version product;  /* the product image it runs */
static uint8_t answer[512];                  /* the admin image's answer to the last request */
static size_t answer_length;
static BOOL admin_wanted, admin_present;
static int admin_node = -1;

/* Called with flash_lock held. */
static void format_once(void)
{
    if (!formatted) {
        uwb_flash_format(&flash, factory_mac, uwb_vendor_id, PRODUCT_ID, "AL5614-MSD", &factory_firmware);
        product = factory_firmware;
        uwb_flash_boot(&flash, &product);
        formatted = 1;
    }
}

uint16_t uwb_remote_product_version(void)
{
    pthread_mutex_lock(&flash_lock);
    format_once();
    uint16_t version = product.revision;
    pthread_mutex_unlock(&flash_lock);
    return version;
}

void uwb_remote_restart(void)
{
    pthread_mutex_lock(&flash_lock);
    format_once();
    uwb_flash_boot(&flash, &product); /* an image that does not hold leaves the last one running */
    pthread_mutex_unlock(&flash_lock);
}

static DWORD admin_ioctl(void *context, struct winstub_io *io, DWORD code, const void *in, DWORD in_length,
                         void *out, DWORD out_length, DWORD *returned)
{
    (void)context; (void)io;
    DWORD error = ERROR_INVALID_FUNCTION;
    pthread_mutex_lock(&flash_lock);
    if (code == IOCTL_ADMIN_PASSTHROUGH_WRITE) {
        answer_length = in != NULL ? uwb_flash_request(&flash, in, in_length, answer, sizeof answer) : 0;
        error = ERROR_SUCCESS;
    } else if (code == IOCTL_ADMIN_PASSTHROUGH_READ) {
        error = answer_length == 0 ? ERROR_NO_DATA : uwb_answer(out, out_length, answer, (DWORD)answer_length, returned);
        if (error == ERROR_SUCCESS)
            answer_length = 0;
    }
    pthread_mutex_unlock(&flash_lock);
    return error;
}

static const struct winstub_device admin_device = { ADMIN_PATH, admin_ioctl, NULL, NULL };

/* Adds the admin devnode below the host PAL the first time. Called with winstub_devnodes_lock
 * held. */
static void add_devnode(void)
{
    DWORD pal = 0;
    for (int i = 0; i < winstub_devnode_count && pal == 0; i++)
        if (winstub_devnodes[i].interface_count > 0 && strcmp(winstub_devnodes[i].interfaces[0].path, PAL_PATH) == 0)
            pal = (DWORD)(i + 1);
    if (pal == 0 || winstub_devnode_count >= WINSTUB_MAX_DEVNODES)
        return;
    admin_node = winstub_add_devnode("USB\\VID_1234&PID_5721\\5&1D2E3F&0&2", pal, "Valdano Wireless USB Admin Device",
                                     "USB\\VID_1234&PID_5721&REV_0001\0USB\\VID_1234&PID_5721\0", "\\Device\\USBPDO-13",
                                     &admin_interface, ADMIN_PATH);
}

/* Brings the admin interface to the state last asked for, on a thread of its own: the services'
 * handlers run on it (see device_adapter.c). */
static void *apply(void *unused)
{
    (void)unused;
    pthread_mutex_lock(&change_lock);
    pthread_mutex_lock(&flash_lock);
    BOOL wanted = admin_wanted;
    answer_length = 0;
    pthread_mutex_unlock(&flash_lock);
    if (wanted != admin_present) {
        if (wanted)
            winstub_add_device(&admin_device);
        else
            winstub_remove_device(&admin_device);
        pthread_mutex_lock(&winstub_devnodes_lock);
        if (admin_node < 0)
            add_devnode();
        if (admin_node >= 0)
            winstub_devnodes[admin_node].present = wanted;
        pthread_mutex_unlock(&winstub_devnodes_lock);
        admin_present = wanted;
        winstub_announce(wanted ? DBT_DEVICEARRIVAL : DBT_DEVICEREMOVECOMPLETE, &admin_interface, ADMIN_PATH);
    }
    pthread_mutex_unlock(&change_lock);
    return NULL;
}

void uwb_remote_admin(BOOL present)
{
    pthread_mutex_lock(&flash_lock);
    BOOL changed = admin_wanted != present;
    admin_wanted = present;
    pthread_mutex_unlock(&flash_lock);
    pthread_t change;
    if (changed && pthread_create(&change, NULL, apply, NULL) == 0)
        pthread_detach(change);
}

/* Stand-in for a cable-association (CBAF) device: a Wireless USB device that a person plugs into
 * the computer's USB hub by cable so the host can hand it a connection context. It is a USB
 * composite device (usbccgp) on port 3 of the root hub, whose interface 0 is the CBAF interface
 * (class EFh, subclass 03h) that the ALCBAF driver serves with the CBAF IOCTLs of the plug-in
 * (002 SimpleCbaf.cs); the hub answers the hub IOCTLs that walk its ports (002 UsbHub.cs).
 *
 * The device asks for one association with two requests: the host's information, then its own
 * (CDID, band groups, language, name). It keeps the connection context the host gives it, and
 * from then on tells that host the CDID of that context, so a host that knows the device sees it
 * again. The hub is always there; the device is plugged in while the stand-in adapter's control
 * file holds a line "cbaf" (device_adapter.c reads the file). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "uwb_device.h"

#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEREMOVECOMPLETE 0x8004
#define DN_STARTED 0x8

/* CBAF IOCTLs, the extended set (SimpleCbaf.cs) */
#define IOCTL_GET_ASSOCIATION_INFORMATION_EX 0x222454
#define IOCTL_SET_ASSOCIATION_RESPONSE_EX 0x222458
#define IOCTL_GET_ASSOCIATION_REQUEST_EX 0x22245C
#define IOCTL_SET_ASSOCIATION_SUCCESS_EX 0x222460
#define IOCTL_SET_ASSOCIATION_FAILURE_EX 0x222464
#define IOCTL_GET_NUMBER_OF_ASSOCIATIONS 0x22246C

/* hub IOCTLs (UsbIoctls.cs) */
#define IOCTL_USB_GET_NODE_INFORMATION UWB_IOCTL(258)
#define IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION UWB_IOCTL(260)
#define IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME UWB_IOCTL(264)
#define IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX UWB_IOCTL(274)

/* association attribute ids and values (CbafProtocolLayer.cs) */
enum {
    ATTRIBUTE_TYPE = 0, ATTRIBUTE_SUB_TYPE = 1, ATTRIBUTE_LENGTH = 2, ATTRIBUTE_STATUS = 4, ATTRIBUTE_LANG_ID = 8,
    ATTRIBUTE_DEVICE_NAME = 11, ATTRIBUTE_HOST_NAME = 12, ATTRIBUTE_CHID = 0x1000, ATTRIBUTE_CDID = 0x1001,
    ATTRIBUTE_CONNECTION_CONTEXT = 0x1002, ATTRIBUTE_BAND_GROUPS = 0x1004,
};
enum { TYPE_WUSB = 1, SUB_TYPE_HOST_INFO = 0, SUB_TYPE_ASSOCIATE = 1 };

#define HUB_PORTS 4
#define CBAF_PORT 3
#define CBAF_PRODUCT_ID 0x5710
#define DEVICE_NAME "Wireless USB Dock"
#define NAME_MAXIMUM 64
#define BAND_GROUP_1 0x0003 /* UwbBandGroups.StandardSet */
#define LANGUAGE_ENGLISH_US 0x0409
#define HOST_INFO_MAXIMUM (6 + 6 + 20 + 6 + 4 + NAME_MAXIMUM)

#define HUB_PATH "\\\\?\\usb#root_hub20#4&1b2c3d4&0#{f18a0e88-c30c-11d0-8815-00a0c906bed8}"
#define CBAF_PATH "\\\\?\\usb#vid_1234&pid_5710&mi_00#7&3a4b5c6&0&0000#{268f5571-cfc8-44f0-a3f9-0f2704af739b}"
#define COMPOSITE_DRIVER_KEY "{36fc9e60-c465-11cf-8056-444553540000}\\0011"

static const GUID hub_interface = { 0xF18A0E88, 0xC30C, 0x11d0, { 0x88, 0x15, 0x00, 0xA0, 0xC9, 0x06, 0xBE, 0xD8 } };
static const GUID cbaf_interface = { 0x268F5571, 0xCFC8, 0x44f0, { 0xA3, 0xF9, 0x0F, 0x27, 0x04, 0xAF, 0x73, 0x9B } };

/* ---- wire layouts (Pack 1) ---- */

struct __attribute__((packed)) association_request { uint8_t id, reserved; uint16_t type, sub_type; uint32_t info_size; };
struct __attribute__((packed)) association_information {
    uint16_t length;
    uint8_t request_count;
    uint16_t flags;
    struct association_request requests[4];
};
struct __attribute__((packed)) attribute_header { uint16_t id, length; };
struct __attribute__((packed)) device_information {
    struct attribute_header cdid_header; uwb_radio_id cdid;
    struct attribute_header band_groups_header; uint16_t band_groups;
    struct attribute_header lang_header; uint16_t lang;
    struct attribute_header name_header; char name[NAME_MAXIMUM];
};
struct __attribute__((packed)) usb_device_descriptor {
    uint8_t length, type; uint16_t usb;
    uint8_t device_class, device_sub_class, device_protocol, max_packet_size;
    uint16_t vendor, product, device;
    uint8_t manufacturer, product_string, serial, configurations;
};
struct __attribute__((packed)) node_connection_information {
    uint32_t index;
    struct usb_device_descriptor device;
    uint8_t configuration, speed, is_hub;
    uint16_t address;
    uint32_t open_pipes, status;
    uint8_t pipes[30 * 11];
};
struct __attribute__((packed)) node_information {
    int32_t node_type;
    uint8_t descriptor_length, descriptor_type, ports;
    uint16_t characteristics;
    uint8_t power_on_to_good, control_current, masks[64];
    uint8_t bus_powered;
};
struct __attribute__((packed)) descriptor_request {
    uint32_t index;
    uint8_t request_type, request;
    uint16_t value, language, length;
};
struct __attribute__((packed)) driver_key_name { uint32_t index, length; WCHAR name[256]; };

_Static_assert(sizeof(struct association_information) == 45, "CBAF_ASSOCIATION_INFORMATION");
_Static_assert(sizeof(struct device_information) == 36 + NAME_MAXIMUM, "CBAF_DEVICE_INFORMATION");
_Static_assert(sizeof(struct node_connection_information) == 365, "USB_NODE_CONNECTION_INFORMATION_EX");
_Static_assert(sizeof(struct node_information) == 76, "USB_NODE_INFORMATION");
_Static_assert(sizeof(struct descriptor_request) == 12, "USB_DESCRIPTOR_REQUEST");

/* The device's configuration: the CBAF interface and the dock's own vendor function. */
static const uint8_t configuration_descriptor[] = {
    9, 2, 27, 0, 2, 1, 0, 0x80, 50,          /* configuration: 27 bytes, 2 interfaces, 100 mA */
    9, 4, 0, 0, 0, 0xEF, 0x03, 0x01, 0,      /* interface 0: CBAF (misc, wireless USB, cable) */
    9, 4, 1, 0, 0, 0xFF, 0x00, 0x00, 0,      /* interface 1: vendor */
};

/* ---- the device's state ---- */

static pthread_mutex_t cbaf_lock = PTHREAD_MUTEX_INITIALIZER;
static struct {
    BOOL host_known;                 /* host information received since it was plugged in */
    uwb_radio_id host_chid;
    uint16_t host_lang;
    char host_name[NAME_MAXIMUM + 1];
    BOOL associated;                 /* kept over unplugging, as the device keeps it in flash */
    uwb_radio_id chid, cdid, ck;
    uint16_t band_groups;
    uint32_t last_status;            /* the status of the host's last answer: 0 success */
} cbaf;

static int hub_node = -1, composite_node = -1, cbaf_node = -1;
static BOOL plugged;

/* ---- association attributes ---- */

/* The value of attribute id in a list of attributes (id, length, value), or NULL; its length in
 * *length. */
static const uint8_t *find_attribute(const uint8_t *list, size_t size, uint16_t id, uint16_t *length)
{
    size_t at = 0;
    while (at + sizeof(struct attribute_header) <= size) {
        struct attribute_header header;
        memcpy(&header, list + at, sizeof header);
        at += sizeof header;
        if (at + header.length > size)
            return NULL;
        if (header.id == id) {
            *length = header.length;
            return list + at;
        }
        at += header.length;
    }
    return NULL;
}

/* Copies the attribute's value when it has exactly size bytes. */
static BOOL read_attribute(const uint8_t *list, size_t size, uint16_t id, void *value, uint16_t value_size)
{
    uint16_t length = 0;
    const uint8_t *found = find_attribute(list, size, id, &length);
    if (found == NULL || length != value_size)
        return 0;
    memcpy(value, found, value_size);
    return 1;
}

/* Whether the list is a Wireless USB association message of the sub type. */
static BOOL is_message(const uint8_t *list, size_t size, uint16_t sub_type)
{
    uint16_t type = 0, sub = 0xFFFF;
    return read_attribute(list, size, ATTRIBUTE_TYPE, &type, sizeof type) && type == TYPE_WUSB &&
           read_attribute(list, size, ATTRIBUTE_SUB_TYPE, &sub, sizeof sub) && sub == sub_type;
}

/* ---- CBAF interface ---- */

/* The extended IOCTLs start with the index of the association; this device has one. */
#define CBAF_INDEX() \
    if (in == NULL || in_length < sizeof(uint16_t)) \
        return ERROR_INVALID_PARAMETER; \
    uint16_t index; \
    memcpy(&index, in, sizeof index); \
    if (index != 0) \
        return ERROR_INVALID_PARAMETER; \
    const uint8_t *data = (const uint8_t *)in + sizeof index; \
    size_t data_length = in_length - sizeof index

/* Called with cbaf_lock held. */
static DWORD cbaf_command(DWORD code, const void *in, DWORD in_length, void *out, DWORD out_length, DWORD *returned)
{
    size_t name_length = strlen(DEVICE_NAME);
    switch (code) {
    case IOCTL_GET_NUMBER_OF_ASSOCIATIONS: {
        uint16_t count = 1;
        return uwb_answer(out, out_length, &count, sizeof count, returned);
    }
    case IOCTL_GET_ASSOCIATION_INFORMATION_EX: {
        CBAF_INDEX();
        (void)data; (void)data_length;
        struct association_information info;
        memset(&info, 0, sizeof info);
        info.length = 5 + 2 * sizeof(struct association_request);
        info.request_count = 2;
        info.requests[0] = (struct association_request){ 1, 0, TYPE_WUSB, SUB_TYPE_HOST_INFO, HOST_INFO_MAXIMUM };
        info.requests[1] = (struct association_request){ 2, 0, TYPE_WUSB, SUB_TYPE_ASSOCIATE,
                                                         (uint32_t)(offsetof(struct device_information, name) + name_length) };
        return uwb_answer(out, out_length, &info, sizeof info, returned);
    }
    case IOCTL_SET_ASSOCIATION_RESPONSE_EX: {
        CBAF_INDEX();
        uint16_t name_size = 0;
        const uint8_t *name = find_attribute(data, data_length, ATTRIBUTE_HOST_NAME, &name_size);
        if (!is_message(data, data_length, SUB_TYPE_HOST_INFO) || name == NULL || name_size > NAME_MAXIMUM ||
            !read_attribute(data, data_length, ATTRIBUTE_CHID, &cbaf.host_chid, sizeof cbaf.host_chid) ||
            !read_attribute(data, data_length, ATTRIBUTE_LANG_ID, &cbaf.host_lang, sizeof cbaf.host_lang))
            return ERROR_INVALID_PARAMETER;
        memcpy(cbaf.host_name, name, name_size);
        cbaf.host_name[name_size] = '\0';
        cbaf.host_known = 1;
        return ERROR_SUCCESS;
    }
    case IOCTL_GET_ASSOCIATION_REQUEST_EX: {
        CBAF_INDEX();
        (void)data; (void)data_length;
        struct device_information info;
        memset(&info, 0, sizeof info);
        info.cdid_header = (struct attribute_header){ ATTRIBUTE_CDID, sizeof info.cdid };
        /* the CDID this host gave the device before; none for another host */
        if (cbaf.associated && cbaf.host_known && memcmp(&cbaf.chid, &cbaf.host_chid, sizeof cbaf.chid) == 0)
            info.cdid = cbaf.cdid;
        info.band_groups_header = (struct attribute_header){ ATTRIBUTE_BAND_GROUPS, sizeof info.band_groups };
        info.band_groups = BAND_GROUP_1;
        info.lang_header = (struct attribute_header){ ATTRIBUTE_LANG_ID, sizeof info.lang };
        info.lang = LANGUAGE_ENGLISH_US;
        info.name_header = (struct attribute_header){ ATTRIBUTE_DEVICE_NAME, (uint16_t)name_length };
        memcpy(info.name, DEVICE_NAME, name_length);
        return uwb_answer(out, out_length, &info, (DWORD)(offsetof(struct device_information, name) + name_length), returned);
    }
    case IOCTL_SET_ASSOCIATION_SUCCESS_EX: {
        CBAF_INDEX();
        uint16_t context_size = 0;
        const uint8_t *context = find_attribute(data, data_length, ATTRIBUTE_CONNECTION_CONTEXT, &context_size);
        uint16_t band_groups = 0;
        /* the context must name the host that gave its information: CHID, CDID, CK */
        if (!is_message(data, data_length, SUB_TYPE_ASSOCIATE) || context == NULL || context_size != 3 * sizeof(uwb_radio_id) ||
            !read_attribute(data, data_length, ATTRIBUTE_BAND_GROUPS, &band_groups, sizeof band_groups) ||
            !cbaf.host_known || memcmp(context, &cbaf.host_chid, sizeof cbaf.host_chid) != 0)
            return ERROR_INVALID_PARAMETER;
        memcpy(&cbaf.chid, context, sizeof cbaf.chid);
        memcpy(&cbaf.cdid, context + sizeof(uwb_radio_id), sizeof cbaf.cdid);
        memcpy(&cbaf.ck, context + 2 * sizeof(uwb_radio_id), sizeof cbaf.ck);
        cbaf.band_groups = band_groups;
        cbaf.associated = 1;
        cbaf.last_status = 0;
        return ERROR_SUCCESS;
    }
    case IOCTL_SET_ASSOCIATION_FAILURE_EX: {
        CBAF_INDEX();
        uint32_t status = 0;
        if (!is_message(data, data_length, SUB_TYPE_ASSOCIATE) ||
            !read_attribute(data, data_length, ATTRIBUTE_STATUS, &status, sizeof status) || status == 0)
            return ERROR_INVALID_PARAMETER;
        cbaf.last_status = status;
        return ERROR_SUCCESS;
    }
    default:
        return ERROR_INVALID_FUNCTION;
    }
}

static DWORD cbaf_ioctl(void *context, struct winstub_io *io, DWORD code, const void *in, DWORD in_length,
                        void *out, DWORD out_length, DWORD *returned)
{
    (void)context; (void)io;
    pthread_mutex_lock(&cbaf_lock);
    DWORD error = cbaf_command(code, in, in_length, out, out_length, returned);
    pthread_mutex_unlock(&cbaf_lock);
    return error;
}

static const struct winstub_device cbaf_device = { CBAF_PATH, cbaf_ioctl, NULL, NULL };

/* ---- root hub ---- */

static DWORD hub_ioctl(void *context, struct winstub_io *io, DWORD code, const void *in, DWORD in_length,
                       void *out, DWORD out_length, DWORD *returned)
{
    (void)context; (void)io;
    switch (code) {
    case IOCTL_USB_GET_NODE_INFORMATION: {
        struct node_information info;
        memset(&info, 0, sizeof info);
        info.descriptor_length = 9;
        info.descriptor_type = 0x29;
        info.ports = HUB_PORTS;
        info.power_on_to_good = 50;
        return uwb_answer(out, out_length, &info, sizeof info, returned);
    }
    case IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX: {
        UWB_INPUT(uint32_t, port);
        if (port < 1 || port > HUB_PORTS)
            return ERROR_INVALID_PARAMETER;
        struct node_connection_information info;
        memset(&info, 0, sizeof info);
        info.index = port;
        if (port == CBAF_PORT && plugged) {
            info.device = (struct usb_device_descriptor){ 18, 1, 0x0200, 0xEF, 0x02, 0x01, 64, uwb_vendor_id,
                                                          CBAF_PRODUCT_ID, 0x0100, 0, 0, 0, 1 };
            info.configuration = 1;
            info.speed = 2; /* high speed */
            info.address = 5;
            info.status = 1;
        }
        return uwb_answer(out, out_length, &info, sizeof info, returned);
    }
    case IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION: {
        /* the descriptor follows the request in the same buffer */
        UWB_INPUT(struct descriptor_request, request);
        if (request.index != CBAF_PORT || !plugged || (request.value >> 8) != 2 || (request.value & 0xFF) != 0)
            return ERROR_INVALID_PARAMETER;
        DWORD size = sizeof configuration_descriptor < request.length ? sizeof configuration_descriptor : request.length;
        if (out == NULL || out_length < sizeof request + size)
            return ERROR_INSUFFICIENT_BUFFER;
        memcpy(out, &request, sizeof request);
        memcpy((uint8_t *)out + sizeof request, configuration_descriptor, size);
        *returned = sizeof request + size;
        return ERROR_SUCCESS;
    }
    case IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME: {
        UWB_INPUT(uint32_t, port);
        if (port != CBAF_PORT || !plugged)
            return ERROR_INVALID_PARAMETER;
        struct driver_key_name key;
        memset(&key, 0, sizeof key);
        key.index = port;
        size_t i = 0;
        for (; COMPOSITE_DRIVER_KEY[i] != '\0'; i++)
            key.name[i] = (unsigned char)COMPOSITE_DRIVER_KEY[i];
        key.length = (uint32_t)(offsetof(struct driver_key_name, name) + (i + 1) * sizeof(WCHAR));
        return uwb_answer(out, out_length, &key, sizeof key, returned);
    }
    default:
        return ERROR_INVALID_FUNCTION;
    }
}

static const struct winstub_device hub_device = { HUB_PATH, hub_ioctl, NULL, NULL };

/* ---- devnodes, plug and unplug ---- */

static void *set_plugged(void *present)
{
    if (present != NULL) {
        pthread_mutex_lock(&cbaf_lock);
        cbaf.host_known = 0;
        pthread_mutex_unlock(&cbaf_lock);
        winstub_add_device(&cbaf_device);
    } else {
        winstub_remove_device(&cbaf_device);
    }
    pthread_mutex_lock(&winstub_devnodes_lock);
    winstub_devnodes[composite_node].present = winstub_devnodes[cbaf_node].present = present != NULL;
    pthread_mutex_unlock(&winstub_devnodes_lock);
    plugged = present != NULL;
    winstub_announce(plugged ? DBT_DEVICEARRIVAL : DBT_DEVICEREMOVECOMPLETE, &cbaf_interface, CBAF_PATH);
    return NULL;
}

/* Whether the control file has a line "cbaf". */
static BOOL wants_plugged(void)
{
    char path[1024], line[64];
    BOOL found = 0;
    uwb_control_path(path, sizeof path);
    FILE *control = fopen(path, "r");
    if (control != NULL) {
        while (!found && fscanf(control, "%63s", line) == 1)
            found = strcmp(line, "cbaf") == 0;
        fclose(control);
    }
    return found;
}

void uwb_cbaf_watch(void)
{
    BOOL present = wants_plugged();
    pthread_t change;
    /* on a thread of its own, as device_adapter.c explains */
    if (cbaf_node >= 0 && present != plugged && pthread_create(&change, NULL, set_plugged, present ? (void *)1 : NULL) == 0)
        pthread_join(change, NULL);
}

void uwb_cbaf_start(void)
{
    pthread_mutex_lock(&winstub_devnodes_lock);
    if (winstub_devnode_count + 3 <= WINSTUB_MAX_DEVNODES) {
        hub_node = winstub_add_devnode("USB\\ROOT_HUB20\\4&1B2C3D4&0", 0, "USB Root Hub", NULL, "\\Device\\USBPDO-2",
                                       &hub_interface, HUB_PATH);
        winstub_devnodes[hub_node].present = 1;
        winstub_devnodes[hub_node].service = "usbhub";
        composite_node = winstub_add_devnode("USB\\VID_1234&PID_5710\\CB0001", (DWORD)hub_node + 1, "USB Composite Device",
                                             "USB\\VID_1234&PID_5710&REV_0100\0USB\\VID_1234&PID_5710\0", "\\Device\\USBPDO-11", NULL, NULL);
        winstub_devnodes[composite_node].service = "usbccgp";
        winstub_devnodes[composite_node].address = CBAF_PORT;
        winstub_devnodes[composite_node].driver = COMPOSITE_DRIVER_KEY;
        cbaf_node = winstub_add_devnode("USB\\VID_1234&PID_5710&MI_00\\7&3A4B5C6&0&0000", (DWORD)composite_node + 1,
                                        "Wireless USB Cable Association", "USB\\VID_1234&PID_5710&MI_00\0USB\\Class_EF&SubClass_03&Prot_01\0",
                                        "\\Device\\USBPDO-12", &cbaf_interface, CBAF_PATH);
        winstub_devnodes[cbaf_node].service = "ALCBAF";
    }
    pthread_mutex_unlock(&winstub_devnodes_lock);
    if (cbaf_node >= 0)
        winstub_add_device(&hub_device);
    uwb_cbaf_watch();
}

/* Stand-in for the ultrawideband adapter that these machines lack: one USB host adapter whose
 * radio controller (URC) and Wireless USB host PAL answer the IOCTLs of the plug-in (part 002).
 * This header holds what the three parts share: the IOCTL codes and wire layouts of 002
 * (UltrawidebandRadioControllerIoctls.cs, UltrawidebandPAL.cs, WirelessUsbPALIoctls.cs,
 * UrcStructs.cs, Valdano_SDK_Ultrawideband.cs, WUSBHostPALStructs.cs), laid out as the 64-bit
 * Mono marshaller lays out those structs, and the event queue that a wait IOCTL reads.
 * device_adapter.c: devnodes, plug and unplug, the event queue; device_urc.c: the radio
 * controller; device_pal.c: the host PAL. */
#ifndef UWB_DEVICE_H
#define UWB_DEVICE_H

#include <stddef.h>
#include "win32.h"

#define ERROR_SUCCESS 0
#define ERROR_INVALID_FUNCTION 1
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_IO_PENDING 997

/* CTL_CODE(FILE_DEVICE_UNKNOWN, function, METHOD_BUFFERED, FILE_ANY_ACCESS) */
#define UWB_IOCTL(function) ((0x22u << 16) | ((DWORD)(function) << 2))

/* ---- radio controller (URC) ---- */
enum {
    IOCTL_URC_QUERY_URC_INFORMATION = UWB_IOCTL(0x840),
    IOCTL_URC_SET_RADIO_MODE = UWB_IOCTL(0x841),
    IOCTL_URC_QUERY_RADIO_MODE = UWB_IOCTL(0x842),
    IOCTL_URC_SET_CHANNEL = UWB_IOCTL(0x843),
    IOCTL_URC_QUERY_CHANNEL = UWB_IOCTL(0x844),
    IOCTL_URC_CHANNEL_CHANGE = UWB_IOCTL(0x845),
    IOCTL_URC_SET_BEACON_MODE = UWB_IOCTL(0x846),
    IOCTL_URC_QUERY_BEACON_MODE = UWB_IOCTL(0x847),
    IOCTL_URC_SET_SCAN_STATE = UWB_IOCTL(0x848),
    IOCTL_URC_QUERY_SCAN_STATE = UWB_IOCTL(0x849),
    IOCTL_URC_SET_ADDRESS = UWB_IOCTL(0x84B),
    IOCTL_URC_QUERY_ADDRESS = UWB_IOCTL(0x84C),
    IOCTL_URC_QUERY_REGISTERED_PALS = UWB_IOCTL(0x84D),
    IOCTL_URC_SET_BANDWIDTH_PARAMETERS = UWB_IOCTL(0x84F),
    IOCTL_URC_SET_NOTIFICATION_MASK = UWB_IOCTL(0x851),
    IOCTL_URC_SET_ASIE_NOTIFICATION_MASK = UWB_IOCTL(0x852),
    IOCTL_URC_SET_REGION_CODE = UWB_IOCTL(0x853),
    IOCTL_URC_GET_REGION_CODE = UWB_IOCTL(0x854),
    IOCTL_URC_SET_TX_POWER = UWB_IOCTL(0x855),
    IOCTL_URC_SET_DAA_MODE = UWB_IOCTL(0x856),
    IOCTL_URC_QUERY_FIRMWARE_VERSION = UWB_IOCTL(0x857),
    IOCTL_URC_SET_PASS_THROUGH_MODE = UWB_IOCTL(0x859),
    IOCTL_URC_SEND_VENDOR_SPECIFIC_CMD = UWB_IOCTL(0x85A),
    IOCTL_URC_GET_FLASH_INFORMATION = UWB_IOCTL(0x85E),
    IOCTL_URC_WAIT_EVENT = UWB_IOCTL(0x860),
};

/* UrcMonitorEventCode */
enum {
    URC_EVENT_ADDRESS_CHANGE = 1,
    URC_EVENT_RADIO_STATE = 3,
    URC_EVENT_SCAN_STATUS = 4,
    URC_EVENT_BEACON_STATE = 5,
    URC_EVENT_SCAN_RESULT = 10,
    URC_EVENT_PASS_THROUGH_STATE = 0x20,
    URC_EVENT_VENDOR_SPECIFIC = 0x21,
    URC_EVENT_FIRMWARE_VERSION = 0x22,
    URC_EVENT_CHANNEL_CHANGE = 0x24,
};

/* AddressInfo, RadioMode, BeaconMode, BeaconState, ScanningState, PhysicalBusType,
 * PhysicalDeviceType, PalType */
enum { ADDRESS_MAC = 1, ADDRESS_DEVICE = 2, ADDRESS_FROM_DEVICE = 4 };
enum { RADIO_DISABLED = 0, RADIO_ENABLED = 1 };
enum { BEACON_MODE_DISABLED = 0, BEACON_MODE_ENABLED = 1 };
enum { NOT_BEACONING = 0, BEACONING = 1 };
enum { SCAN_DISABLED = 3 };
enum { BUS_USB = 2, DEVICE_HWA = 2, PAL_TYPE_WIRELESS_USB_HOST = 1 };

/* URC_MONITOR_EVENT_HEADER: size counts the payload after the header. */
struct urc_event_header { uint32_t type, size; };

/* VALDANO_FIRMWARE_VERSION and PAL_FIRMWARE_VERSION (Pack 1, 32-byte ANSI string) */
struct uwb_firmware_version { uint16_t major, minor, revision, reserved; char text[32]; };

/* MacCapabilityBitmap + PhyCapabilityBitmap */
struct uwb_capabilities { uint32_t mac; uint32_t data_rates; uint16_t band_groups, reserved; };

struct urc_information {
    uint32_t size;
    uint16_t device_type, bus_type, vendor_id, device_id, major_version, minor_version;
    struct uwb_capabilities caps;
};

struct urc_address_information { uint32_t flags, device_address; uint8_t mac[6]; };
struct urc_scan_state { uint32_t channel, state; };
struct urc_channel_change { uint32_t channel, countdown; };
struct urc_beacon_mode { uint32_t mode, state; };
struct urc_registered_pals { uint32_t count, ids[5]; };
struct urc_region_code { uint8_t region, mains; uint16_t reserved; };
struct urc_daa_command { uint32_t mode, band; };
struct urc_bandwidth { uint32_t pal_id, maximum_mas; };
struct urc_notification_mask { int32_t enabled; uint32_t mask; };
struct urc_asie_mask { uint8_t filter, ignore_address; uint16_t specifier, attributes; };
struct __attribute__((packed)) urc_flash_information { uint32_t chip_id; uint8_t boot_select; struct uwb_firmware_version version; };

struct urc_event_firmware_version { struct urc_event_header header; uint32_t result; struct uwb_firmware_version version; };
struct urc_event_address_change { struct urc_event_header header; struct urc_address_information address; uint32_t result; };
struct urc_event_two_values { struct urc_event_header header; uint32_t state, result; };   /* radio state, beacon state */
struct urc_event_scan_status { struct urc_event_header header; uint32_t state, channel, requested, result; };
struct urc_event_result { struct urc_event_header header; uint32_t result; };                /* channel change */
/* URC_SCANRESULT_EVENT_HEADER: a beacon the radio received. */
struct urc_event_scan_result {
    struct urc_event_header header;
    uint32_t channel, superframe, beacon_type, lqi, rssi, device_address, length;
    uint8_t beacon[512];
};

/* ---- host PAL ---- */
#define PAL_SPECIFIC_IOCTL(index) UWB_IOCTL(0x900 + (index))
enum {
    IOCTL_PAL_QUERY_PAL_INFORMATION = UWB_IOCTL(0x800),
    IOCTL_PAL_SET_PAL_PARAMETERS = UWB_IOCTL(0x804),
    IOCTL_PAL_QUERY_PAL_PARAMETERS = UWB_IOCTL(0x805),
    IOCTL_PAL_SET_PAL_ENABLE = UWB_IOCTL(0x80A),
    IOCTL_PAL_QUERY_PAL_ENABLE = UWB_IOCTL(0x80B),
    IOCTL_PAL_WAIT_EVENT = UWB_IOCTL(0x820),
    IOCTL_PAL_QUERY_PAL_FIRMWARE_VERSION = UWB_IOCTL(0x830),
    IOCTL_WUSB_HOST_PAL_SET_ASSOCIATION_MODE = PAL_SPECIFIC_IOCTL(0x00),
    IOCTL_WUSB_HOST_PAL_SET_CONNECTION_DATA = PAL_SPECIFIC_IOCTL(0x02),
    IOCTL_WUSB_HOST_PAL_SET_SECURITY_DATA = PAL_SPECIFIC_IOCTL(0x03),
    IOCTL_WUSB_HOST_PAL_DELETE_SECURITY_DATA = PAL_SPECIFIC_IOCTL(0x04),
    IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_REQUEST_DATA = PAL_SPECIFIC_IOCTL(0x05),
    IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_RESULT_DATA = PAL_SPECIFIC_IOCTL(0x06),
    IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_PIN_REQUEST_DATA = PAL_SPECIFIC_IOCTL(0x07),
    IOCTL_WUSB_HOST_PAL_DISCONNECT_DEVICE = PAL_SPECIFIC_IOCTL(0x0C),
    IOCTL_WUSB_HOST_PAL_WUSB_HOST_CONNECT = PAL_SPECIFIC_IOCTL(0x0D),
    IOCTL_WUSB_HOST_PAL_GET_BANDWIDTH_STATS = PAL_SPECIFIC_IOCTL(0x0E),
    IOCTL_WUSB_HOST_PAL_CLEAR_BANDWIDTH_STATS = PAL_SPECIFIC_IOCTL(0x0F),
    IOCTL_WUSB_DEVICE_BOOT_SELECT = PAL_SPECIFIC_IOCTL(0x14),
    IOCTL_WUSB_DEVICE_SET_WORKAROUND_FLAGS = PAL_SPECIFIC_IOCTL(0x15),
};

typedef struct { uint8_t bytes[16]; } uwb_radio_id; /* WusbRadioId: CHID, CDID, CK */

struct pal_information {
    uint32_t size, pal_type;
    uint16_t device_type, bus_type, manufacturer_id, vendor_id, major_version, minor_version;
    struct uwb_capabilities caps;
    uint32_t minimum_service_interval;
    uint8_t supported_channels[5];
};
struct pal_parameters { uint32_t size; uwb_radio_id chid, group_key; };
struct pal_workaround_flags { uint32_t flags[4]; uint16_t max_packet_size_override; };
/* PALEventDataHeader_t: for a Wireless USB host PAL, size counts the header too. */
struct pal_event_header { uint32_t type, size; };

/* ---- Wireless USB host PAL and its remote device (WUSBHostPal.cs, WUSBHostPALStructs.cs) ---- */

/* WusbPalMonitorEventCode */
enum {
    WUSB_EVENT_DEVICE_INFORMATION_REQUEST = 0x1000,
    WUSB_EVENT_NUMERIC_ASSOCIATION_REQUEST = 0x1002,
    WUSB_EVENT_NUMERIC_ASSOCIATION_RESULT = 0x1004,
    WUSB_EVENT_DEVICE_CONNECTION_STATUS = 0x1006,
    WUSB_EVENT_PIN_REQUEST = 0x21000,
    WUSB_EVENT_PIN_RESULT = 0x21002,
};
/* EventConnectionStatus, DeviceConnectionDataFlag, the numeric result and PIN statuses */
enum { WUSB_CONNECTED = 0, WUSB_DISCONNECTED = 1, WUSB_AUTHENTICATION_FAILED = 5 };
enum { WUSB_PERFORM_ASSOCIATION = 1, WUSB_PERFORM_AUTHENTICATION = 2 };
enum { WUSB_STATUS_SUCCESS = 0, WUSB_STATUS_FAILURE = 1 };
/* BootSelectImage */
enum { WUSB_BOOT_PRODUCT = 0x00, WUSB_BOOT_ADMIN = 0xFD };

struct wusb_event_information_request { struct pal_event_header header; uint32_t flags, device_address; uwb_radio_id cdid; };
struct wusb_event_numeric_request { struct pal_event_header header; uint32_t device_address; uwb_radio_id cdid; };
struct wusb_event_numeric_result {
    struct pal_event_header header;
    uint32_t device_address;
    uwb_radio_id cdid, ck;
    uint8_t mac[6];
    uint32_t digits, number;
};
struct wusb_event_connection_status {
    struct pal_event_header header;
    uint32_t status, device_address;
    uwb_radio_id cdid;
    uint32_t link_quality, reason;
};
struct wusb_event_pin_request { struct pal_event_header header; uint32_t status, device_address; uwb_radio_id cdid; uint32_t minimum, maximum; };
struct wusb_event_pin_result { struct pal_event_header header; uint32_t status, device_address; uwb_radio_id cdid, ck; uint8_t mac[6]; };

/* WUSBHostPALDeviceConnectionData_t, WUSBHOSTPAL_SECURITYDATA, the wire forms of the numeric
 * association request and PIN data (GetBytes, ToBytes), WUSBHOSTPAL_NUMERICASSOCIATIONRESULTDATA,
 * PAL_DISCONNECTDEVICEDATA, WUSBHostPALHostConnect_t, WUSBHostPALDeviceBootSelect_t */
struct wusb_connection_data { uwb_radio_id cdid; uint32_t device_address; uwb_radio_id ck; uint32_t flags; };
struct wusb_security_data { uwb_radio_id cdid, ck; };
struct wusb_numeric_request_data { uint32_t device_address, status, language; uint8_t random[32]; uint32_t name_length; char name[64]; };
struct wusb_numeric_result_data { uint32_t device_address, status; };
struct wusb_pin_data { uint32_t device_address, status, length; char pin[16]; };
struct wusb_disconnect_data { uint32_t device_address, reason; };
struct wusb_host_connect { uint8_t mac[2][6]; int32_t enabled; };
struct wusb_boot_select { uint32_t image; uint8_t mac[6]; uint16_t reserved; };

/* WUSBHostPALBandwidthStatisticsRequest_t: the traffic of up to 16 devices, each named by its
 * PDO path (UTF-16) and counted in DEVICE_BANDWIDTH_STATISTICS. */
struct wusb_device_statistics { uint64_t bulk_sent, bulk_received, isoc_sent, isoc_received; };
struct wusb_child_statistics { WCHAR pdo_path[128]; struct wusb_device_statistics counters; };
struct wusb_statistics { uint32_t size, version, count; struct wusb_child_statistics children[16]; };

_Static_assert(sizeof(struct urc_information) == 28, "URC_INFORMATION");
_Static_assert(sizeof(struct urc_address_information) == 16, "URC_ADDRESSINFORMATION");
_Static_assert(sizeof(struct urc_flash_information) == 45, "QueryFlashInformation");
_Static_assert(sizeof(struct urc_event_firmware_version) == 52, "URC_EventFirmwareVersion_t");
_Static_assert(sizeof(struct urc_event_address_change) == 28, "URC_ADDRESS_CHANGE_EVENT_HEADER");
_Static_assert(sizeof(struct urc_event_scan_status) == 24, "URC_SCANSTATUS_EVENT_HEADER");
_Static_assert(sizeof(struct urc_asie_mask) == 6, "URC_SetASIENotificationMask");
_Static_assert(sizeof(struct pal_information) == 44, "PALInformation_t");
_Static_assert(sizeof(struct pal_parameters) == 36, "WUSBHOSTPAL_PARAMETERS");
_Static_assert(sizeof(struct pal_workaround_flags) == 20, "DEVICE_WORKAROUND_FLAGS");
_Static_assert(sizeof(struct wusb_event_numeric_result) == 60, "WUSBHostPALEventNumericAssociationResultEvent_t");
_Static_assert(sizeof(struct wusb_event_connection_status) == 40, "WUSBHostPALEventDeviceConnectionStatusEvent_t");
_Static_assert(sizeof(struct wusb_event_pin_result) == 56, "WUSBHostPALEventNumericAssociationPINResultEvent_t");
_Static_assert(sizeof(struct wusb_connection_data) == 40, "WUSBHostPALDeviceConnectionData_t");
_Static_assert(sizeof(struct wusb_numeric_request_data) == 112, "WUSBHostPALNumericAssociationRequestData_t");
_Static_assert(sizeof(struct wusb_pin_data) == 28, "WUSBHostPALNumericAssociationPINRequestData_t");
_Static_assert(sizeof(struct wusb_host_connect) == 16, "WUSBHostPALHostConnect_t");
_Static_assert(sizeof(struct wusb_boot_select) == 12, "WUSBHostPALDeviceBootSelect_t");
_Static_assert(sizeof(struct wusb_statistics) == 4624, "WUSBHostPALBandwidthStatisticsRequest_t");

/* ---- the adapter (device_adapter.c) ---- */

/* Events waiting for a wait IOCTL, and the wait IOCTL kept pending while there are none. A
 * queue is guarded by the kernel32 lock (winstub_io_lock), which also guards the requests. */
struct uwb_events {
    uint8_t data[4096];
    size_t length;
    struct winstub_io *wait;
    void *out;
    DWORD out_length;
};

/* Adds one event (header included) and hands what fits to a pending wait. */
void uwb_post_event(struct uwb_events *events, const void *event, size_t size);
/* The wait IOCTL: the queued events at once, or ERROR_IO_PENDING until one is posted. */
DWORD uwb_wait_event(struct uwb_events *events, struct winstub_io *io, void *out, DWORD out_length, DWORD *returned);
/* The cancel handler of a device (kernel32 lock held). */
void uwb_cancel_wait(struct uwb_events *events, struct winstub_io *io);
/* Drops the queued events of an adapter that leaves. */
void uwb_clear_events(struct uwb_events *events);

/* In an ioctl handler: the input as a value of the type, or the call fails. */
#define UWB_INPUT(type, name) \
    if (in == NULL || in_length < sizeof(type)) \
        return ERROR_INVALID_PARAMETER; \
    type name; \
    memcpy(&name, in, sizeof name)

/* Copies an answer of size bytes to out: ERROR_INSUFFICIENT_BUFFER when it does not fit. */
DWORD uwb_answer(void *out, DWORD out_length, const void *answer, DWORD size, DWORD *returned);

/* What the radio can do: every data rate; band groups 1, 3 and 6 with their TFI, FFI and TFI2
 * channels (UwbBandGroups bits). */
#define UWB_BAND_GROUPS 0x8C33
#define UWB_CAPABILITIES { 0, 0xFF, UWB_BAND_GROUPS, 0 }
/* Whether the radio can use a channel (a PHY channel number, 9 to 114). */
BOOL uwb_channel_supported(uint32_t channel);
/* The identifier under which the host PAL is registered with the URC. */
#define UWB_PAL_ID 1

/* The device paths of the two interfaces. */
#define URC_PATH "\\\\?\\usb#vid_1234&pid_5700&mi_00#6&2f1a7c&0&0000#{4d5c8f26-bab0-4ce2-915a-76bf1cd35f89}"
#define PAL_PATH "\\\\?\\usb#vid_1234&pid_5700&mi_01#6&2f1a7c&0&0001#{55860c6e-c571-4667-bbb1-fd9b085a2566}"

/* The firmware the adapter runs, the image its flash boots when it is plugged in (device_urc.c);
 * the URC and the PAL report the same. */
extern struct uwb_firmware_version uwb_firmware;
extern const uint16_t uwb_vendor_id, uwb_product_id;

/* device_urc.c and device_pal.c: the two interfaces of the adapter; reset puts a device in the
 * state it has when it is plugged in. */
extern const struct winstub_device uwb_urc_device, uwb_pal_device;
void uwb_urc_reset(void);
void uwb_pal_reset(void);

/* device_pal.c, for the remote device: whether the adapter's PAL is enabled (and the host's
 * CHID), whether the PAL holds a device's connection key, and a host event to post. */
BOOL uwb_pal_host(uwb_radio_id *chid);
BOOL uwb_pal_holds_key(const uwb_radio_id *cdid, const uwb_radio_id *ck);
void uwb_pal_post(const void *event, size_t size);
/* device_urc.c: a beacon that the radio received, reported as a scan result while it beacons. */
void uwb_urc_beacon_received(const void *beacon, uint32_t length, uint32_t lqi, uint32_t rssi, uint32_t device_address);
/* device_remote.c: the Wireless USB device in range of the adapter. The PAL hands it the IOCTLs
 * that reach it; the control file's watch (device_adapter.c) runs its clock. */
DWORD uwb_remote_ioctl(DWORD code, const void *in, DWORD in_length, void *out, DWORD out_length, DWORD *returned);
void uwb_remote_tick(BOOL plugged);
/* device_adapter.c: the path of the control file. */
void uwb_control_path(char *path, size_t size);
/* device_remote_flash.c: the remote device's product image, which it starts again at each
 * disconnect, and the admin interface it shows the host while it runs its admin image. */
uint16_t uwb_remote_product_version(void);
void uwb_remote_restart(void);
void uwb_remote_admin(BOOL present);

/* device_cbaf.c: the USB hub and the cable-association device on it, added with the adapter;
 * watch plugs the device in or out as the control file says. */
void uwb_cbaf_start(void);
void uwb_cbaf_watch(void);

/* ---- flash memory of a radio chip (device_flash.c) ---- */

#define UWB_FLASH_SIZE 0x80000
struct uwb_flash {
    uint8_t memory[UWB_FLASH_SIZE];
    struct uwb_firmware_version factory_firmware;
};

/* The CRC-32 of the flash tables and images. */
uint32_t uwb_crc32(const void *data, size_t length);
/* Erases the flash and writes what the factory does: the tables, the factory image of the
 * firmware (its header naming firmware->text), the factory data with the MAC address, USB ids
 * and product name. */
void uwb_flash_format(struct uwb_flash *flash, const uint8_t mac[6], uint16_t vid, uint16_t pid, const char *product,
                      const struct uwb_firmware_version *firmware);
/* Power-up: the version of the image the boot selector names, when it is whole; else FALSE. */
BOOL uwb_flash_boot(const struct uwb_flash *flash, struct uwb_firmware_version *running);
uint8_t uwb_flash_boot_select(const struct uwb_flash *flash);
/* One boot-protocol (IMP) packet: its confirmation written to answer, and its length. */
size_t uwb_flash_request(struct uwb_flash *flash, const uint8_t *packet, size_t length, uint8_t *answer, size_t capacity);

#endif

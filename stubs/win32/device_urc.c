/* Stand-in for the radio controller (URC) of the ultrawideband adapter (device_adapter.c): the
 * radio's state, the URC IOCTLs answered from it, and the events its wait IOCTL returns: a set
 * radio mode, beacon mode or scan state is reported by the query and announced by its event, a
 * channel change by its event, an address set or queried by an address event, and a firmware
 * version query is answered by the firmware version event.
 *
 * The radio chip's flash (device_flash.c) is kept while the adapter is unplugged; each plug-in
 * boots the image it selects. In passthrough mode the radio hands the general RET vendor commands
 * to the chip's boot protocol and returns each answer in a vendor-specific event. */
#include <string.h>
#include "uwb_device.h"

#define QUERY_FIRMWARE_OPERATIONAL 1
#define REGION_RUSSIA 6
#define VENDOR_VALDANO_RET 0xF0
#define COMMAND_GENERAL_RET 0x0001
#define RET_DATA_MAXIMUM 512

/* T_S_VENDOR_SPECIFIC_COMMAND and the vendor-specific event (T_S_VENDOR_SPECIFIC_EVENT) */
struct __attribute__((packed)) urc_vendor_command { uint8_t type; uint16_t command; uint8_t context; uint16_t length; uint8_t data[RET_DATA_MAXIMUM]; };
struct __attribute__((packed)) urc_event_vendor {
    struct urc_event_header header;
    uint8_t type; uint16_t command; uint8_t context;
    uint32_t length; uint8_t data[RET_DATA_MAXIMUM];
};
_Static_assert(sizeof(struct urc_vendor_command) == 518, "T_S_VENDOR_SPECIFIC_COMMAND");

static pthread_mutex_t urc_lock = PTHREAD_MUTEX_INITIALIZER;
static struct {
    uint32_t radio_mode, beacon_mode, beacon_state, channel;
    struct urc_scan_state scan;
    uint32_t device_address;
    uint8_t mac[6];
    struct urc_region_code region;
    uint8_t tx_power;
    struct urc_notification_mask notifications;
    struct urc_asie_mask asie;
    uint32_t maximum_mas;
    struct urc_daa_command daa;
    uint32_t passthrough;
} urc;
static struct uwb_events urc_events;
static struct uwb_flash urc_flash;

void uwb_urc_reset(void)
{
    static const uint8_t factory_mac[6] = { 0x02, 0x12, 0x34, 0x57, 0x00, 0x01 };
    static BOOL formatted;
    pthread_mutex_lock(&urc_lock);
    memset(&urc, 0, sizeof urc);
    urc.scan.state = SCAN_DISABLED;
    if (!formatted)
        uwb_flash_format(&urc_flash, factory_mac, uwb_vendor_id, uwb_product_id, "AL5614-HWA", &uwb_firmware);
    formatted = 1;
    uwb_flash_boot(&urc_flash, &uwb_firmware); /* an image that does not hold leaves the last one running */
    pthread_mutex_unlock(&urc_lock);
    uwb_clear_events(&urc_events);
}

static void post_two_values(uint32_t type, uint32_t state, uint32_t result)
{
    struct urc_event_two_values event = { { type, sizeof event - sizeof event.header }, state, result };
    uwb_post_event(&urc_events, &event, sizeof event);
}

static void post_address(uint32_t flags)
{
    struct urc_event_address_change event;
    memset(&event, 0, sizeof event);
    event.header.type = URC_EVENT_ADDRESS_CHANGE;
    event.header.size = sizeof event - sizeof event.header;
    event.address.flags = flags;
    event.address.device_address = urc.device_address;
    memcpy(event.address.mac, urc.mac, sizeof urc.mac);
    uwb_post_event(&urc_events, &event, sizeof event);
}

static void set_beacon(uint32_t mode)
{
    urc.beacon_mode = mode;
    urc.beacon_state = (mode == BEACON_MODE_ENABLED && urc.radio_mode == RADIO_ENABLED) ? BEACONING : NOT_BEACONING;
    post_two_values(URC_EVENT_BEACON_STATE, urc.beacon_state, urc.beacon_state);
}

/* Called with urc_lock held. */
static DWORD command(DWORD code, const void *in, DWORD in_length, void *out, DWORD out_length, DWORD *returned)
{
    switch (code) {
    case IOCTL_URC_QUERY_URC_INFORMATION: {
        struct urc_information info = { sizeof info, DEVICE_HWA, BUS_USB, uwb_vendor_id, uwb_product_id,
                                        uwb_firmware.major, uwb_firmware.minor, UWB_CAPABILITIES };
        return uwb_answer(out, out_length, &info, sizeof info, returned);
    }
    case IOCTL_URC_QUERY_FIRMWARE_VERSION: {
        UWB_INPUT(uint32_t, instance);
        struct urc_event_firmware_version event;
        memset(&event, 0, sizeof event);
        event.header.type = URC_EVENT_FIRMWARE_VERSION;
        event.header.size = sizeof event - sizeof event.header;
        event.result = (instance == QUERY_FIRMWARE_OPERATIONAL) ? 0 : 1; /* only the operational image runs */
        if (event.result == 0)
            event.version = uwb_firmware;
        uwb_post_event(&urc_events, &event, sizeof event);
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_GET_FLASH_INFORMATION: {
        struct urc_flash_information flash = { uwb_product_id, uwb_flash_boot_select(&urc_flash), uwb_firmware };
        return uwb_answer(out, out_length, &flash, sizeof flash, returned);
    }
    case IOCTL_URC_SET_PASS_THROUGH_MODE: {
        UWB_INPUT(uint32_t, mode);
        if (mode > 1)
            return ERROR_INVALID_PARAMETER;
        urc.passthrough = mode;
        post_two_values(URC_EVENT_PASS_THROUGH_STATE, mode, 0);
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_SEND_VENDOR_SPECIFIC_CMD: {
        UWB_INPUT(struct urc_vendor_command, command);
        if (command.type != VENDOR_VALDANO_RET || command.command != COMMAND_GENERAL_RET || !urc.passthrough)
            return ERROR_INVALID_PARAMETER;
        struct urc_event_vendor event;
        memset(&event, 0, sizeof event);
        event.header.type = URC_EVENT_VENDOR_SPECIFIC;
        event.header.size = sizeof event - sizeof event.header;
        event.type = command.type;
        event.command = command.command;
        event.context = command.context;
        size_t length = command.length < RET_DATA_MAXIMUM ? command.length : RET_DATA_MAXIMUM;
        event.length = (uint32_t)uwb_flash_request(&urc_flash, command.data, length, event.data, sizeof event.data);
        if (event.length > 0)
            uwb_post_event(&urc_events, &event, sizeof event);
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_SET_RADIO_MODE: {
        UWB_INPUT(uint32_t, mode);
        if (mode != RADIO_ENABLED && mode != RADIO_DISABLED)
            return ERROR_INVALID_PARAMETER;
        urc.radio_mode = mode;
        if (mode == RADIO_DISABLED) {
            urc.scan.state = SCAN_DISABLED;
            if (urc.beacon_state == BEACONING)
                set_beacon(BEACON_MODE_DISABLED);
        }
        post_two_values(URC_EVENT_RADIO_STATE, mode, mode);
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_QUERY_RADIO_MODE:
        return uwb_answer(out, out_length, &urc.radio_mode, sizeof urc.radio_mode, returned);
    case IOCTL_URC_SET_CHANNEL: {
        UWB_INPUT(uint32_t, channel);
        if (!uwb_channel_supported(channel))
            return ERROR_INVALID_PARAMETER;
        urc.channel = channel;
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_QUERY_CHANNEL:
        return uwb_answer(out, out_length, &urc.channel, sizeof urc.channel, returned);
    case IOCTL_URC_CHANNEL_CHANGE: {
        UWB_INPUT(struct urc_channel_change, change);
        if (!uwb_channel_supported(change.channel))
            return ERROR_INVALID_PARAMETER;
        urc.channel = change.channel;
        struct urc_event_result event = { { URC_EVENT_CHANNEL_CHANGE, sizeof event - sizeof event.header }, 0 };
        uwb_post_event(&urc_events, &event, sizeof event);
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_SET_BEACON_MODE: {
        UWB_INPUT(uint32_t, mode);
        if (mode != BEACON_MODE_ENABLED && mode != BEACON_MODE_DISABLED)
            return ERROR_INVALID_PARAMETER;
        set_beacon(mode);
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_QUERY_BEACON_MODE: {
        struct urc_beacon_mode beacon = { urc.beacon_mode, urc.beacon_state };
        return uwb_answer(out, out_length, &beacon, sizeof beacon, returned);
    }
    case IOCTL_URC_SET_SCAN_STATE: {
        UWB_INPUT(struct urc_scan_state, scan);
        if (scan.state > SCAN_DISABLED || (scan.state != SCAN_DISABLED && !uwb_channel_supported(scan.channel)))
            return ERROR_INVALID_PARAMETER;
        urc.scan = scan;
        struct urc_event_scan_status event = { { URC_EVENT_SCAN_STATUS, sizeof event - sizeof event.header },
                                               scan.state, scan.channel, scan.state, 0 };
        uwb_post_event(&urc_events, &event, sizeof event);
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_QUERY_SCAN_STATE:
        return uwb_answer(out, out_length, &urc.scan, sizeof urc.scan, returned);
    case IOCTL_URC_SET_ADDRESS: {
        UWB_INPUT(struct urc_address_information, address);
        if (address.flags & ADDRESS_MAC)
            memcpy(urc.mac, address.mac, sizeof urc.mac);
        if (address.flags & ADDRESS_DEVICE)
            urc.device_address = address.device_address;
        post_address(address.flags & (ADDRESS_MAC | ADDRESS_DEVICE));
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_QUERY_ADDRESS: {
        UWB_INPUT(uint32_t, which);
        /* FROM_DEVICE reads the address the radio uses now: its MAC address. */
        struct urc_address_information address = { which | ((which & ADDRESS_FROM_DEVICE) ? ADDRESS_MAC : 0), urc.device_address, { 0 } };
        memcpy(address.mac, urc.mac, sizeof urc.mac);
        DWORD error = uwb_answer(out, out_length, &address, sizeof address, returned);
        if (error == ERROR_SUCCESS)
            post_address(address.flags);
        return error;
    }
    case IOCTL_URC_QUERY_REGISTERED_PALS: {
        struct urc_registered_pals pals = { 1, { UWB_PAL_ID } }; /* the host PAL registers when the adapter starts */
        return uwb_answer(out, out_length, &pals, sizeof pals, returned);
    }
    case IOCTL_URC_SET_BANDWIDTH_PARAMETERS: {
        UWB_INPUT(struct urc_bandwidth, bandwidth);
        if (bandwidth.pal_id != UWB_PAL_ID)
            return ERROR_INVALID_PARAMETER;
        urc.maximum_mas = bandwidth.maximum_mas;
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_SET_NOTIFICATION_MASK: {
        UWB_INPUT(struct urc_notification_mask, mask);
        urc.notifications = mask;
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_SET_ASIE_NOTIFICATION_MASK: {
        UWB_INPUT(struct urc_asie_mask, mask);
        urc.asie = mask;
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_SET_REGION_CODE: {
        UWB_INPUT(struct urc_region_code, region);
        if (region.region > REGION_RUSSIA)
            return ERROR_INVALID_PARAMETER;
        urc.region = region;
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_GET_REGION_CODE:
        return uwb_answer(out, out_length, &urc.region, sizeof urc.region, returned);
    case IOCTL_URC_SET_TX_POWER: {
        UWB_INPUT(uint8_t, level);
        urc.tx_power = level;
        return ERROR_SUCCESS;
    }
    case IOCTL_URC_SET_DAA_MODE: {
        /* The answer counts the spikes seen in each of 128 slots of the band; nothing transmits
         * near this radio, so every count is zero. */
        UWB_INPUT(struct urc_daa_command, daa);
        uint16_t spikes[128];
        memset(spikes, 0, sizeof spikes);
        urc.daa = daa;
        return uwb_answer(out, out_length, spikes, sizeof spikes, returned);
    }
    default:
        return ERROR_INVALID_FUNCTION;
    }
}

static DWORD urc_ioctl(void *context, struct winstub_io *io, DWORD code, const void *in, DWORD in_length,
                       void *out, DWORD out_length, DWORD *returned)
{
    (void)context;
    if (code == IOCTL_URC_WAIT_EVENT)
        return uwb_wait_event(&urc_events, io, out, out_length, returned);
    pthread_mutex_lock(&urc_lock);
    DWORD error = command(code, in, in_length, out, out_length, returned);
    pthread_mutex_unlock(&urc_lock);
    return error;
}

static void urc_cancel(void *context, struct winstub_io *io)
{
    (void)context;
    uwb_cancel_wait(&urc_events, io);
}

const struct winstub_device uwb_urc_device = { URC_PATH, urc_ioctl, urc_cancel, NULL };

/* Whether the beacon (MAC_BeaconParameters_t, then its IEs) holds an application-specific IE
 * of the specifier. */
static BOOL has_asie(const uint8_t *beacon, uint32_t length, uint16_t specifier)
{
    for (uint32_t offset = 8; offset + 2 <= length; offset += 2 + beacon[offset + 1])
        if (beacon[offset] == 255 && beacon[offset + 1] >= 2 && offset + 4 <= length &&
            (beacon[offset + 2] | (beacon[offset + 3] << 8)) == specifier)
            return 1;
    return 0;
}

/* Beacons are heard while the radio beacons on its channel and does not scan; with the ASIE
 * filter on, only beacons that hold an ASIE of its specifier. */
void uwb_urc_beacon_received(const void *beacon, uint32_t length, uint32_t lqi, uint32_t rssi, uint32_t device_address)
{
    static struct urc_event_scan_result event;
    static uint32_t superframe;
    pthread_mutex_lock(&urc_lock);
    if (urc.beacon_state == BEACONING && urc.scan.state == SCAN_DISABLED && length <= sizeof event.beacon &&
        (!urc.asie.filter || has_asie(beacon, length, urc.asie.specifier))) {
        memset(&event, 0, sizeof event);
        event.header.type = URC_EVENT_SCAN_RESULT;
        event.header.size = sizeof event - sizeof event.header;
        event.channel = urc.channel;
        event.superframe = ++superframe;
        event.lqi = lqi;
        event.rssi = rssi;
        event.device_address = device_address;
        event.length = length;
        memcpy(event.beacon, beacon, length);
        uwb_post_event(&urc_events, &event, sizeof event);
    }
    pthread_mutex_unlock(&urc_lock);
}

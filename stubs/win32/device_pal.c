/* Stand-in for the Wireless USB host PAL of the ultrawideband adapter (device_adapter.c): what
 * it tells of itself, the host parameters (CHID, group key), its enable switch, association mode
 * and workaround flags, kept as they are set, the connection keys of the devices it may
 * authenticate, and the queue of host events its wait IOCTL returns. The IOCTLs that go over the
 * air reach the remote device (device_remote.c), which raises those events. */
#include <string.h>
#include "uwb_device.h"

#define QUERY_FIRMWARE_OPERATIONAL 1
#define MAX_KEYS 16

static pthread_mutex_t pal_lock = PTHREAD_MUTEX_INITIALIZER;
static struct {
    uint32_t enabled, association_mode;
    struct pal_parameters parameters;
    struct pal_workaround_flags workarounds;
    struct wusb_security_data keys[MAX_KEYS];
    int key_count;
} pal;
/* The host events (PALEventDataHeader_t and its payload) waiting for IOCTL_PAL_WAIT_EVENT. */
static struct uwb_events pal_events;

void uwb_pal_reset(void)
{
    pthread_mutex_lock(&pal_lock);
    memset(&pal, 0, sizeof pal);
    pthread_mutex_unlock(&pal_lock);
    uwb_clear_events(&pal_events);
}

BOOL uwb_pal_host(uwb_radio_id *chid)
{
    pthread_mutex_lock(&pal_lock);
    BOOL enabled = pal.enabled;
    *chid = pal.parameters.chid;
    pthread_mutex_unlock(&pal_lock);
    return enabled;
}

/* Called with pal_lock held: the index of the device's key, or -1. */
static int find_key(const uwb_radio_id *cdid)
{
    for (int i = 0; i < pal.key_count; i++)
        if (memcmp(&pal.keys[i].cdid, cdid, sizeof *cdid) == 0)
            return i;
    return -1;
}

BOOL uwb_pal_holds_key(const uwb_radio_id *cdid, const uwb_radio_id *ck)
{
    pthread_mutex_lock(&pal_lock);
    int index = find_key(cdid);
    BOOL holds = index >= 0 && memcmp(&pal.keys[index].ck, ck, sizeof *ck) == 0;
    pthread_mutex_unlock(&pal_lock);
    return holds;
}

void uwb_pal_post(const void *event, size_t size)
{
    uwb_post_event(&pal_events, event, size);
}

/* Called with pal_lock held. */
static DWORD command(DWORD code, const void *in, DWORD in_length, void *out, DWORD out_length, DWORD *returned)
{
    switch (code) {
    case IOCTL_PAL_QUERY_PAL_INFORMATION: {
        struct pal_information info = { sizeof info, PAL_TYPE_WIRELESS_USB_HOST, DEVICE_HWA, BUS_USB,
                                        uwb_vendor_id, uwb_vendor_id, uwb_firmware.major, uwb_firmware.minor,
                                        UWB_CAPABILITIES, 0, { 0 } };
        /* one bit per channel number below 40 */
        for (uint32_t channel = 0; channel < 40; channel++)
            if (uwb_channel_supported(channel))
                info.supported_channels[channel / 8] |= (uint8_t)(1u << (channel % 8));
        return uwb_answer(out, out_length, &info, sizeof info, returned);
    }
    case IOCTL_PAL_QUERY_PAL_FIRMWARE_VERSION: {
        UWB_INPUT(uint32_t, instance);
        if (instance != QUERY_FIRMWARE_OPERATIONAL)
            return ERROR_INVALID_PARAMETER; /* a host adapter has no other image */
        return uwb_answer(out, out_length, &uwb_firmware, sizeof uwb_firmware, returned);
    }
    case IOCTL_PAL_SET_PAL_PARAMETERS: {
        UWB_INPUT(struct pal_parameters, parameters);
        pal.parameters = parameters;
        return ERROR_SUCCESS;
    }
    case IOCTL_PAL_QUERY_PAL_PARAMETERS:
        return uwb_answer(out, out_length, &pal.parameters, sizeof pal.parameters, returned);
    case IOCTL_PAL_SET_PAL_ENABLE: {
        UWB_INPUT(uint32_t, enable);
        pal.enabled = enable != 0;
        return ERROR_SUCCESS;
    }
    case IOCTL_PAL_QUERY_PAL_ENABLE:
        return uwb_answer(out, out_length, &pal.enabled, sizeof pal.enabled, returned);
    case IOCTL_WUSB_HOST_PAL_SET_ASSOCIATION_MODE: {
        UWB_INPUT(uint32_t, mode);
        if (mode > 1)
            return ERROR_INVALID_PARAMETER;
        pal.association_mode = mode;
        return ERROR_SUCCESS;
    }
    case IOCTL_WUSB_HOST_PAL_SET_SECURITY_DATA: {
        UWB_INPUT(struct wusb_security_data, key);
        int index = find_key(&key.cdid);
        if (index < 0) {
            if (pal.key_count == MAX_KEYS)
                return ERROR_INSUFFICIENT_BUFFER;
            index = pal.key_count++;
        }
        pal.keys[index] = key;
        return ERROR_SUCCESS;
    }
    case IOCTL_WUSB_HOST_PAL_DELETE_SECURITY_DATA: {
        /* an empty CDID deletes every key */
        static const uwb_radio_id empty;
        UWB_INPUT(uwb_radio_id, cdid);
        if (memcmp(&cdid, &empty, sizeof cdid) == 0) {
            pal.key_count = 0;
        } else {
            int index = find_key(&cdid);
            if (index >= 0)
                pal.keys[index] = pal.keys[--pal.key_count];
        }
        return ERROR_SUCCESS;
    }
    case IOCTL_WUSB_DEVICE_SET_WORKAROUND_FLAGS: {
        UWB_INPUT(struct pal_workaround_flags, flags);
        pal.workarounds = flags;
        return ERROR_SUCCESS;
    }
    default:
        return ERROR_INVALID_FUNCTION;
    }
}

static DWORD pal_ioctl(void *context, struct winstub_io *io, DWORD code, const void *in, DWORD in_length,
                       void *out, DWORD out_length, DWORD *returned)
{
    (void)context;
    if (code == IOCTL_PAL_WAIT_EVENT)
        return uwb_wait_event(&pal_events, io, out, out_length, returned);
    DWORD error = uwb_remote_ioctl(code, in, in_length, out, out_length, returned);
    if (error != ERROR_INVALID_FUNCTION)
        return error;
    pthread_mutex_lock(&pal_lock);
    error = command(code, in, in_length, out, out_length, returned);
    pthread_mutex_unlock(&pal_lock);
    return error;
}

static void pal_cancel(void *context, struct winstub_io *io)
{
    (void)context;
    uwb_cancel_wait(&pal_events, io);
}

const struct winstub_device uwb_pal_device = { PAL_PATH, pal_ioctl, pal_cancel, NULL };

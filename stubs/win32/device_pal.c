/* Stand-in for the Wireless USB host PAL of the ultrawideband adapter (device_adapter.c): what
 * it tells of itself, the host parameters (CHID, group key), its enable switch, association mode
 * and workaround flags, kept as they are set, and the queue of host events its wait IOCTL
 * returns. Remote devices, which would raise those events, are not part of this adapter. */
#include <string.h>
#include "uwb_device.h"

#define QUERY_FIRMWARE_OPERATIONAL 1

static pthread_mutex_t pal_lock = PTHREAD_MUTEX_INITIALIZER;
static struct {
    uint32_t enabled, association_mode;
    struct pal_parameters parameters;
    struct pal_workaround_flags workarounds;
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
    pthread_mutex_lock(&pal_lock);
    DWORD error = command(code, in, in_length, out, out_length, returned);
    pthread_mutex_unlock(&pal_lock);
    return error;
}

static void pal_cancel(void *context, struct winstub_io *io)
{
    (void)context;
    uwb_cancel_wait(&pal_events, io);
}

const struct winstub_device uwb_pal_device = { PAL_PATH, pal_ioctl, pal_cancel, NULL };

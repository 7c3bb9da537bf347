/* Stand-in for one Wireless USB device in range of the ultrawideband adapter (device_adapter.c).
 * When it comes in range of the enabled host PAL (device_pal.c) it asks the host to connect, and
 * asks again every few seconds until the host answers. A host that associates it gets a numeric
 * association request (with the control file's "pin" line, a PIN request), and once the user
 * has accepted the number or entered the device's PIN, the device connects as soon as the PAL
 * holds its connection key. A host that authenticates it connects it if the PAL holds that key.
 * After that it connects again only when the host asks it to (host connect), or when it comes
 * back in range. The key is derived from the device's CDID and the host's CHID, so the device
 * meets a host that knows it with the same key.
 *
 * Once a second the device beacons: its MAC address, its name, and Valdano's application-specific
 * IE with its CDID, device type, firmware version and capabilities, which the radio controller
 * (device_urc.c) reports as a scan result. While connected its link quality changes with time and
 * its traffic counters grow; they start at zero on each connection and when the host clears them.
 * A disconnect, the host's or the device's leaving range, ends the link; a boot select picks the
 * image the device runs after its next disconnect, which its beacon's version then tells. The
 * product image is the one its flash boots; the admin image shows the host the interface through
 * which that flash is written (device_remote_flash.c).
 *
 * Lines of the adapter's control file: "device out" takes the device out of range; "pin" makes it
 * ask for PIN association instead of numeric comparison. */
#include <stdio.h>
#include <string.h>
#include "uwb_device.h"

#define ERROR_DEVICE_NOT_CONNECTED 1167

#define TICKS_PER_SECOND 5           /* uwb_remote_tick runs five times a second */
#define ASK_DELAY_TICKS 5            /* a device hears the host a while before it asks */
#define ASK_RETRY_TICKS 25
#define AUTHENTICATION_TICKS 50      /* how long it waits for the host to take its key */
#define DEVICE_ADDRESS 2             /* the USB device address the host PAL gives it */
#define WIMEDIA_ADDRESS 0x1A2B       /* its WiMedia device address */
#define DEVICE_PIN "2468"
#define NUMBER_DIGITS 4
#define ADMIN_VERSION 1              /* the version in its beacon in the admin image */
#define DEVICE_TYPE_HDD 5            /* ValdanoWusbDeviceType */
#define CAPABILITY_HOST_CONNECT 0x02 /* ASIECapabilities_IE */
#define CAPABILITY_BOOT_SELECT 0x08
#define PDO_PATH "\\Device\\USBPDO-9"

/* WiMedia beacon: element ids, Valdano's ASIE specifier and element ids, name field type */
enum { IE_IDENTIFICATION = 10, IE_APPLICATION_SPECIFIC = 255, VALDANO_SPECIFIER = 0x0113 };
enum { ASIE_CAPABILITIES = 0x00, ASIE_VERSION = 0x03, ASIE_DEVICE_TYPE = 0x60, ASIE_DEVICE_INFORMATION = 0x80 };
enum { IDENTIFICATION_NAME = 0x02 };

static const uwb_radio_id device_cdid = { { 0x5A, 0x31, 0xC4, 0x07, 0x9E, 0x22, 0x4B, 0x86, 0xB1, 0x3F, 0x60, 0xD8, 0x12, 0x7C, 0xA5, 0x49 } };
static const uint8_t device_mac[6] = { 0x02, 0x56, 0x44, 0x00, 0x10, 0x01 };
static const char device_name[] = "Valdano Wireless Drive";

enum link_state { IDLE, ASKING, ASSOCIATING, AUTHENTICATING, CONNECTED };

static pthread_mutex_t remote_lock = PTHREAD_MUTEX_INITIALIZER;
static struct {
    BOOL in_range, pin, host;       /* host: the adapter is plugged in and its PAL enabled */
    BOOL by_pin;                    /* the association in progress asks for a PIN */
    uwb_radio_id chid;              /* the host's */
    uwb_radio_id known_chid;        /* the host it last connected to */
    enum link_state state;
    uint32_t countdown;             /* ticks to the next request, or left to wait for the key */
    uint32_t ticks;
    uint32_t boot_image, image;
    struct wusb_device_statistics counters;
} device;

/* The connection key it shares with the host of this CHID. */
static uwb_radio_id connection_key(const uwb_radio_id *chid)
{
    uwb_radio_id ck;
    uint32_t mix = 0x811C9DC5;
    for (int i = 0; i < 16; i++) {
        mix = (mix ^ device_cdid.bytes[i] ^ chid->bytes[(i * 7) % 16]) * 0x01000193;
        ck.bytes[i] = (uint8_t)(mix >> 24);
    }
    return ck;
}

/* LQI in bits 0-7 and RSSI in bits 8-15, bit 31 set; it drifts over a few seconds. */
static uint32_t link_quality(void)
{
    uint32_t second = device.ticks / TICKS_PER_SECOND;
    return 0x80000000u | (12 + second % 4) | ((190 - second % 6) << 8);
}

static void set_header(struct pal_event_header *header, uint32_t type, size_t size)
{
    header->type = type;
    header->size = (uint32_t)size;
}

static void ask(void)
{
    struct wusb_event_information_request request;
    set_header(&request.header, WUSB_EVENT_DEVICE_INFORMATION_REQUEST, sizeof request);
    request.flags = memcmp(&device.known_chid, &device.chid, sizeof device.chid) == 0 ? 0 : 1; /* ExistingDevice, NewDevice */
    request.device_address = DEVICE_ADDRESS;
    request.cdid = device_cdid;
    uwb_pal_post(&request, sizeof request);
    device.state = ASKING;
    device.countdown = ASK_RETRY_TICKS;
}

static void post_connection_status(uint32_t status)
{
    struct wusb_event_connection_status event;
    set_header(&event.header, WUSB_EVENT_DEVICE_CONNECTION_STATUS, sizeof event);
    event.status = status;
    event.device_address = DEVICE_ADDRESS;
    event.cdid = device_cdid;
    event.link_quality = link_quality();
    event.reason = 0;
    uwb_pal_post(&event, sizeof event);
}

static void link_up(void)
{
    memset(&device.counters, 0, sizeof device.counters);
    device.known_chid = device.chid;
    device.state = CONNECTED;
    post_connection_status(WUSB_CONNECTED);
    uwb_remote_admin(device.image == WUSB_BOOT_ADMIN);
}

/* The link ends: the image a boot select picked runs from now on. */
static void link_down(BOOL tell_host)
{
    if (tell_host)
        post_connection_status(WUSB_DISCONNECTED);
    device.image = device.boot_image;
    device.state = IDLE;
    device.countdown = 0;
    uwb_remote_admin(0);
    uwb_remote_restart();
}

/* The host authenticates the device with the key its PAL holds. */
static void authenticate(void)
{
    uwb_radio_id ck = connection_key(&device.chid);
    if (uwb_pal_holds_key(&device_cdid, &ck)) {
        link_up();
    } else {
        post_connection_status(WUSB_AUTHENTICATION_FAILED);
        device.state = IDLE;
    }
}

/* Both sides show a number made from the host's random number and the device's CDID. */
static uint32_t display_number(const uint8_t random[32])
{
    uint32_t number = 0;
    for (int i = 0; i < 32; i++)
        number = (number * 31 + random[i] + device_cdid.bytes[i % 16]) % 1000003;
    return number % 10000;
}

static void post_numeric_result(const uint8_t random[32])
{
    struct wusb_event_numeric_result result;
    memset(&result, 0, sizeof result);
    set_header(&result.header, WUSB_EVENT_NUMERIC_ASSOCIATION_RESULT, sizeof result);
    result.device_address = DEVICE_ADDRESS;
    result.cdid = device_cdid;
    result.ck = connection_key(&device.chid);
    memcpy(result.mac, device_mac, sizeof result.mac);
    result.digits = NUMBER_DIGITS;
    result.number = display_number(random);
    uwb_pal_post(&result, sizeof result);
}

static void post_pin_result(BOOL success)
{
    struct wusb_event_pin_result result;
    memset(&result, 0, sizeof result);
    set_header(&result.header, WUSB_EVENT_PIN_RESULT, sizeof result);
    result.status = success ? WUSB_STATUS_SUCCESS : WUSB_STATUS_FAILURE;
    result.device_address = DEVICE_ADDRESS;
    result.cdid = device_cdid;
    if (success) {
        result.ck = connection_key(&device.chid);
        memcpy(result.mac, device_mac, sizeof result.mac);
    }
    uwb_pal_post(&result, sizeof result);
}

/* The host's answer to the device's request: associate it or authenticate it. */
static DWORD connection_data(const struct wusb_connection_data *data)
{
    if (memcmp(&data->cdid, &device_cdid, sizeof device_cdid) != 0 || data->device_address != DEVICE_ADDRESS)
        return ERROR_INVALID_PARAMETER;
    if (device.state != ASKING)
        return ERROR_DEVICE_NOT_CONNECTED;
    if (data->flags & WUSB_PERFORM_ASSOCIATION) {
        device.state = ASSOCIATING;
        device.by_pin = device.pin;
        if (device.by_pin) {
            struct wusb_event_pin_request request;
            set_header(&request.header, WUSB_EVENT_PIN_REQUEST, sizeof request);
            request.status = WUSB_STATUS_SUCCESS;
            request.device_address = DEVICE_ADDRESS;
            request.cdid = device_cdid;
            request.minimum = request.maximum = sizeof DEVICE_PIN - 1;
            uwb_pal_post(&request, sizeof request);
        } else {
            struct wusb_event_numeric_request request;
            set_header(&request.header, WUSB_EVENT_NUMERIC_ASSOCIATION_REQUEST, sizeof request);
            request.device_address = DEVICE_ADDRESS;
            request.cdid = device_cdid;
            uwb_pal_post(&request, sizeof request);
        }
    } else if (data->flags & WUSB_PERFORM_AUTHENTICATION) {
        authenticate();
    } else {
        return ERROR_INVALID_PARAMETER;
    }
    return ERROR_SUCCESS;
}

/* After an association the device waits for the host to give its PAL the key. */
static void await_key(void)
{
    device.state = AUTHENTICATING;
    device.countdown = AUTHENTICATION_TICKS;
}

static DWORD statistics(const void *in, DWORD in_length, void *out, DWORD out_length, DWORD *returned)
{
    static struct wusb_statistics answer;
    UWB_INPUT(struct wusb_statistics, request);
    if (request.size != sizeof request || request.version != 1)
        return ERROR_INVALID_PARAMETER;
    memset(&answer, 0, sizeof answer);
    answer.size = sizeof answer;
    answer.version = 1;
    if (device.state == CONNECTED) {
        answer.count = 1;
        for (size_t i = 0; i < sizeof PDO_PATH; i++)
            answer.children[0].pdo_path[i] = (unsigned char)PDO_PATH[i];
        answer.children[0].counters = device.counters;
    }
    return uwb_answer(out, out_length, &answer, sizeof answer, returned);
}

/* Called with remote_lock held. */
static DWORD command(DWORD code, const void *in, DWORD in_length, void *out, DWORD out_length, DWORD *returned)
{
    switch (code) {
    case IOCTL_WUSB_HOST_PAL_SET_CONNECTION_DATA: {
        UWB_INPUT(struct wusb_connection_data, data);
        return connection_data(&data);
    }
    case IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_REQUEST_DATA: {
        UWB_INPUT(struct wusb_numeric_request_data, data);
        if (data.device_address != DEVICE_ADDRESS || device.by_pin)
            return ERROR_INVALID_PARAMETER;
        if (device.state != ASSOCIATING)
            return ERROR_DEVICE_NOT_CONNECTED;
        if (data.status == WUSB_STATUS_SUCCESS)
            post_numeric_result(data.random);
        else
            device.state = IDLE;
        return ERROR_SUCCESS;
    }
    case IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_RESULT_DATA: {
        UWB_INPUT(struct wusb_numeric_result_data, data);
        if (data.device_address != DEVICE_ADDRESS || device.by_pin)
            return ERROR_INVALID_PARAMETER;
        if (device.state != ASSOCIATING)
            return ERROR_DEVICE_NOT_CONNECTED;
        if (data.status == WUSB_STATUS_SUCCESS)
            await_key();
        else
            device.state = IDLE; /* refused: it asks again when it next comes in range */
        return ERROR_SUCCESS;
    }
    case IOCTL_WUSB_HOST_PAL_SET_NUMERIC_ASSOCIATION_PIN_REQUEST_DATA: {
        UWB_INPUT(struct wusb_pin_data, data);
        if (data.device_address != DEVICE_ADDRESS || !device.by_pin || data.length > sizeof data.pin)
            return ERROR_INVALID_PARAMETER;
        if (device.state != ASSOCIATING)
            return ERROR_DEVICE_NOT_CONNECTED;
        if (data.status != WUSB_STATUS_SUCCESS) {
            device.state = IDLE;
        } else if (data.length == sizeof DEVICE_PIN - 1 && memcmp(data.pin, DEVICE_PIN, data.length) == 0) {
            post_pin_result(1);
            await_key();
        } else {
            post_pin_result(0);
            device.state = IDLE;
        }
        return ERROR_SUCCESS;
    }
    case IOCTL_WUSB_HOST_PAL_DISCONNECT_DEVICE: {
        UWB_INPUT(struct wusb_disconnect_data, data);
        if (data.device_address != DEVICE_ADDRESS)
            return ERROR_INVALID_PARAMETER;
        if (device.state != CONNECTED)
            return ERROR_DEVICE_NOT_CONNECTED;
        link_down(1);
        return ERROR_SUCCESS;
    }
    case IOCTL_WUSB_HOST_PAL_WUSB_HOST_CONNECT: {
        UWB_INPUT(struct wusb_host_connect, request);
        if (memcmp(request.mac[0], device_mac, sizeof device_mac) != 0)
            return ERROR_INVALID_PARAMETER;
        if (!device.in_range || !device.host)
            return ERROR_DEVICE_NOT_CONNECTED;
        if (request.enabled && device.state == IDLE)
            device.countdown = 1; /* it asks to connect on its next tick */
        return ERROR_SUCCESS;
    }
    case IOCTL_WUSB_HOST_PAL_GET_BANDWIDTH_STATS:
        return statistics(in, in_length, out, out_length, returned);
    case IOCTL_WUSB_HOST_PAL_CLEAR_BANDWIDTH_STATS: {
        UWB_INPUT(uwb_radio_id, cdid);
        if (memcmp(&cdid, &device_cdid, sizeof cdid) != 0)
            return ERROR_INVALID_PARAMETER;
        memset(&device.counters, 0, sizeof device.counters);
        return ERROR_SUCCESS;
    }
    case IOCTL_WUSB_DEVICE_BOOT_SELECT: {
        static const uint8_t any[6];
        UWB_INPUT(struct wusb_boot_select, select);
        if ((memcmp(select.mac, device_mac, sizeof device_mac) != 0 && memcmp(select.mac, any, sizeof any) != 0) ||
            (select.image != WUSB_BOOT_PRODUCT && select.image != WUSB_BOOT_ADMIN))
            return ERROR_INVALID_PARAMETER;
        if (!device.in_range || !device.host)
            return ERROR_DEVICE_NOT_CONNECTED;
        device.boot_image = select.image;
        return ERROR_SUCCESS;
    }
    default:
        return ERROR_INVALID_FUNCTION;
    }
}

DWORD uwb_remote_ioctl(DWORD code, const void *in, DWORD in_length, void *out, DWORD out_length, DWORD *returned)
{
    pthread_mutex_lock(&remote_lock);
    DWORD error = command(code, in, in_length, out, out_length, returned);
    pthread_mutex_unlock(&remote_lock);
    return error;
}

static void put_asie(uint8_t *beacon, size_t *length, uint8_t id, const void *data, uint8_t size)
{
    beacon[(*length)++] = id;
    beacon[(*length)++] = size;
    memcpy(beacon + *length, data, size);
    *length += size;
}

/* MAC_BeaconParameters_t, an identification IE with the name, and Valdano's ASIEs. */
static size_t build_beacon(uint8_t *beacon)
{
    size_t length = 0, name = sizeof device_name - 1;
    uint8_t capabilities = CAPABILITY_HOST_CONNECT | CAPABILITY_BOOT_SELECT;
    uint16_t version = device.image == WUSB_BOOT_ADMIN ? ADMIN_VERSION : uwb_remote_product_version(), type = DEVICE_TYPE_HDD;
    uint8_t version_data[6] = { 0, 0, 0, 0, (uint8_t)version, (uint8_t)(version >> 8) };

    memcpy(beacon, device_mac, sizeof device_mac);
    beacon[6] = 3;  /* beacon slot */
    beacon[7] = 0;  /* device control */
    length = 8;

    beacon[length++] = IE_IDENTIFICATION;
    beacon[length++] = (uint8_t)(2 + name);
    put_asie(beacon, &length, IDENTIFICATION_NAME, device_name, (uint8_t)name);

    size_t ie = length;
    beacon[length++] = IE_APPLICATION_SPECIFIC;
    length++;       /* its length, set below */
    beacon[length++] = (uint8_t)VALDANO_SPECIFIER;
    beacon[length++] = (uint8_t)(VALDANO_SPECIFIER >> 8);
    put_asie(beacon, &length, ASIE_CAPABILITIES, &capabilities, sizeof capabilities);
    put_asie(beacon, &length, ASIE_VERSION, version_data, sizeof version_data);
    put_asie(beacon, &length, ASIE_DEVICE_INFORMATION, &device_cdid, sizeof device_cdid);
    put_asie(beacon, &length, ASIE_DEVICE_TYPE, &type, sizeof type);
    beacon[ie + 1] = (uint8_t)(length - ie - 2);
    return length;
}

/* Reads the device's lines of the control file. */
static void read_control(BOOL *in_range, BOOL *pin)
{
    char path[1024], line[64];
    *in_range = 1;
    *pin = 0;
    uwb_control_path(path, sizeof path);
    FILE *control = fopen(path, "r");
    if (control == NULL)
        return;
    while (fgets(line, sizeof line, control) != NULL) {
        line[strcspn(line, "\r\n")] = '\0';
        if (strcmp(line, "device out") == 0)
            *in_range = 0;
        else if (strcmp(line, "pin") == 0)
            *pin = 1;
    }
    fclose(control);
}

void uwb_remote_tick(BOOL plugged)
{
    BOOL in_range, pin;
    uwb_radio_id chid;
    uint8_t beacon[256];
    size_t beacon_length = 0;

    read_control(&in_range, &pin);
    BOOL host = plugged && uwb_pal_host(&chid);

    pthread_mutex_lock(&remote_lock);
    device.ticks++;
    device.pin = pin;
    if (!host || !in_range) {
        /* A PAL that is disabled, or a device that leaves, ends the link; an adapter that is
         * unplugged takes the host with it. */
        if (device.state == CONNECTED)
            link_down(plugged);
        device.state = IDLE;
        device.countdown = 0;
    } else if (!device.host || !device.in_range) {
        device.state = IDLE;
        device.countdown = ASK_DELAY_TICKS;
    }
    device.host = host;
    device.in_range = in_range;
    if (host)
        device.chid = chid;

    switch (device.state) {
    case IDLE:
    case ASKING:
        if (device.countdown > 0 && --device.countdown == 0)
            ask();
        break;
    case AUTHENTICATING: {
        uwb_radio_id ck = connection_key(&device.chid);
        if (uwb_pal_holds_key(&device_cdid, &ck))
            link_up();
        else if (--device.countdown == 0)
            authenticate();
        break;
    }
    case CONNECTED:
        device.counters.bulk_sent += 262144 / TICKS_PER_SECOND;
        device.counters.bulk_received += 1048576 / TICKS_PER_SECOND;
        device.counters.isoc_received += 196608 / TICKS_PER_SECOND;
        break;
    default:
        break;
    }

    if (plugged && in_range && device.ticks % TICKS_PER_SECOND == 0)
        beacon_length = build_beacon(beacon);
    uint32_t quality = link_quality();
    pthread_mutex_unlock(&remote_lock);

    if (beacon_length > 0)
        uwb_urc_beacon_received(beacon, (uint32_t)beacon_length, quality & 0xFF, (quality >> 8) & 0xFF, WIMEDIA_ADDRESS);
}

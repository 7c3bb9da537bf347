/* hid stand-in: the HID class GUID and the report calls of the admin driver. As in Windows, the
 * HidD_ calls are IOCTLs of the HID class driver sent to a handle CreateFile opened, so they reach
 * whatever stand-in device that handle belongs to; with no device there is no such handle. The
 * preparsed data of a collection is its collection descriptor, which for a stand-in device is the
 * HIDP_CAPS block that HidP_GetCaps returns. */
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

#ifndef TRUE
#define TRUE 1
#define FALSE 0
#endif

/* CTL_CODE(FILE_DEVICE_KEYBOARD, function, method, FILE_ANY_ACCESS) of hidclass.h */
#define IOCTL_HID_GET_COLLECTION_DESCRIPTOR 0x000B0193u
#define IOCTL_HID_SET_OUTPUT_REPORT 0x000B0195u
#define IOCTL_HID_GET_INPUT_REPORT 0x000B01A2u
#define IOCTL_HID_GET_COLLECTION_INFORMATION 0x000B01A8u

#define ERROR_SUCCESS 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87

#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA 0xC0110001u

typedef struct {
    uint16_t Usage, UsagePage;
    uint16_t InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
    uint16_t Reserved[17];
    uint16_t NumberLinkCollectionNodes;
    uint16_t NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
    uint16_t NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
    uint16_t NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
} HIDP_CAPS;

typedef struct {
    DWORD DescriptorSize;
    uint8_t Polled;
    uint8_t Reserved1[1];
    uint16_t VendorID, ProductID, VersionNumber;
} HID_COLLECTION_INFORMATION;

/* Preparsed data as handed out: its size first, then the collection descriptor. */
struct preparsed {
    DWORD size;
    uint8_t descriptor[];
};

static BOOL fail(DWORD error)
{
    errno = error;
    return FALSE;
}

/* {4D1E55B2-F16F-11CF-88CB-001111000030}, the device interface class of HID collections. */
EXPORT void WINAPI HidD_GetHidGuid(GUID *HidGuid)
{
    static const GUID hid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
    if (HidGuid != NULL)
        *HidGuid = hid;
}

EXPORT BOOL WINAPI HidD_GetPreparsedData(HANDLE HidDeviceObject, void **PreparsedData)
{
    HID_COLLECTION_INFORMATION info;
    DWORD returned = 0;
    DWORD error = winstub_device_ioctl(HidDeviceObject, IOCTL_HID_GET_COLLECTION_INFORMATION, NULL, 0, &info, sizeof(info), &returned);
    if (error != ERROR_SUCCESS)
        return fail(error);
    if (returned < sizeof(info))
        return fail(ERROR_INVALID_PARAMETER);

    struct preparsed *data = malloc(sizeof(*data) + info.DescriptorSize);
    if (data == NULL)
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    error = winstub_device_ioctl(HidDeviceObject, IOCTL_HID_GET_COLLECTION_DESCRIPTOR, NULL, 0, data->descriptor, info.DescriptorSize, &returned);
    if (error != ERROR_SUCCESS) {
        free(data);
        return fail(error);
    }
    data->size = returned;
    *PreparsedData = data;
    return TRUE;
}

EXPORT BOOL WINAPI HidD_FreePreparsedData(void *PreparsedData)
{
    if (PreparsedData == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    free(PreparsedData);
    return TRUE;
}

EXPORT int32_t WINAPI HidP_GetCaps(void *PreparsedData, HIDP_CAPS *Capabilities)
{
    const struct preparsed *data = PreparsedData;
    if (data == NULL || Capabilities == NULL || data->size < sizeof(HIDP_CAPS))
        return (int32_t)HIDP_STATUS_INVALID_PREPARSED_DATA;
    memcpy(Capabilities, data->descriptor, sizeof(HIDP_CAPS));
    return HIDP_STATUS_SUCCESS;
}

EXPORT BOOL WINAPI HidD_SetOutputReport(HANDLE HidDeviceObject, void *ReportBuffer, DWORD ReportBufferLength)
{
    DWORD returned = 0;
    DWORD error = winstub_device_ioctl(HidDeviceObject, IOCTL_HID_SET_OUTPUT_REPORT, ReportBuffer, ReportBufferLength, NULL, 0, &returned);
    return error == ERROR_SUCCESS ? TRUE : fail(error);
}

/* The first byte of the buffer names the report to read, as on Windows. */
EXPORT BOOL WINAPI HidD_GetInputReport(HANDLE HidDeviceObject, void *ReportBuffer, DWORD ReportBufferLength)
{
    DWORD returned = 0;
    DWORD error = winstub_device_ioctl(HidDeviceObject, IOCTL_HID_GET_INPUT_REPORT, ReportBuffer, ReportBufferLength,
                                       ReportBuffer, ReportBufferLength, &returned);
    return error == ERROR_SUCCESS ? TRUE : fail(error);
}

/* Stand-in for the flash memory of a Valdano radio chip and the boot protocol (IMP) its boot
 * code speaks over the passthrough (002 Flash/FlashHelper.cs): reads, writes and sector erases
 * of a 512 KB NOR flash laid out as the AL5300 boot ROM expects it (allocation table at 0, boot
 * manager table at 0x200, boot selector at 0x1000, firmware images, factory data at 0x7E000).
 * A write can only clear bits, as in NOR flash, so a write over data that was not erased first
 * reads back wrong. At power-up the chip runs the image the boot selector names when its header
 * and CRCs hold, and reports that image's version. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "uwb_device.h"

#define VALDANO_MAGIC_BOOT 0x7600C200u
#define FW_HEADER_MAGIC 0x03454200u
#define FW_HEADER_FLAGS_USE_CRC 0x0002
#define FW_HEADER_TYPE_ELF_IMAGE_2 6
#define BOOT_TABLE_ADDRESS 0x200
#define BOOT_SELECT_ADDRESS 0x1000
#define FIRST_IMAGE_ADDRESS 0x2000
#define SECOND_IMAGE_ADDRESS 0x42000
#define THIRD_IMAGE_ADDRESS 0x6A000
#define FACTORY_DATA_ADDRESS 0x7E000
#define IMAGE_MAXIMUM 0x40000
#define SECTOR_SIZE 4096
#define FACTORY_IMAGE_SIZE 1024

/* T_E_IMP_PROTO, PC_Boot, CauseCodes */
enum { PRO_BOOT = 1 };
enum { BOOT_WRITE_FLASH_REQ = 0x10, BOOT_READ_FLASH_REQ = 0x12, BOOT_READ_FLASH_CFM = 0x13, BOOT_ERASE_FLASH_REQ = 0x14 };
enum { CAUSE_SUCCESS = 0, CAUSE_INVALID_PARM = 1, CAUSE_INVALID_ACTION = 6 };

/* The passthrough packets and the flash tables, laid out as the marshaller lays out
 * FlashTypes.cs and BootStructs.cs (natural alignment). */
struct imp_header { uint8_t protocol, message; uint16_t data_length; uint8_t sequence, reserved_1; uint16_t reserved_2; };
struct imp_range { uint8_t context, reserved_1; uint16_t reserved_2; uint32_t offset, size; }; /* read/write flash request */
struct imp_erase { uint8_t context, reserved_1; uint16_t reserved_2; uint32_t sector; };
struct imp_confirm { uint8_t context, cause; uint16_t reserved; };
struct imp_read_confirm { uint8_t context, cause; uint16_t reserved; uint32_t size; };
struct image_header {
    uint32_t magic, rev, size, crc;
    uint16_t status, flags;
    uint8_t type, sequence;
    uint16_t reserved;
    char version[32];
    uint32_t header_crc, reserved_2;
};
struct boot_table { uint32_t version, first, second, third, selector_address, crc; };
struct factory_data {
    uint8_t mac[6];
    uint16_t version;
    uint8_t channel_map[16];
    uint16_t vid, pid, second_pid, third_pid;
    uint32_t mac_version;
    uint8_t rfic_version, bb_version, product_name[26], board_revision, reserved_1[3], serial[26], reserved_2[30];
    uint32_t crc;
};

_Static_assert(sizeof(struct imp_header) == 8 && sizeof(struct imp_range) == 12 && sizeof(struct imp_erase) == 8, "IMP");
_Static_assert(sizeof(struct image_header) == 64, "firmware_image_header_t");
_Static_assert(sizeof(struct boot_table) == 24, "boot_manager_table_t");
_Static_assert(sizeof(struct factory_data) == 128, "factory_data_t");

/* The CRC-32 of the images and tables (002 Flash/CRC.cs): reflected 0xEDB88320. */
uint32_t uwb_crc32(const void *data, size_t length)
{
    const uint8_t *bytes = data;
    uint32_t crc = 0xFFFFFFFFu;
    for (size_t i = 0; i < length; i++) {
        crc ^= bytes[i];
        for (int k = 0; k < 8; k++)
            crc = (crc & 1) ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
    }
    return crc ^ 0xFFFFFFFFu;
}

void uwb_flash_format(struct uwb_flash *flash, const uint8_t mac[6], uint16_t vid, uint16_t pid, const char *product,
                      const struct uwb_firmware_version *firmware)
{
    memset(flash->memory, 0xFF, sizeof flash->memory);
    flash->factory_firmware = *firmware;

    uint32_t rom[2] = { VALDANO_MAGIC_BOOT, 1 };
    memcpy(flash->memory, rom, sizeof rom);

    struct boot_table table = { 2, FIRST_IMAGE_ADDRESS, SECOND_IMAGE_ADDRESS, THIRD_IMAGE_ADDRESS, BOOT_SELECT_ADDRESS, 0 };
    table.crc = uwb_crc32(&table, offsetof(struct boot_table, crc));
    memcpy(flash->memory + BOOT_TABLE_ADDRESS, &table, sizeof table);
    memset(flash->memory + BOOT_SELECT_ADDRESS, 0, sizeof(uint32_t)); /* boot the first image */

    /* the factory image: an ELF file of the chip's firmware */
    uint8_t *image = flash->memory + FIRST_IMAGE_ADDRESS + sizeof(struct image_header);
    for (int i = 0; i < FACTORY_IMAGE_SIZE; i++)
        image[i] = (uint8_t)(i * 7);
    memcpy(image, "\x7F" "ELF", 4);
    struct image_header header = { FW_HEADER_MAGIC, 1, FACTORY_IMAGE_SIZE, uwb_crc32(image, FACTORY_IMAGE_SIZE), 1,
                                   FW_HEADER_FLAGS_USE_CRC, FW_HEADER_TYPE_ELF_IMAGE_2, 1, 0, "", 0, 0 };
    snprintf(header.version, sizeof header.version, "%s", firmware->text);
    header.header_crc = uwb_crc32(&header, offsetof(struct image_header, header_crc));
    memcpy(flash->memory + FIRST_IMAGE_ADDRESS, &header, sizeof header);

    struct factory_data factory;
    memset(&factory, 0, sizeof factory);
    memcpy(factory.mac, mac, sizeof factory.mac);
    factory.version = 2;
    memset(factory.channel_map, 0xFF, sizeof factory.channel_map);
    factory.vid = vid;
    factory.pid = factory.second_pid = factory.third_pid = pid;
    factory.product_name[0] = (uint8_t)snprintf((char *)factory.product_name + 1, sizeof factory.product_name - 1, "%s", product);
    factory.crc = uwb_crc32(&factory, offsetof(struct factory_data, crc));
    memcpy(flash->memory + FACTORY_DATA_ADDRESS, &factory, sizeof factory);
}

BOOL uwb_flash_boot(const struct uwb_flash *flash, struct uwb_firmware_version *running)
{
    struct boot_table table;
    memcpy(&table, flash->memory + BOOT_TABLE_ADDRESS, sizeof table);
    if (table.crc != uwb_crc32(&table, offsetof(struct boot_table, crc)) || table.selector_address > UWB_FLASH_SIZE - 4)
        return 0;
    uint8_t selector = flash->memory[table.selector_address];
    uint32_t address = selector == 0x00 ? table.first : selector == 0x01 ? table.second : selector == 0xFF ? table.third : 0;
    struct image_header header;
    if (address == 0 || address > UWB_FLASH_SIZE - sizeof header)
        return 0;
    memcpy(&header, flash->memory + address, sizeof header);
    if (header.magic != FW_HEADER_MAGIC || header.header_crc != uwb_crc32(&header, offsetof(struct image_header, header_crc)) ||
        header.size > IMAGE_MAXIMUM || address + sizeof header + header.size > UWB_FLASH_SIZE ||
        ((header.flags & FW_HEADER_FLAGS_USE_CRC) && header.crc != uwb_crc32(flash->memory + address + sizeof header, header.size)))
        return 0;

    /* The image names its version; the number in it is its revision (SVN). */
    *running = flash->factory_firmware;
    memcpy(running->text, header.version, sizeof running->text);
    running->text[sizeof running->text - 1] = '\0';
    const char *digits = strpbrk(running->text, "0123456789");
    if (digits != NULL) {
        unsigned long revision = strtoul(digits, NULL, 10);
        if (revision <= 0xFFFF)
            running->revision = (uint16_t)revision;
    }
    return 1;
}

uint8_t uwb_flash_boot_select(const struct uwb_flash *flash)
{
    return flash->memory[BOOT_SELECT_ADDRESS];
}

size_t uwb_flash_request(struct uwb_flash *flash, const uint8_t *packet, size_t length, uint8_t *answer, size_t capacity)
{
    struct imp_header header;
    if (length < sizeof header || capacity < sizeof header + sizeof(struct imp_read_confirm))
        return 0;
    memcpy(&header, packet, sizeof header);
    const uint8_t *data = packet + sizeof header;
    size_t data_length = length - sizeof header < header.data_length ? length - sizeof header : header.data_length;

    struct imp_header reply = { PRO_BOOT, (uint8_t)(header.message + 1), sizeof(struct imp_confirm), header.sequence, 0, 0 };
    struct imp_confirm confirm = { 0, CAUSE_INVALID_ACTION, 0 };
    if (header.protocol == PRO_BOOT && header.message == BOOT_READ_FLASH_REQ && data_length >= sizeof(struct imp_range)) {
        struct imp_range request;
        memcpy(&request, data, sizeof request);
        struct imp_read_confirm read = { request.context, CAUSE_INVALID_PARM, 0, 0 };
        size_t room = capacity - sizeof reply - sizeof read;
        if (request.offset <= UWB_FLASH_SIZE && request.size <= UWB_FLASH_SIZE - request.offset) {
            read.cause = CAUSE_SUCCESS;
            read.size = request.size < room ? request.size : (uint32_t)room;
            memcpy(answer + sizeof reply + sizeof read, flash->memory + request.offset, read.size);
        }
        reply.message = BOOT_READ_FLASH_CFM;
        reply.data_length = (uint16_t)(sizeof read + read.size);
        memcpy(answer, &reply, sizeof reply);
        memcpy(answer + sizeof reply, &read, sizeof read);
        return sizeof reply + sizeof read + read.size;
    }
    if (header.protocol == PRO_BOOT && header.message == BOOT_WRITE_FLASH_REQ && data_length >= sizeof(struct imp_range)) {
        struct imp_range request;
        memcpy(&request, data, sizeof request);
        confirm.context = request.context;
        confirm.cause = CAUSE_INVALID_PARM;
        if (request.size <= data_length - sizeof request && request.offset <= UWB_FLASH_SIZE &&
            request.size <= UWB_FLASH_SIZE - request.offset) {
            for (uint32_t i = 0; i < request.size; i++)
                flash->memory[request.offset + i] &= data[sizeof request + i];
            confirm.cause = CAUSE_SUCCESS;
        }
    } else if (header.protocol == PRO_BOOT && header.message == BOOT_ERASE_FLASH_REQ && data_length >= sizeof(struct imp_erase)) {
        struct imp_erase request;
        memcpy(&request, data, sizeof request);
        confirm.context = request.context;
        confirm.cause = CAUSE_INVALID_PARM;
        if (request.sector < UWB_FLASH_SIZE / SECTOR_SIZE) {
            memset(flash->memory + request.sector * SECTOR_SIZE, 0xFF, SECTOR_SIZE);
            confirm.cause = CAUSE_SUCCESS;
        }
    }
    memcpy(answer, &reply, sizeof reply);
    memcpy(answer + sizeof reply, &confirm, sizeof confirm);
    return sizeof reply + sizeof confirm;
}

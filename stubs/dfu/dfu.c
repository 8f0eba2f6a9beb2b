/*
 * Stand-in for the COMBO sensor in DFU mode (a device, not a real driver): the DFU_* calls that
 * Calibration_Lib's DFU_API imports. The device's flash is the file named by $DFU_FLASH_IMAGE,
 * whose first byte is at address 0x08000000; without that file no device is present. Block 0
 * downloads are DfuSe commands (0x21 + address: set the address pointer; empty: leave DFU mode);
 * uploads of block n >= 2 read from the address pointer + (n - 2) * length. What the device is asked
 * is appended to "$DFU_FLASH_IMAGE.log".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FLASH_BASE 0x08000000u

typedef struct {
    uint32_t address;
} dfu_device;

static void note(const char *format, uint32_t value)
{
    char path[4096];
    FILE *f;
    snprintf(path, sizeof path, "%s.log", getenv("DFU_FLASH_IMAGE"));
    f = fopen(path, "a");
    if (f) {
        fprintf(f, format, value);
        fputc('\n', f);
        fclose(f);
    }
}

int DFU_Open(dfu_device **handle)
{
    const char *image = getenv("DFU_FLASH_IMAGE");
    FILE *f = image ? fopen(image, "rb") : NULL;
    *handle = NULL;
    if (!f)
        return 1;
    fclose(f);
    *handle = calloc(1, sizeof(dfu_device));
    (*handle)->address = FLASH_BASE;
    note("OPEN", 0);
    return 0;
}

int DFU_Download(dfu_device *dev, uint16_t block, const uint8_t *data, uint32_t length)
{
    if (!dev || block != 0)
        return 1;
    if (length == 0) {
        note("LEAVE", 0);
        return 0;
    }
    if (length == 5 && data[0] == 0x21) {
        dev->address = data[1] | data[2] << 8 | data[3] << 16 | (uint32_t)data[4] << 24;
        note("SET_ADDRESS %08X", dev->address);
        return 0;
    }
    return 1;
}

int DFU_Upload(dfu_device *dev, uint16_t block, uint8_t *data, uint32_t length)
{
    FILE *f;
    long at;
    size_t got = 0;
    if (!dev || block < 2 || dev->address < FLASH_BASE)
        return 1;
    at = (long)(dev->address - FLASH_BASE) + (long)(block - 2) * length;
    memset(data, 0xFF, length);
    f = fopen(getenv("DFU_FLASH_IMAGE"), "rb");
    if (!f)
        return 1;
    if (fseek(f, at, SEEK_SET) == 0)
        got = fread(data, 1, length, f);
    fclose(f);
    (void)got;
    note("UPLOAD %u", block);
    return 0;
}

int DFU_Close(dfu_device *dev)
{
    free(dev);
    note("CLOSE", 0);
    return 0;
}

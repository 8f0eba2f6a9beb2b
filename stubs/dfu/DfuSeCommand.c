/*
 * Stand-in for ST's DfuSeCommand.exe (not the real program): "DfuSeCommand -c -d --v --fn FILE"
 * writes FILE into the flash image of the DFU device stand-in ($DFU_FLASH_IMAGE, address
 * 0x08000000 at its first byte). A DfuSe file (.dfu) is written element by element at each
 * element's address; any other file is written whole at 0x08000000. Exit code 0 on success.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FLASH_BASE 0x08000000u

static uint32_t le32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

static int put(FILE *flash, uint32_t address, const uint8_t *data, uint32_t size)
{
    if (address < FLASH_BASE || fseek(flash, (long)(address - FLASH_BASE), SEEK_SET) != 0)
        return 0;
    return fwrite(data, 1, size, flash) == size;
}

int main(int argc, char **argv)
{
    const char *file = NULL, *image = getenv("DFU_FLASH_IMAGE");
    FILE *in, *flash;
    uint8_t *data;
    long size;
    int ok = 1;
    for (int i = 1; i + 1 < argc; i++)
        if (strcmp(argv[i], "--fn") == 0)
            file = argv[i + 1];
    if (!file || !image || !(flash = fopen(image, "r+b"))) {
        fprintf(stderr, "DfuSeCommand: no file (--fn) or no DFU device\n");
        return 1;
    }
    if (!(in = fopen(file, "rb"))) {
        fprintf(stderr, "DfuSeCommand: cannot read %s\n", file);
        fclose(flash);
        return 1;
    }
    fseek(in, 0, SEEK_END);
    size = ftell(in);
    fseek(in, 0, SEEK_SET);
    data = malloc(size ? size : 1);
    ok = fread(data, 1, size, in) == (size_t)size;
    fclose(in);
    if (ok && size >= 11 && memcmp(data, "DfuSe", 5) == 0) {
        /* prefix (11 bytes), then per target: "Target", 268 bytes of header, element count, elements */
        long at = 11;
        for (int t = 0; ok && t < data[10] && at + 274 <= size; t++) {
            uint32_t elements = le32(data + at + 270);
            at += 274;
            for (uint32_t e = 0; ok && e < elements && at + 8 <= size; e++) {
                uint32_t address = le32(data + at), length = le32(data + at + 4);
                ok = at + 8 + (long)length <= size && put(flash, address, data + at + 8, length);
                at += 8 + length;
            }
        }
    } else if (ok) {
        ok = put(flash, FLASH_BASE, data, (uint32_t)size);
    }
    free(data);
    fclose(flash);
    printf(ok ? "Upgrade successful\n" : "Upgrade failed\n");
    return ok ? 0 : 1;
}

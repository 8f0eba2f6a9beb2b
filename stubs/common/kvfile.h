/*
 * Shared by the native stand-ins (not part of any real library): small "key=value" text files kept
 * beside the loaded library, named after it (for libX.so: libX.so.package, libX.so.state, ...).
 */
#ifndef KVFILE_H
#define KVFILE_H

#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Path of the file "<this library's path>.<suffix>". */
static void kv_path(char *out, size_t size, const char *suffix)
{
    Dl_info info;
    dladdr((void *)kv_path, &info);
    snprintf(out, size, "%s.%s", info.dli_fname, suffix);
}

/* Reads key's value into out; returns 1 when found. */
static int kv_get(const char *suffix, const char *key, char *out, size_t size)
{
    char path[4096], line[1024];
    size_t n = strlen(key);
    int found = 0;
    FILE *f;
    kv_path(path, sizeof path, suffix);
    f = fopen(path, "r");
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        if (strncmp(line, key, n) == 0 && line[n] == '=') {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(out, size, "%s", line + n + 1);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

/* Sets key to value, keeping the file's other lines. */
static int kv_set(const char *suffix, const char *key, const char *value)
{
    char path[4096], line[1024], *text = NULL;
    size_t n = strlen(key), len = 0;
    FILE *f, *out;
    kv_path(path, sizeof path, suffix);
    out = open_memstream(&text, &len);
    f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f))
        if (!(strncmp(line, key, n) == 0 && line[n] == '='))
            fputs(line, out);
    if (f)
        fclose(f);
    fprintf(out, "%s=%s\n", key, value);
    fclose(out);
    f = fopen(path, "w");
    if (f) {
        fputs(text, f);
        fclose(f);
    }
    free(text);
    return f != NULL;
}

/* "a.b.c.d" into four ints; returns 1 when all four were read. */
static int kv_version(const char *text, int v[4])
{
    return sscanf(text, "%d.%d.%d.%d", &v[0], &v[1], &v[2], &v[3]) == 4;
}

#endif

/*
 * Stand-in for the Windows kernel32.dll on Linux (not the real library).
 * Serves the kernel32 calls that the project's C# code imports:
 *  - LoadLibrary / GetProcAddress / FreeLibrary over dlopen / dlsym / dlclose;
 *  - GetPrivateProfileString / WritePrivateProfileString on real INI files;
 *  - AllocConsole / AttachConsole / FreeConsole / SetThreadExecutionState as plain successes.
 * Mono maps "kernel32.dll" to the process itself, so this library is loaded with LD_PRELOAD;
 * "kernel32" alone is found as libkernel32.so on LD_LIBRARY_PATH.
 */
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* A Windows path with '/' for '\\' (the caller frees it). */
static char *unix_path(const char *path)
{
    char *name = strdup(path);
    for (char *c = name; *c; c++)
        if (*c == '\\')
            *c = '/';
    return name;
}

void *LoadLibrary(const char *path)
{
    char *name;
    void *lib;
    if (!path) {
        errno = EINVAL;
        return NULL;
    }
    name = unix_path(path);
    lib = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    free(name);
    if (!lib)
        errno = ENOENT;
    return lib;
}

void *GetProcAddress(void *lib, const char *name)
{
    void *proc = lib && name ? dlsym(lib, name) : NULL;
    if (!proc)
        errno = ENOENT;
    return proc;
}

int FreeLibrary(void *lib)
{
    return lib && dlclose(lib) == 0;
}

int AllocConsole(void) { return 1; }
int AttachConsole(int32_t process) { (void)process; return 1; }
int FreeConsole(void) { return 1; }
uint32_t SetThreadExecutionState(uint32_t flags) { return flags ? 0x80000000u : 0; }

/* ---- INI files ---- */

static char *read_file(const char *path)
{
    char *name = unix_path(path);
    FILE *f = fopen(name, "rb");
    long n;
    char *text;
    free(name);
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = calloc(1, (size_t)n + 1);
    if (fread(text, 1, (size_t)n, f) != (size_t)n)
        n = 0;
    text[n] = 0;
    fclose(f);
    return text;
}

static const char *trim(const char *s, const char *end, size_t *len)
{
    while (s < end && isspace((unsigned char)*s))
        s++;
    while (end > s && isspace((unsigned char)end[-1]))
        end--;
    *len = (size_t)(end - s);
    return s;
}

static int same(const char *s, size_t len, const char *name)
{
    return strlen(name) == len && strncasecmp(s, name, len) == 0;
}

/* Walks the lines of an INI text. For each line sets its section ("" before any) and,
 * for "key=value" lines, key and value; returns the next line's start or NULL at the end. */
struct ini_line {
    const char *start, *end;
    const char *section, *key, *value;
    size_t section_len, key_len, value_len;
};

static const char *next_line(const char *p, struct ini_line *l)
{
    const char *eol, *eq;
    size_t n;
    if (!*p)
        return NULL;
    eol = strchr(p, '\n');
    if (!eol)
        eol = p + strlen(p);
    l->start = p;
    l->end = *eol ? eol + 1 : eol;
    l->key = NULL;
    p = trim(p, eol, &n);
    if (n && *p == '[') {
        const char *close = memchr(p, ']', n);
        if (close)
            l->section = trim(p + 1, close, &l->section_len);
    } else if (n && *p != ';' && *p != '#' && (eq = memchr(p, '=', n))) {
        l->key = trim(p, eq, &l->key_len);
        l->value = trim(eq + 1, p + n, &l->value_len);
    }
    return l->end;
}

uint32_t GetPrivateProfileString(const char *section, const char *key, const char *def,
                                 char *out, uint32_t size, const char *path)
{
    char *text = path ? read_file(path) : NULL;
    const char *found = def ? def : "";
    size_t found_len = strlen(found);
    struct ini_line l = {0};
    l.section = "";
    for (const char *p = text; p && (p = next_line(p, &l));) {
        if (l.key && section && key && same(l.section, l.section_len, section) &&
            same(l.key, l.key_len, key)) {
            found = l.value;
            found_len = l.value_len;
            break;
        }
    }
    if (!out || size == 0) {
        free(text);
        return 0;
    }
    if (found_len > size - 1)
        found_len = size - 1;
    memcpy(out, found, found_len);
    out[found_len] = 0;
    free(text);
    return (uint32_t)found_len;
}

int64_t WritePrivateProfileString(const char *section, const char *key, const char *value,
                                  const char *path)
{
    char *text;
    const char *p, *sec_start = NULL, *sec_end = NULL, *cut_from, *cut_to;
    FILE *f;
    struct ini_line l = {0};
    if (!section || !path)
        return 0;
    text = read_file(path);
    if (!text)
        text = calloc(1, 1);
    cut_from = cut_to = text + strlen(text);
    l.section = "";
    for (p = text; (p = next_line(p, &l));) {
        int header = l.start[strspn(l.start, " \t")] == '[';
        if (header && sec_start && !sec_end)
            sec_end = l.start;
        if (header && !sec_start && same(l.section, l.section_len, section))
            sec_start = l.start;
        if (!header && sec_start && !sec_end && l.key && same(l.key, l.key_len, key))
            cut_from = l.start, cut_to = l.end;
    }
    if (sec_start && !sec_end)
        sec_end = text + strlen(text);
    if (sec_start && cut_from == cut_to)
        cut_from = cut_to = sec_end;
    p = unix_path(path);
    f = fopen(p, "wb");
    free((char *)p);
    if (!f) {
        free(text);
        return 0;
    }
    fwrite(text, 1, (size_t)(cut_from - text), f);
    if (cut_from > text && cut_from[-1] != '\n')
        fputc('\n', f);
    if (!sec_start)
        fprintf(f, "[%s]\n", section);
    fprintf(f, "%s=%s\n", key, value);
    fputs(cut_to, f);
    fclose(f);
    free(text);
    return 1;
}

/*
 * Stand-in for a native firmware-install library (not a real one): the ZALRARIO_* exports that
 * IXVEVO's FirmwareC calls. The packaged firmware is described by "<library>.package" beside it
 * (name=, version=a.b.c.d, date=yyyy-mm-dd, interface=1|2, default 2, and fail=MESSAGE to make every
 * call fail); the installed version is kept in "<library>.installed", a staged one in
 * "<library>.staged": version.<instance id>= for the device instance that ZALRARIO_SetInstID named
 * (one per monitor), else the shared version=. Install copies the packaged version to the installed
 * one when it is newer, or always when forced.
 * As a turn-on library, ZALRARIO_WakeUpComponents records awake=0|1 in "<library>.turnon".
 */
#include <stdint.h>
#include "../common/kvfile.h"

enum { SUCCESS = 0, PACKAGED_FIRMWARE_MISSING = 6, FAILED = 7, NOT_FOUND = 10 };

#pragma pack(push, 1)
typedef struct {
    size_t size;
    uint16_t name[256];
    int32_t result;
    int32_t version[4];
    int32_t date[3];
    uint16_t errMsg[1024];
    int32_t bForce; /* interface version 2 only */
} ZALRARIO_FIRMWARE_INFO;
#pragma pack(pop)

static void set_text(uint16_t *out, size_t size, const char *text)
{
    size_t i;
    for (i = 0; i + 1 < size && text[i]; i++)
        out[i] = (unsigned char)text[i];
    out[i] = 0;
}

static int fail(ZALRARIO_FIRMWARE_INFO *fi)
{
    char msg[512];
    if (!kv_get("package", "fail", msg, sizeof msg))
        return 0;
    fi->result = FAILED;
    set_text(fi->errMsg, 1024, msg);
    return 1;
}

/* Fills name, date and version from the package file; 0 when it is missing or malformed. */
static int packaged(ZALRARIO_FIRMWARE_INFO *fi)
{
    char text[256];
    if (!kv_get("package", "version", text, sizeof text) || !kv_version(text, fi->version)) {
        fi->result = PACKAGED_FIRMWARE_MISSING;
        set_text(fi->errMsg, 1024, "packaged firmware missing");
        return 0;
    }
    if (kv_get("package", "name", text, sizeof text))
        set_text(fi->name, 256, text);
    if (kv_get("package", "date", text, sizeof text))
        sscanf(text, "%d-%d-%d", &fi->date[0], &fi->date[1], &fi->date[2]);
    fi->result = SUCCESS;
    return 1;
}

static char inst_id[256];

/* The key of the device instance's version in a state file. */
static const char *version_key(void)
{
    static char key[300];
    snprintf(key, sizeof key, *inst_id ? "version.%s" : "version", inst_id);
    return key;
}

static int installed(ZALRARIO_FIRMWARE_INFO *fi, const char *which)
{
    char text[256];
    int v[4];
    if (!(kv_get(which, version_key(), text, sizeof text) || kv_get(which, "version", text, sizeof text)) ||
        !kv_version(text, v))
        return 0;
    memcpy(fi->version, v, sizeof v);
    return 1;
}

static int compare(const int a[4], const int b[4])
{
    for (int i = 0; i < 4; i++)
        if (a[i] != b[i])
            return a[i] < b[i] ? -1 : 1;
    return 0;
}

int ZALRARIO_InterfaceVersion(void)
{
    char text[16];
    return kv_get("package", "interface", text, sizeof text) ? atoi(text) : 2;
}

int ZALRARIO_SetInstID(const char *id)
{
    snprintf(inst_id, sizeof inst_id, "%s", id ? id : "");
    return 0;
}

int ZALRARIO_Initialize(void **handle)
{
    static int instance;
    *handle = &instance;
    return 0;
}

void ZALRARIO_Finalize(void *handle) { (void)handle; }

void ZALRARIO_GetPackagedFirmwareInfo(ZALRARIO_FIRMWARE_INFO *fi)
{
    if (!fail(fi))
        packaged(fi);
}

void ZALRARIO_GetInstalledFirmwareInfo(ZALRARIO_FIRMWARE_INFO *fi)
{
    if (fail(fi) || !packaged(fi))
        return;
    if (!installed(fi, "installed")) {
        memset(fi->version, 0, sizeof fi->version);
        fi->result = NOT_FOUND;
        set_text(fi->errMsg, 1024, "nothing installed");
    }
}

/* Writes the packaged version to the file of `which` when forced or newer; fi gets that version. */
static void put(ZALRARIO_FIRMWARE_INFO *fi, const char *which)
{
    ZALRARIO_FIRMWARE_INFO current;
    int force = fi->size >= sizeof(ZALRARIO_FIRMWARE_INFO) && fi->bForce;
    char text[64];
    if (fail(fi) || !packaged(fi))
        return;
    if (!force && installed(&current, which) && compare(current.version, fi->version) >= 0) {
        memcpy(fi->version, current.version, sizeof fi->version);
        return;
    }
    snprintf(text, sizeof text, "%d.%d.%d.%d", fi->version[0], fi->version[1], fi->version[2], fi->version[3]);
    if (!kv_set(which, version_key(), text)) {
        fi->result = FAILED;
        set_text(fi->errMsg, 1024, "cannot write the installed firmware");
    }
}

void ZALRARIO_Install(ZALRARIO_FIRMWARE_INFO *fi) { put(fi, "installed"); }

void ZALRARIO_Stage(ZALRARIO_FIRMWARE_INFO *fi) { put(fi, "staged"); }

int ZALRARIO_WakeUpComponents(int enable) { return kv_set("turnon", "awake", enable ? "1" : "0") ? 0 : FAILED; }

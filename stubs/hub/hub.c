/*
 * Stand-in for the monitors' hub device library (not a real one): the GL_* exports that
 * NORSAVEX's HubControl calls. "<library>.conf" beside it lays out the monitors: monitors=N, and
 * for each monitor k: mon<k>.serial=, mon<k>.model=, mon<k>.combination= (hardware combination id),
 * mon<k>.package= (its package version at start); also libversion= (default 8) and hostbridge=1
 * when a host bridge holds the hub. What the library is told is kept in "<library>.state": each
 * monitor's package version and install schedule, which hub is selected and which is master.
 * GL_SetParameter selects the monitor (by its hub token) that the next calls address.
 */
#include <stdint.h>
#include "../common/kvfile.h"

#pragma pack(push, 1)
typedef struct { uint32_t hubID, portPath; } GL_HubToken;
typedef struct { uint32_t count; GL_HubToken tokens[16]; } GL_HubTokens;
typedef struct { GL_HubToken hubToken; } GL_PARAMETER;
typedef struct { int32_t major, minor, build, revision; } ZALRARIO_FIRMWARE_VERSION;
typedef struct { char value[256]; } InstID;
typedef struct { uint16_t value[256]; } WideText;
#pragma pack(pop)

enum { ERR_NOT_INITIALIZED = 1, ERR_NO_DEVICE = 2, ERR_BAD_PARAMETER = 3 };

static int conf_int(const char *key, int fallback)
{
    char text[64];
    return kv_get("conf", key, text, sizeof text) ? (int)strtol(text, NULL, 0) : fallback;
}

static int state_int(const char *key, int fallback)
{
    char text[64];
    return kv_get("state", key, text, sizeof text) ? (int)strtol(text, NULL, 0) : fallback;
}

static int set_state_int(const char *key, int value)
{
    char text[32];
    snprintf(text, sizeof text, "%d", value);
    return kv_set("state", key, text) ? 0 : ERR_BAD_PARAMETER;
}

static int monitors(void) { return conf_int("monitors", 1); }

/* The selected monitor's key: mon<k>.<name> */
static void key_of(char *out, size_t size, const char *name)
{
    snprintf(out, size, "mon%d.%s", state_int("selected", 0), name);
}

static int ready(void) { return state_int("attached", 0) ? 0 : ERR_NOT_INITIALIZED; }

static void wide(WideText *out, const char *text)
{
    size_t i;
    for (i = 0; i < 255 && text[i]; i++)
        out->value[i] = (unsigned char)text[i];
    out->value[i] = 0;
}

int GL_LibVersion(void) { return conf_int("libversion", 8); }

int GL_Initialize(void) { return set_state_int("initialized", 1); }

int GL_AttachDevice(void)
{
    if (!state_int("initialized", 0))
        return ERR_NOT_INITIALIZED;
    return monitors() > 0 ? set_state_int("attached", 1) : ERR_NO_DEVICE;
}

int GL_Finalize(void) { return set_state_int("attached", 0); }

int GL_Clean(void)
{
    set_state_int("attached", 0);
    return set_state_int("initialized", 0);
}

int GL_CheckHBExist(void) { return conf_int("hostbridge", 0) ? 1 : 0; }

int GL_QueryHubToken(GL_HubTokens *tokens)
{
    int n = monitors();
    if (n > 16)
        n = 16;
    memset(tokens, 0, sizeof *tokens);
    tokens->count = (uint32_t)(n < 0 ? 0 : n);
    for (int k = 0; k < n; k++) {
        tokens->tokens[k].hubID = (uint32_t)k + 1;
        tokens->tokens[k].portPath = 0x100u + (uint32_t)k;
    }
    return 0;
}

int GL_SetParameter(GL_PARAMETER parameter)
{
    int k = (int)parameter.hubToken.hubID - 1;
    if (k < 0 || k >= monitors())
        return ERR_BAD_PARAMETER;
    return set_state_int("selected", k);
}

int GL_GetCombinationID(int *id)
{
    char key[64];
    if (ready())
        return ready();
    key_of(key, sizeof key, "combination");
    *id = conf_int(key, 0);
    return 0;
}

static int text_of(const char *name, WideText *out)
{
    char key[64], text[256];
    if (ready())
        return ready();
    key_of(key, sizeof key, name);
    if (!kv_get("conf", key, text, sizeof text))
        return ERR_NO_DEVICE;
    wide(out, text);
    return 0;
}

int GL_GetSerialNumber(WideText *serial) { return text_of("serial", serial); }

int GL_GetModelName(WideText *model) { return text_of("model", model); }

int GL_GetPackageVersion(ZALRARIO_FIRMWARE_VERSION *version)
{
    char key[64], text[64] = "0.0.0.0";
    int v[4] = {0};
    if (ready())
        return ready();
    key_of(key, sizeof key, "package");
    if (!kv_get("state", key, text, sizeof text))
        kv_get("conf", key, text, sizeof text);
    kv_version(text, v);
    version->major = v[0], version->minor = v[1], version->build = v[2], version->revision = v[3];
    return 0;
}

int GL_SetPackageVersion(ZALRARIO_FIRMWARE_VERSION version)
{
    char key[64], text[64];
    if (ready())
        return ready();
    key_of(key, sizeof key, "package");
    snprintf(text, sizeof text, "%d.%d.%d.%d", version.major, version.minor, version.build, version.revision);
    return kv_set("state", key, text) ? 0 : ERR_BAD_PARAMETER;
}

int GL_SetScheduleConfig(int update_minutes, int detect_minutes, ZALRARIO_FIRMWARE_VERSION version)
{
    char key[64], text[96];
    if (ready())
        return ready();
    if (update_minutes < 0 || update_minutes > 1440 || detect_minutes < 0 || detect_minutes > 60)
        return ERR_BAD_PARAMETER;
    key_of(key, sizeof key, "schedule");
    snprintf(text, sizeof text, "%d,%d,%d.%d.%d.%d", update_minutes, detect_minutes, version.major, version.minor,
             version.build, version.revision);
    return kv_set("state", key, text) ? 0 : ERR_BAD_PARAMETER;
}

int GL_SwitchHubToMaster(void) { return ready() ? ready() : set_state_int("master", state_int("selected", 0)); }

int GL_SwitchDownPortToMasterHub(void) { return ready() ? ready() : set_state_int("downport", state_int("selected", 0)); }

int GL_GetInstID(GL_HubToken token, uint32_t port, InstID *id)
{
    char key[64], serial[128] = "";
    int k = (int)token.hubID - 1;
    if (ready())
        return ready();
    if (k < 0 || k >= monitors())
        return ERR_BAD_PARAMETER;
    snprintf(key, sizeof key, "mon%d.serial", k);
    kv_get("conf", key, serial, sizeof serial);
    snprintf(id->value, sizeof id->value, "USB\\VID_03F0&PID_%04X\\%s&%X", 0x1000 + k, serial, port);
    return 0;
}

/*
 * Stand-in for a device's native library (not a real one): the ZALRARIO_* exports that IXVEVO's
 * DeviceC calls. The device is "<library>.state" beside the library (key=value lines): serial=
 * (10 characters), mac=(12 hex digits), capacity= (the "success" field of the update capacity,
 * default 1), and what the library is told: package=, chassis=, sensitivity=, deviceid=, resets=.
 * GetPackageVersion answers NOT_FOUND (10) while no package version has been set. Built a second
 * time with NO_SET_DEVICE_ID, as a library that lacks the optional ZALRARIO_SetDeviceID.
 */
#include <stdint.h>
#include "../common/kvfile.h"

enum { NOT_FOUND = 10 };

#pragma pack(push, 1)
typedef struct { size_t size; int32_t major, minor, build, revision; } ZALRARIO_PACKAGE_VERSION;
typedef struct { size_t size; int32_t success, errnumber, reserve1, reserve2; } ZALRARIO_UPDATE_CAPACITY;
typedef struct { size_t size; int32_t vid, pid; char uid[64]; } ZALRARIO_DEVICEID;
typedef struct { size_t size; int32_t SN_H, SN_M, SN_L; } ZALRARIO_SERIAL_NUMBER;
typedef struct { size_t size; int32_t powersensitivity; } ZALRARIO_POWER_SENSITIVITY;
typedef struct { size_t size; int32_t chassistype; } ZALRARIO_CHASSIS_TYPE;
#pragma pack(pop)

static int get_int(const char *key, int fallback)
{
    char text[64];
    return kv_get("state", key, text, sizeof text) ? atoi(text) : fallback;
}

static int set_int(const char *key, int value)
{
    char text[32];
    snprintf(text, sizeof text, "%d", value);
    return kv_set("state", key, text) ? 0 : 1;
}

int ZALRARIO_InterfaceVersion(void) { return 1; }

int ZALRARIO_DeviceReset(void) { return set_int("resets", get_int("resets", 0) + 1); }

int ZALRARIO_GetPackageVersion(ZALRARIO_PACKAGE_VERSION *pv)
{
    char text[64];
    int v[4];
    if (!kv_get("state", "package", text, sizeof text) || !kv_version(text, v))
        return NOT_FOUND;
    pv->major = v[0], pv->minor = v[1], pv->build = v[2], pv->revision = v[3];
    return 0;
}

int ZALRARIO_SetPackageVersion(ZALRARIO_PACKAGE_VERSION *pv)
{
    char text[64];
    snprintf(text, sizeof text, "%d.%d.%d.%d", pv->major, pv->minor, pv->build, pv->revision);
    return kv_set("state", "package", text) ? 0 : 1;
}

int ZALRARIO_CheckUpdateCapacity(ZALRARIO_UPDATE_CAPACITY *uc)
{
    uc->success = get_int("capacity", 1);
    uc->errnumber = uc->success ? 0 : 1;
    return uc->success ? 0 : 1;
}

#ifndef NO_SET_DEVICE_ID
int ZALRARIO_SetDeviceID(ZALRARIO_DEVICEID *id)
{
    char text[128];
    snprintf(text, sizeof text, "%04X:%04X:%.64s", id->vid, id->pid, id->uid);
    return kv_set("state", "deviceid", text) ? 0 : 1;
}
#endif

int ZALRARIO_GetSerialNumber(ZALRARIO_SERIAL_NUMBER *sn)
{
    unsigned char s[11] = {0};
    char text[64];
    if (!kv_get("state", "serial", text, sizeof text))
        return NOT_FOUND;
    memcpy(s, text, strnlen(text, 10));
    sn->SN_H = s[0] << 8 | s[1];
    sn->SN_M = (int32_t)((uint32_t)s[2] << 24 | s[3] << 16 | s[4] << 8 | s[5]);
    sn->SN_L = (int32_t)((uint32_t)s[6] << 24 | s[7] << 16 | s[8] << 8 | s[9]);
    return 0;
}

int ZALRARIO_GetMACAddress(ZALRARIO_SERIAL_NUMBER *sn)
{
    char text[64];
    unsigned long long mac;
    if (!kv_get("state", "mac", text, sizeof text) || sscanf(text, "%llx", &mac) != 1)
        return NOT_FOUND;
    sn->SN_H = (int32_t)(mac >> 32 & 0xFFFF);
    sn->SN_M = (int32_t)(uint32_t)(mac & 0xFFFFFFFF);
    sn->SN_L = 0;
    return 0;
}

int ZALRARIO_SetPowerSensitivity(ZALRARIO_POWER_SENSITIVITY *ps) { return set_int("sensitivity", ps->powersensitivity); }

int ZALRARIO_SetChassisType(ZALRARIO_CHASSIS_TYPE *ct) { return set_int("chassis", ct->chassistype); }

int ZALRARIO_GetChassisType(ZALRARIO_CHASSIS_TYPE *ct)
{
    ct->chassistype = get_int("chassis", 1);
    return 0;
}

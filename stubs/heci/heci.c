/*
 * Stand-in for Heci.dll, the ISH (integrated sensor hub) access library (not the real one): the six
 * calls that Calibration_Lib's HECI_API imports, over a plain sensor hub with one time-of-flight
 * sensor. The hub is the folder $HECI_SENSOR_DIR:
 *  - sensor.conf (key=value): udriver=a.b.c, ish=a.b.c.d, distance= (mm to the target), bias= (mm of
 *    ranging error), signal=, ambient=, xtalk= (kcps), nvm_offset=, nvm_refspad= (9 numbers);
 *    status.<command>=N makes the sensor answer that command with status N (-1, -0x42, ...);
 *    heci.<command>=N, heci.getcal=N, heci.setcal=N make the call itself fail with code N.
 *  - cal_<type>_<instance>.bin: each sensor's calibration data kept in the hub.
 * A data exchange is [command, arguments...]; the answer is [command, status, payload...] computed
 * from the request and the sensor's state (the offset and crosstalk it has calibrated).
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { SUCCESS = 0, INVALID_PARAM = 4, RESPONSE_ERROR = 8, BUFFER_ERROR = 12 };

typedef struct {
    uint16_t sensor_type, vendor_id, sensor_sub_type;
    uint8_t instance_id, luid_flags;
} sc_sensor_luid;

typedef struct { uint16_t major, minor, hotfix, build; } ish_version;

typedef void (*callback)(void *msg, uint32_t len);

static callback error_callback, msg_callback;

static const char *dir(void)
{
    const char *d = getenv("HECI_SENSOR_DIR");
    return d ? d : ".";
}

/* The value of key in sensor.conf, or fallback. */
static const char *conf(const char *key, const char *fallback)
{
    static char value[256];
    char path[4096], line[512];
    size_t n = strlen(key);
    const char *found = fallback;
    FILE *f;
    snprintf(path, sizeof path, "%s/sensor.conf", dir());
    if (!(f = fopen(path, "r")))
        return fallback;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, n) == 0 && line[n] == '=') {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(value, sizeof value, "%s", line + n + 1);
            found = value;
        }
    fclose(f);
    return found;
}

static double num(const char *key, double fallback)
{
    const char *v = conf(key, NULL);
    return v ? strtod(v, NULL) : fallback;
}

static int command_setting(const char *kind, int command)
{
    char key[64];
    snprintf(key, sizeof key, "%s.%d", kind, command);
    return (int)strtol(conf(key, "0"), NULL, 0);
}

/* The offset that offset calibration set and ranging applies, kept in the hub folder. */
static int applied_offset(int set, int value)
{
    char path[4096];
    FILE *f;
    snprintf(path, sizeof path, "%s/applied_offset", dir());
    if (set) {
        if ((f = fopen(path, "w"))) {
            fprintf(f, "%d\n", value);
            fclose(f);
        }
        return value;
    }
    value = 0;
    if ((f = fopen(path, "r"))) {
        if (fscanf(f, "%d", &value) != 1)
            value = 0;
        fclose(f);
    }
    return value;
}

static void cal_path(char *out, size_t size, sc_sensor_luid luid)
{
    snprintf(out, size, "%s/cal_%u_%u.bin", dir(), luid.sensor_type, luid.instance_id);
}

void SetErrorCallback(callback f) { error_callback = f; }
void SetMsgCallback(callback f) { msg_callback = f; }

int ISHGetVersion(ish_version *version, int heci_type)
{
    (void)heci_type;
    sscanf(conf("ish", "5.4.1.4050"), "%hu.%hu.%hu.%hu", &version->major, &version->minor, &version->hotfix, &version->build);
    return SUCCESS;
}

int ISHGetCalibration(sc_sensor_luid luid, uint32_t *size, uint8_t *data, int heci_type)
{
    char path[4096];
    long n;
    FILE *f;
    int fail = (int)num("heci.getcal", 0);
    (void)heci_type;
    if (fail)
        return fail;
    cal_path(path, sizeof path, luid);
    if (!(f = fopen(path, "rb"))) {
        *size = 0;
        return SUCCESS;
    }
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    if ((uint32_t)n > *size) {
        fclose(f);
        return BUFFER_ERROR;
    }
    *size = (uint32_t)fread(data, 1, (size_t)n, f);
    fclose(f);
    return SUCCESS;
}

int ISHSetCalibration(sc_sensor_luid luid, uint32_t size, const uint8_t *data, int heci_type)
{
    char path[4096];
    FILE *f;
    int fail = (int)num("heci.setcal", 0);
    (void)heci_type;
    if (fail)
        return fail;
    cal_path(path, sizeof path, luid);
    if (!(f = fopen(path, "wb")))
        return BUFFER_ERROR;
    fwrite(data, 1, size, f);
    fclose(f);
    return SUCCESS;
}

static void put32(uint8_t *out, uint16_t *at, int32_t value)
{
    memcpy(out + *at, &value, 4);
    *at += 4;
}

/* distance (mm), signal and ambient (kcps x 100), then one command-specific value */
static void measurement(uint8_t *out, uint16_t *at, int distance, double signal, int value)
{
    put32(out, at, distance);
    put32(out, at, (int32_t)lround(signal * 100));
    put32(out, at, (int32_t)lround(num("ambient", 0.8) * 100));
    put32(out, at, value);
}

int ISHDataExchange(sc_sensor_luid luid, uint16_t in_size, const uint8_t *in, uint16_t *out_size,
                    uint8_t *out, int heci_type)
{
    int command, distance = (int)num("distance", 600), bias = (int)num("bias", 0);
    double signal = num("signal", 12.5);
    uint16_t at = 2;
    (void)luid, (void)heci_type;
    if (in_size < 1 || *out_size < 64)
        return INVALID_PARAM;
    command = in[0];
    if (command_setting("heci", command))
        return command_setting("heci", command);
    out[0] = (uint8_t)command;
    out[1] = (uint8_t)(int8_t)command_setting("status", command);
    switch (command) {
    case 1: { /* uDriver version */
        unsigned a = 0, b = 0, c = 0;
        sscanf(conf("udriver", "1.2.0"), "%u.%u.%u", &a, &b, &c);
        out[at++] = (uint8_t)a, out[at++] = (uint8_t)b, out[at++] = (uint8_t)c;
        break;
    }
    case 2: { /* reference SPADs kept in the sensor's NVM */
        const char *p = conf("nvm_refspad", "255 255 255 255 255 15 180 12 2");
        for (int k = 0; k < 9; k++)
            put32(out, &at, (int32_t)strtol(p, (char **)&p, 0));
        break;
    }
    case 3: { /* offset kept in NVM, and a measurement corrected by it */
        int nvm = (int)num("nvm_offset", 0);
        measurement(out, &at, distance + bias - nvm, signal, nvm);
        break;
    }
    case 8: { /* reference SPAD calibration: as many SPADs as the return signal needs */
        int spads = (int)lround(fmin(48, fmax(4, 60 / fmax(signal, 1.0))));
        for (int k = 0; k < 6; k++) {
            int bits = spads - 8 * k < 0 ? 0 : spads - 8 * k > 8 ? 8 : spads - 8 * k;
            put32(out, &at, (1 << bits) - 1);
        }
        put32(out, &at, 180);
        put32(out, &at, spads);
        put32(out, &at, 2);
        break;
    }
    case 9: case 10: { /* crosstalk calibration (16 or 64 zones) */
        double xtalk = num("xtalk", 3.2) * (command == 10 ? 1.05 : 1.0);
        measurement(out, &at, distance + bias - applied_offset(0, 0), xtalk, (int)lround(xtalk * 100));
        break;
    }
    case 11: case 12: { /* offset calibration at the height and reflectance asked */
        int height = in_size >= 3 ? in[1] | in[2] << 8 : 0;
        int reflectance = in_size >= 4 ? in[3] : 5;
        int offset = applied_offset(1, distance + bias - height);
        measurement(out, &at, distance + bias - offset, signal * reflectance / 5.0, offset);
        break;
    }
    case 14: case 15: case 34: { /* one ranging shot: range status 0 while a target is in range */
        int d = distance + bias - applied_offset(0, 0);
        measurement(out, &at, d, signal, d > 0 && d <= 4000 ? 0 : 255);
        break;
    }
    case 26: case 0x88: /* change of work mode; reset (drops what was calibrated) */
        if (command == 0x88)
            applied_offset(1, 0);
        break;
    default:
        out[1] = (uint8_t)-1;
    }
    *out_size = at;
    if (msg_callback)
        msg_callback(out, at);
    return SUCCESS;
}

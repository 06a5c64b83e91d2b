/*
 * STAND-IN for COMMIF.Dll, the native driver of the programming box. It is not the product:
 * a plain box with one simple register-memory chip per ear, so that the library's own code runs
 * on a machine without the hardware. Built by stubs/run into stubs/build/COMMIF.Dll.
 *
 * Each ear's chip is set when Open runs, from the environment:
 *   COMMIF_STUB_LEFT_ID, COMMIF_STUB_RIGHT_ID   8-bit chip ID (default 0x44 and 0x40; 0: no chip)
 *   COMMIF_STUB_LEFT_I2C_ONLY, COMMIF_STUB_RIGHT_I2C_ONLY   1: the chip answers no SDA frame
 *
 * The chip keeps the data written under each command (hardware registers are commands 0-15),
 * answers register 1 with its control register and register 0 with the data of the last
 * firmware read request. chip_sda, chip_i2c_write and chip_i2c_read are its frame handling; the
 * Guide Debugger stand-in calls them too.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define OK 0
#define ERR_COMMUNICATIONS 1000
#define ERR_INVALID_ARGUMENT 1001
#define ERR_NO_AID 1008
#define ERR_INVALID_CALL 1011
#define ERR_INVALID_PROGRAMMER 1013

#define BOX_ERR_TOO_LONG 7
#define SLOTS 32
#define MAXDATA 260

struct slot { int used, key, len; uint8_t data[MAXDATA]; };

struct chip {
    int id, sda;
    int pending, pending_key;         /* SDA: firmware read waiting for register 0 */
    int next, next_key, next_crc;     /* I2C: what the next read returns (1 register, 2 firmware) */
    uint8_t next_header[3];
    int oldest;
    struct slot mem[SLOTS];
};

static struct chip chips[2];
static int programmer = 1, is_open, slow_mode, timeout_ms, last_box_error;
static uint8_t dev_addr;

/* Figures per programmer: 1 HiPro, 2 Microcard, 3 GenUSB (version 3), 4 NOAHlink. */
static const int top_speed[] = { 0, 16000, 16000, 256000, 64000 };
static const int max_length[] = { 0, 261, 69, 261, 261 };
static const int i2c_supported[] = { 0, 1, 0, 1, 0 };
static const int i2c_fast[] = { 0, 0, 0, 1, 0 };
static const int pull_ups[] = { 0, 1, 0, 0, 0 };
static const int divider[] = { 0, 0, 0, 0, 1 };

/* CRC-16, polynomial 0x1021, zero start, MSB first; over data plus its CRC it gives 0. */
static uint16_t crc16(const uint8_t *p, int n)
{
    uint16_t r = 0;
    for (int i = 0; i < n; i++) {
        r ^= (uint16_t)(p[i] << 8);
        for (int b = 0; b < 8; b++)
            r = (r & 0x8000) ? (uint16_t)((r << 1) ^ 0x1021) : (uint16_t)(r << 1);
    }
    return r;
}

static void put_crc(uint8_t *p, int n)
{
    uint16_t r = crc16(p, n);
    p[n] = (uint8_t)(r >> 8);
    p[n + 1] = (uint8_t)r;
}

static int flip8(int x)
{
    int r = 0;
    for (int i = 0; i < 8; i++)
        r |= ((x >> i) & 1) << (7 - i);
    return r;
}

static struct slot *find(struct chip *c, int key, int create)
{
    for (int i = 0; i < SLOTS; i++)
        if (c->mem[i].used && c->mem[i].key == key)
            return &c->mem[i];
    if (!create)
        return NULL;
    struct slot *s = &c->mem[c->oldest];
    c->oldest = (c->oldest + 1) % SLOTS;
    s->used = 1;
    s->key = key;
    return s;
}

static void store(struct chip *c, int key, const uint8_t *data, int n)
{
    if (n <= 0)
        return;
    struct slot *s = find(c, key, 1);
    s->len = n < MAXDATA ? n : MAXDATA;
    memcpy(s->data, data, s->len);
}

static void load(struct chip *c, int key, uint8_t *data, int n)
{
    struct slot *s = find(c, key, 0);
    memset(data, 0, n);
    if (s)
        memcpy(data, s->data, s->len < n ? s->len : n);
}

/* Register 1 is the control register: the ID in bits 6-13 of its 20 bits. */
static void read_register(struct chip *c, int reg, uint8_t *data, int n)
{
    if (reg == 1) {
        uint8_t control[3] = { (uint8_t)((c->id >> 6) & 3), (uint8_t)((c->id & 0x3F) << 2), 0 };
        memset(data, 0, n);
        memcpy(data, control, n < 3 ? n : 3);
    } else if (reg == 0 && c->pending) {
        load(c, c->pending_key, data, n);
        c->pending = 0;
    } else {
        load(c, reg, data, n);
    }
}

static void read_env(struct chip *c, const char *id_name, int id_default, const char *i2c_name)
{
    const char *id = getenv(id_name), *i2c = getenv(i2c_name);
    memset(c, 0, sizeof *c);
    c->id = id ? (int)strtol(id, NULL, 0) & 0xFF : id_default;
    c->sda = !(i2c && atoi(i2c));
}

int chip_reset(void)
{
    read_env(&chips[0], "COMMIF_STUB_LEFT_ID", 0x44, "COMMIF_STUB_LEFT_I2C_ONLY");
    read_env(&chips[1], "COMMIF_STUB_RIGHT_ID", 0x40, "COMMIF_STUB_RIGHT_I2C_ONLY");
    return OK;
}

/*
 * One SDA frame of totallen bits. Header W = out[0] << 12 | out[1] << 4 | out[2] >> 4: bit 19
 * reads register W & 0xF, bit 16 asks for a firmware read of W & 0xFFFF, else the data after
 * the header is written under W & 0xFFFF. A frame of 24, 280, 536 or 2072 bits plus 16 carries a
 * CRC; a bad one is refused and flagged in the status byte.
 */
int chip_sda(int ear, const uint8_t *out, uint8_t *in, int totallen)
{
    struct chip *c = &chips[ear & 1];
    int n = (totallen + 7) / 8, bits = totallen - 16;
    int crc = bits == 24 || bits == 280 || bits == 536 || bits == 2072;
    int body = crc ? bits / 8 : n;
    int bad = crc && crc16(out, n) != 0;
    int w = out[0] << 12 | out[1] << 4 | out[2] >> 4;

    if (!c->id || !c->sda)
        return ERR_NO_AID;
    if (n < 3)
        return ERR_INVALID_ARGUMENT;
    memset(in, 0, n);
    if (bad) {
        /* refused: only the status byte tells of it */
    } else if (w & 0x80000) {
        read_register(c, w & 0xF, in + 3, body - 3);
    } else if (w & 0x10000) {
        c->pending = 1;
        c->pending_key = w & 0xFFFF;
    } else {
        store(c, w & 0xFFFF, out + 3, body - 3);
    }
    in[0] = 0xD2;
    in[1] = (uint8_t)flip8(c->id);
    in[2] = bad ? 0x20 : 0;
    if (crc)
        put_crc(in, body);
    return OK;
}

/*
 * One I2C write: a hardware read request (bit 7 of the first byte), a 3-byte firmware read
 * request (bit 16 of the 20-bit header), or a write, which the chip keeps both ways: under
 * register (b0 >> 2) & 7 after an 8-bit header and under command W & 0xFFFF after a 20-bit one.
 * A write of 5, 37, 69 or 261 bytes whose last two bytes are its CRC carries a CRC.
 */
int chip_i2c_write(int ear, const uint8_t *out, int n)
{
    struct chip *c = &chips[ear & 1];
    int crc = (n == 5 || n == 37 || n == 69 || n == 261) && crc16(out, n) == 0;
    int body = crc ? n - 2 : n;
    int w = n >= 3 ? out[0] << 12 | out[1] << 4 | out[2] >> 4 : 0;

    if (!c->id)
        return ERR_NO_AID;
    c->next = 0;
    if (n < 1)
        return ERR_INVALID_ARGUMENT;
    if (out[0] & 0x80) {
        c->next = 1;
        c->next_key = (out[0] >> 2) & 0x1F;
    } else if (body == 3 && (w & 0x10000) && (out[2] & 0xF) == 0xB) {
        c->next = 2;
        c->next_key = w & 0xFFFF;
        c->next_crc = crc;
        memcpy(c->next_header, out, 3);
    } else {
        uint8_t data[MAXDATA];
        int len = body > 2 ? body - 2 : 0;
        store(c, (out[0] >> 2) & 7, out + 1, body - 1);
        for (int i = 0; i < len && i < MAXDATA; i++)
            data[i] = (uint8_t)(out[2 + i] << 4 | (3 + i < body ? out[3 + i] >> 4 : 0));
        store(c, w & 0xFFFF, data, len < MAXDATA ? len : MAXDATA);
    }
    return OK;
}

/* One I2C read: a register's data, or a firmware reply with its 20-bit header echoed. */
int chip_i2c_read(int ear, uint8_t *in, int n)
{
    struct chip *c = &chips[ear & 1];

    if (!c->id)
        return ERR_NO_AID;
    memset(in, 0, n);
    if (c->next == 1) {
        read_register(c, c->next_key, in, n);
    } else if (c->next == 2 && n >= 3) {
        uint8_t data[MAXDATA];
        int body = c->next_crc ? n - 2 : n;
        load(c, c->next_key, data, body - 2 < MAXDATA ? body - 2 : MAXDATA);
        memcpy(in, c->next_header, 3);
        in[2] &= 0xF0;
        for (int i = 0; i < body - 2 && i < MAXDATA; i++) {
            in[2 + i] |= data[i] >> 4;
            if (3 + i < body)
                in[3 + i] = (uint8_t)(data[i] << 4);
        }
        if (c->next_crc)
            put_crc(in, body);
    }
    c->next = 0;
    return OK;
}

/* ---- the driver's exports ---- */

#define NEEDS_OPEN if (!is_open) return ERR_INVALID_CALL

static int too_long(int nbytes)
{
    if (nbytes <= max_length[programmer])
        return 0;
    last_box_error = BOX_ERR_TOO_LONG;
    return 1;
}

int TopSpeedInHz(int *speed) { *speed = top_speed[programmer]; return OK; }
int MaxDataLength(int *length) { *length = max_length[programmer]; return OK; }
int IsSDASupported(int *supported) { *supported = 1; return OK; }
int IsI2CSupported(int *supported) { *supported = i2c_supported[programmer]; return OK; }
int IsI2CFastSpeedSupported(int *supported) { *supported = i2c_fast[programmer]; return OK; }
int AreBothI2CPullUpResistorsNeeded(int *needed) { *needed = pull_ups[programmer]; return OK; }
int I2CFastModeClockDividerSetting(int *setting) { *setting = divider[programmer]; return OK; }

int IsProgrammerSupported(int prog)
{
    return prog >= 1 && prog <= 4 ? OK : ERR_INVALID_PROGRAMMER;
}

int SelectProgrammer(int prog)
{
    if (IsProgrammerSupported(prog) != OK)
        return ERR_INVALID_PROGRAMMER;
    programmer = prog;
    return OK;
}

int Open(int hWnd)
{
    (void)hWnd;
    chip_reset();
    is_open = 1;
    return OK;
}

int Close(void)
{
    is_open = 0;
    return OK;
}

int SetSideAndCheckConnection(int ear)
{
    NEEDS_OPEN;
    return chips[ear & 1].id ? OK : ERR_NO_AID;
}

/* The SDA bit time, in microseconds, at the programmer's top speed. */
int TimingSDA(int ear, double *timing)
{
    NEEDS_OPEN;
    if (!chips[ear & 1].id)
        return ERR_NO_AID;
    *timing = 1e6 / top_speed[programmer];
    return OK;
}

/* ChipType from the bit-reversed ID, as the SDA reply carries it. */
int WhichChip(int ear, int *chip)
{
    struct chip *c = &chips[ear & 1];
    NEEDS_OPEN;
    if (!c->id || !c->sda)
        return ERR_NO_AID;
    switch (flip8(c->id)) {
    case 0x22: *chip = 1; break;
    case 0x02: *chip = 2; break;
    case 0x82: *chip = 3; break;
    case 0x42: *chip = 4; break;
    case 0x43: *chip = 5; break;
    default: *chip = 0; break;
    }
    return OK;
}

int ReadSDA(int ear, uint8_t *outdata, uint8_t *indata, int preamblelen, int totallen)
{
    (void)preamblelen;
    NEEDS_OPEN;
    if (too_long((totallen + 7) / 8))
        return ERR_COMMUNICATIONS;
    return chip_sda(ear, outdata, indata, totallen);
}

int WriteSDA(int ear, uint8_t *outdata, uint8_t *indata, int preamblelen, int totallen)
{
    return ReadSDA(ear, outdata, indata, preamblelen, totallen);
}

int ReadI2C(int ear, uint8_t *indata, int nbytes)
{
    NEEDS_OPEN;
    if (too_long(nbytes))
        return ERR_COMMUNICATIONS;
    return chip_i2c_read(ear, indata, nbytes);
}

int WriteI2C(int ear, const uint8_t *outdata, int nbytes)
{
    NEEDS_OPEN;
    if (too_long(nbytes))
        return ERR_COMMUNICATIONS;
    return chip_i2c_write(ear, outdata, nbytes);
}

int SetI2CDevAddr(uint8_t devaddr) { dev_addr = devaddr; return OK; }
int SetI2CSlowMode(int enabled) { slow_mode = enabled; return OK; }
int SetI2CTimeout(int ms) { timeout_ms = ms; return OK; }

int HIPRO_SetPin5Voltage(short voltage) { (void)voltage; NEEDS_OPEN; return OK; }
int GU_GetNumberOfProgrammers(int *progs) { *progs = 1; return OK; }
int GU_SelectProgrammer(int prog) { (void)prog; return OK; }
int GU_GetSerialNumber(int *serialno) { NEEDS_OPEN; *serialno = 10001; return OK; }
int GU_GetDSPProgrammerVersion(int *version) { *version = 3; return OK; }
int NL_ExternalLogin(uint8_t handle) { (void)handle; NEEDS_OPEN; return OK; }
int NL_ExternalLogout(uint8_t handle) { (void)handle; NEEDS_OPEN; return OK; }

/* The image comes as a BSTR. */
int NL_SetFirmwareImage(const uint16_t *image)
{
    return image ? OK : ERR_INVALID_ARGUMENT;
}

int GetErrorString(int error, char *msg)
{
    const char *text;
    switch (error) {
    case OK: text = "No error."; break;
    case ERR_COMMUNICATIONS: text = "Communications error."; break;
    case ERR_INVALID_ARGUMENT: text = "Invalid argument."; break;
    case ERR_NO_AID: text = "No hearing aid detected."; break;
    case ERR_INVALID_CALL: text = "Invalid function call: the programmer is not open."; break;
    case ERR_INVALID_PROGRAMMER: text = "Invalid programmer."; break;
    default: text = "Unknown error."; break;
    }
    snprintf(msg, 256, "%s", text);
    return OK;
}

int GetLastProgrammerError(int *error) { *error = last_box_error; return OK; }

int GetProgrammerErrorString(int error, char *msg)
{
    snprintf(msg, 256, "%s", error == BOX_ERR_TOO_LONG
             ? "The transfer is longer than the programming box's buffer." : "No box error.");
    return OK;
}

int GetDLLVersion(int *major, int *minor, int *patch)
{
    *major = 1;
    *minor = 0;
    *patch = 0;
    return OK;
}

int GetDLLVersionString(char *msg)
{
    snprintf(msg, 64, "%s", "COMMIF.Dll stand-in 1.0.0");
    return OK;
}

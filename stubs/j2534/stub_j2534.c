/*
 * STAND-IN, NOT A REAL DEVICE: a minimal SAE J2534 04.04 pass-through library for Linux/Mono.
 * It simulates one K-line (ISO9141) vehicle with the two ECUs of the shipped data
 * (Data/ecus/w202_engine.json at 0x10, Data/ecus/w202_abs.json at 0x28), so src/Backend.cs can
 * be run through its real dlopen/PassThru* path without an interface or a car.
 *
 * Build:    gcc -shared -fPIC -O2 -o libstubj2534.so stub_j2534.c
 * Register: stubs/j2534/register.sh (writes Mono's emulated HKLM\SOFTWARE\PassThruSupport.04.04)
 *
 * ABI: every J2534 "unsigned long" is uint32_t here (the managed side declares uint), pointers are native.
 *
 * What it does:
 *  - PassThruOpen/Close, Connect(ISO9141 or ISO14230, any baud)/Disconnect, one channel, one device.
 *  - Ioctl: SET_CONFIG/GET_CONFIG (LOOPBACK honoured), CLEAR_RX_BUFFER, CLEAR_TX_BUFFER, CLEAR_MSG_FILTERS,
 *    READ_VBATT (device id, 12600 mV), FIVE_BAUD_INIT (0x10 -> key bytes E9 8F, 0x28 -> 08 08,
 *    any other address -> ERR_TIMEOUT). The initialised address is the ECU that answers.
 *  - WriteMsgs: with LOOPBACK=1 the frame is echoed back with RxStatus TX_MSG_TYPE (0x01).
 *    A frame may carry a KWP2000 K-line header [0x80|len][target][source] (target must be the
 *    initialised ECU; an optional trailing checksum is ignored) or start with the service byte.
 *    Answers carry the header [0x80|len][F1][ecu] and no checksum. Before a five-baud init no ECU answers.
 *  - Services (request -> positive answer; anything else -> 7F <sid> 11):
 *      3E                tester present             -> 7E
 *      18 00 FF 00       read DTCs by status        -> 58 <n> { <dtc hi> <dtc lo> <status> } * n
 *                        (SAE two-byte code: top bits 00=P 01=C 10=B 11=U; status 0x20 = stored, 0x60 = current)
 *      14 FF 00          clear diagnostic info      -> 54 FF 00 (the ECU's DTC list is emptied)
 *      21 <lid>          read data by local id      -> 61 <lid> <raw bytes> (lid = parameter "address")
 *      30 <lid> ...      I/O control by local id    -> 70 <lid> ...
 *      31 <rid> ...      start routine by local id  -> 71 <rid> ...
 *    KWP71 block (no header): <len> <counter> <title> <payload> 03, len = bytes after the length byte
 *      -> acknowledge block 03 <counter+1> 09 03.
 *  - Table (agrees with the shipped definitions):
 *      0x10 Engine: DTC P0100, P0335 stored, P0115 current; 0x0C rpm raw 0x0C80 (800 rpm), 0x05 coolant raw 0x82 (90 C),
 *           0x42 battery raw 0x3138 (12.60 V), 0x90 VIN "WDB2020181F123456".
 *      0x28 ABS: DTC C0035, C0040, C0110 stored; 0x20/0x21 wheel speeds 0, 0x30 brake light switch 0.
 */
#include <stdint.h>
#include <string.h>
#include <stdio.h>

#define STATUS_NOERROR 0x00
#define ERR_NOT_SUPPORTED 0x01
#define ERR_INVALID_CHANNEL_ID 0x02
#define ERR_INVALID_PROTOCOL_ID 0x03
#define ERR_NULL_PARAMETER 0x04
#define ERR_FAILED 0x07
#define ERR_DEVICE_NOT_CONNECTED 0x08
#define ERR_TIMEOUT 0x09
#define ERR_INVALID_MSG 0x0A
#define ERR_INVALID_IOCTL_ID 0x0F
#define ERR_BUFFER_EMPTY 0x10
#define ERR_CHANNEL_IN_USE 0x14
#define ERR_INVALID_DEVICE_ID 0x1A
#define ERR_DEVICE_IN_USE 0x0E

#define ISO9141 3
#define ISO14230 4
#define GET_CONFIG 0x01
#define SET_CONFIG 0x02
#define READ_VBATT 0x03
#define FIVE_BAUD_INIT 0x04
#define CLEAR_TX_BUFFER 0x07
#define CLEAR_RX_BUFFER 0x08
#define CLEAR_MSG_FILTERS 0x0A
#define LOOPBACK 0x03
#define DATA_RATE 0x01
#define TX_MSG_TYPE 0x01

typedef struct {
    uint32_t ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex;
    unsigned char Data[4128];
} PASSTHRU_MSG;
typedef struct { uint32_t Parameter; uint32_t Value; } SCONFIG;
typedef struct { uint32_t NumOfParams; SCONFIG *ConfigPtr; } SCONFIG_LIST;
typedef struct { uint32_t NumOfBytes; unsigned char *BytePtr; } SBYTE_ARRAY;

typedef struct { unsigned char lid; unsigned char len; const char *bytes; } PARAM;
typedef struct {
    unsigned char addr, kb1, kb2;
    unsigned char dtc[8][3];
    int ndtc;
    PARAM params[6];
    int nparams;
} ECU;

static const ECU ecu_table[2] = {
    { 0x10, 0xE9, 0x8F, { {0x01, 0x00, 0x20}, {0x01, 0x15, 0x60}, {0x03, 0x35, 0x20} }, 3,
      { {0x0C, 2, "\x0C\x80"}, {0x05, 1, "\x82"}, {0x42, 2, "\x31\x38"}, {0x90, 17, "WDB2020181F123456"} }, 4 },
    { 0x28, 0x08, 0x08, { {0x40, 0x35, 0x20}, {0x40, 0x40, 0x20}, {0x41, 0x10, 0x20} }, 3,
      { {0x20, 2, "\x00\x00"}, {0x21, 2, "\x00\x00"}, {0x30, 1, "\x00"} }, 3 } };

static ECU ecus[2];
static int device_open, channel_open, loopback, next_filter = 1;
static uint32_t channel_protocol, channel_baud;
static ECU *active;
static char last_error[80] = "";
static PASSTHRU_MSG queue[32];
static int q_head, q_count;
static uint32_t ticks;

static int32_t fail(int32_t code, const char *text) { snprintf(last_error, sizeof last_error, "%s", text); return code; }

static void enqueue(const unsigned char *data, uint32_t size, uint32_t rxStatus)
{
    if (q_count >= 32) return;
    PASSTHRU_MSG *m = &queue[(q_head + q_count) % 32];
    memset(m, 0, sizeof *m);
    m->ProtocolID = channel_protocol;
    m->RxStatus = rxStatus;
    m->Timestamp = ++ticks * 1000;
    m->DataSize = size;
    memcpy(m->Data, data, size);
    q_count++;
}

static void answer(const unsigned char *data, int n, int header)
{
    unsigned char out[64];
    int k = 0;
    if (header) { out[k++] = 0x80 | (unsigned char)n; out[k++] = 0xF1; out[k++] = active->addr; }
    memcpy(out + k, data, n);
    enqueue(out, (uint32_t)(k + n), 0);
}

static void ecu_request(const unsigned char *d, uint32_t n)
{
    unsigned char r[64];
    int header = 0, k = 0;
    uint32_t i;
    if (!active || n == 0) return;
    /* KWP71 block: <len> <counter> <title> ... 03 */
    if (n >= 4 && d[0] == n - 1 && d[n - 1] == 0x03 && (d[0] & 0x80) == 0) {
        unsigned char ack[4] = { 0x03, (unsigned char)(d[1] + 1), 0x09, 0x03 };
        answer(ack, 4, 0);
        return;
    }
    if ((d[0] & 0xC0) == 0x80 && n >= 4 && (uint32_t)(d[0] & 0x3F) + 3 <= n) {
        if (d[1] != active->addr) return;
        n = d[0] & 0x3F;
        d += 3;
        header = 1;
    }
    if (n == 0) return;
    switch (d[0]) {
    case 0x3E: r[k++] = 0x7E; break;
    case 0x18:
        r[k++] = 0x58; r[k++] = (unsigned char)active->ndtc;
        for (i = 0; i < (uint32_t)active->ndtc; i++) { memcpy(r + k, active->dtc[i], 3); k += 3; }
        break;
    case 0x14: active->ndtc = 0; r[k++] = 0x54; r[k++] = 0xFF; r[k++] = 0x00; break;
    case 0x21:
        for (i = 0; n >= 2 && i < (uint32_t)active->nparams; i++) {
            if (active->params[i].lid != d[1]) continue;
            r[k++] = 0x61; r[k++] = d[1];
            memcpy(r + k, active->params[i].bytes, active->params[i].len); k += active->params[i].len;
            break;
        }
        if (k == 0) { r[k++] = 0x7F; r[k++] = 0x21; r[k++] = 0x31; }
        break;
    case 0x30: case 0x31:
        r[k++] = d[0] + 0x40;
        for (i = 1; i < n && k < 40; i++) r[k++] = d[i];
        break;
    default: r[k++] = 0x7F; r[k++] = d[0]; r[k++] = 0x11; break;
    }
    answer(r, k, header);
}

int32_t PassThruOpen(void *pName, uint32_t *pDeviceID)
{
    (void)pName;
    if (!pDeviceID) return fail(ERR_NULL_PARAMETER, "pDeviceID is NULL");
    if (device_open) return fail(ERR_DEVICE_IN_USE, "device already open");
    device_open = 1;
    memcpy(ecus, ecu_table, sizeof ecus);
    *pDeviceID = 1;
    return STATUS_NOERROR;
}

int32_t PassThruClose(uint32_t DeviceID)
{
    if (!device_open || DeviceID != 1) return fail(ERR_INVALID_DEVICE_ID, "invalid device id");
    device_open = channel_open = 0;
    active = 0;
    return STATUS_NOERROR;
}

int32_t PassThruConnect(uint32_t DeviceID, uint32_t ProtocolID, uint32_t Flags, uint32_t BaudRate, uint32_t *pChannelID)
{
    (void)Flags;
    if (!device_open || DeviceID != 1) return fail(ERR_DEVICE_NOT_CONNECTED, "device not open");
    if (!pChannelID) return fail(ERR_NULL_PARAMETER, "pChannelID is NULL");
    if (ProtocolID != ISO9141 && ProtocolID != ISO14230) return fail(ERR_INVALID_PROTOCOL_ID, "only ISO9141/ISO14230 (K-line)");
    if (channel_open) return fail(ERR_CHANNEL_IN_USE, "channel already open");
    channel_open = 1; channel_protocol = ProtocolID; channel_baud = BaudRate; loopback = 0;
    q_head = q_count = 0;
    active = 0;
    *pChannelID = 1;
    return STATUS_NOERROR;
}

int32_t PassThruDisconnect(uint32_t ChannelID)
{
    if (!channel_open || ChannelID != 1) return fail(ERR_INVALID_CHANNEL_ID, "invalid channel id");
    channel_open = 0; active = 0; q_count = 0;
    return STATUS_NOERROR;
}

int32_t PassThruReadMsgs(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pNumMsgs, uint32_t Timeout)
{
    uint32_t want, got = 0;
    (void)Timeout;
    if (!channel_open || ChannelID != 1) return fail(ERR_INVALID_CHANNEL_ID, "invalid channel id");
    if (!pMsg || !pNumMsgs) return fail(ERR_NULL_PARAMETER, "NULL parameter");
    want = *pNumMsgs;
    while (got < want && q_count > 0) {
        pMsg[got++] = queue[q_head];
        q_head = (q_head + 1) % 32; q_count--;
    }
    *pNumMsgs = got;
    if (got == 0) return fail(Timeout ? ERR_TIMEOUT : ERR_BUFFER_EMPTY, "no message received");
    return STATUS_NOERROR;
}

int32_t PassThruWriteMsgs(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pNumMsgs, uint32_t Timeout)
{
    uint32_t i;
    (void)Timeout;
    if (!channel_open || ChannelID != 1) return fail(ERR_INVALID_CHANNEL_ID, "invalid channel id");
    if (!pMsg || !pNumMsgs) return fail(ERR_NULL_PARAMETER, "NULL parameter");
    for (i = 0; i < *pNumMsgs; i++) {
        if (pMsg[i].DataSize == 0 || pMsg[i].DataSize > 255) return fail(ERR_INVALID_MSG, "invalid message size");
        if (loopback) enqueue(pMsg[i].Data, pMsg[i].DataSize, TX_MSG_TYPE);
        ecu_request(pMsg[i].Data, pMsg[i].DataSize);
    }
    return STATUS_NOERROR;
}

int32_t PassThruStartMsgFilter(uint32_t ChannelID, uint32_t FilterType, PASSTHRU_MSG *pMaskMsg, PASSTHRU_MSG *pPatternMsg,
                            PASSTHRU_MSG *pFlowControlMsg, uint32_t *pFilterID)
{
    (void)FilterType; (void)pMaskMsg; (void)pPatternMsg; (void)pFlowControlMsg;
    if (!channel_open || ChannelID != 1) return fail(ERR_INVALID_CHANNEL_ID, "invalid channel id");
    if (!pFilterID) return fail(ERR_NULL_PARAMETER, "pFilterID is NULL");
    *pFilterID = (uint32_t)next_filter++;
    return STATUS_NOERROR;
}

int32_t PassThruStopMsgFilter(uint32_t ChannelID, uint32_t FilterID)
{
    (void)FilterID;
    if (!channel_open || ChannelID != 1) return fail(ERR_INVALID_CHANNEL_ID, "invalid channel id");
    return STATUS_NOERROR;
}

int32_t PassThruIoctl(uint32_t ChannelID, uint32_t IoctlID, void *pInput, void *pOutput)
{
    uint32_t i;
    if (IoctlID == READ_VBATT) {
        if (!device_open || ChannelID != 1) return fail(ERR_INVALID_DEVICE_ID, "invalid device id");
        if (!pOutput) return fail(ERR_NULL_PARAMETER, "NULL output");
        *(uint32_t *)pOutput = 12600;
        return STATUS_NOERROR;
    }
    if (!channel_open || ChannelID != 1) return fail(ERR_INVALID_CHANNEL_ID, "invalid channel id");
    switch (IoctlID) {
    case SET_CONFIG: case GET_CONFIG: {
        SCONFIG_LIST *list = (SCONFIG_LIST *)pInput;
        if (!list) return fail(ERR_NULL_PARAMETER, "NULL config list");
        for (i = 0; i < list->NumOfParams; i++) {
            SCONFIG *c = &list->ConfigPtr[i];
            if (IoctlID == SET_CONFIG) {
                if (c->Parameter == LOOPBACK) loopback = c->Value != 0;
                if (c->Parameter == DATA_RATE) channel_baud = c->Value;
            } else {
                c->Value = c->Parameter == LOOPBACK ? (uint32_t)loopback : c->Parameter == DATA_RATE ? channel_baud : 0;
            }
        }
        return STATUS_NOERROR;
    }
    case FIVE_BAUD_INIT: {
        SBYTE_ARRAY *in = (SBYTE_ARRAY *)pInput, *out = (SBYTE_ARRAY *)pOutput;
        if (!in || !out || in->NumOfBytes != 1 || !in->BytePtr || !out->BytePtr || out->NumOfBytes < 2)
            return fail(ERR_NULL_PARAMETER, "FIVE_BAUD_INIT needs 1 input byte and 2 output bytes");
        active = 0;
        for (i = 0; i < 2; i++) if (ecus[i].addr == in->BytePtr[0]) active = &ecus[i];
        if (!active) { out->NumOfBytes = 0; return fail(ERR_TIMEOUT, "no ECU answered the 5-baud address"); }
        out->BytePtr[0] = active->kb1; out->BytePtr[1] = active->kb2; out->NumOfBytes = 2;
        return STATUS_NOERROR;
    }
    case CLEAR_RX_BUFFER: q_count = 0; return STATUS_NOERROR;
    case CLEAR_TX_BUFFER: case CLEAR_MSG_FILTERS: return STATUS_NOERROR;
    default: return fail(ERR_INVALID_IOCTL_ID, "ioctl not supported by the stand-in");
    }
}

int32_t PassThruReadVersion(uint32_t DeviceID, char *pFirmwareVersion, char *pDllVersion, char *pApiVersion)
{
    if (!device_open || DeviceID != 1) return fail(ERR_INVALID_DEVICE_ID, "invalid device id");
    if (pFirmwareVersion) strcpy(pFirmwareVersion, "stub-1.0");
    if (pDllVersion) strcpy(pDllVersion, "stub-1.0");
    if (pApiVersion) strcpy(pApiVersion, "04.04");
    return STATUS_NOERROR;
}

int32_t PassThruGetLastError(char *pErrorDescription)
{
    if (!pErrorDescription) return ERR_NULL_PARAMETER;
    strcpy(pErrorDescription, last_error);
    return STATUS_NOERROR;
}

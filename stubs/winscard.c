/* Stand-in for Windows' smart card service (winscard.dll) and SetupAPI (setupapi.dll), so that the
 * library runs on Linux. It is not a rebuild of either: it exports with Windows' ABI only the calls
 * that the C# code makes, and answers them from a text file of readers, cards and devices named by
 * WINSCARD_STUB_READERS (default: readers.txt in the current folder):
 *   reader=<name>|<card ATR in hex, empty for no card>|<device instance id, empty for none>
 *   device=<instance id>|<SPDRP number>=<value>|...   (';' separates the strings of a REG_MULTI_SZ)
 * The file is read anew at each SCardEstablishContext and SetupDiCreateDeviceInfoList. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint32_t DWORD;
typedef int32_t LONG;
typedef uintptr_t SCARDHANDLE;
#define EXPORT __attribute__((visibility("default")))

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE 0x80100003
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_UNKNOWN_READER 0x80100009
#define SCARD_E_TIMEOUT 0x8010000A
#define SCARD_E_NO_SMARTCARD 0x8010000C
#define SCARD_E_PROTO_MISMATCH 0x8010000F
#define SCARD_E_UNSUPPORTED_FEATURE 0x80100022
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_AUTOALLOCATE 0xFFFFFFFF
#define SCARD_STATE_CHANGED 0x2
#define SCARD_STATE_EMPTY 0x10
#define SCARD_STATE_PRESENT 0x20
#define SCARD_SPECIFIC 6
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define REG_SZ 1
#define REG_MULTI_SZ 7
#define MAX_ITEMS 16
#define MAX_HANDLES 64

typedef struct { char name[128], id[200]; unsigned char atr[36]; DWORD atr_len; int has_card; } reader_t;
typedef struct { char id[200]; DWORD prop[MAX_ITEMS]; char value[MAX_ITEMS][256]; int n; } device_t;
typedef struct { const char *szReader; void *pvUserData; DWORD dwCurrentState, dwEventState, cbAtr; unsigned char rgbAtr[36]; } SCARD_READERSTATE;
typedef struct { DWORD cbSize; unsigned char ClassGuid[16]; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;

static reader_t readers[MAX_ITEMS];
static device_t devices[MAX_ITEMS];
static int reader_count, device_count;
/* A handle is its slot + 1; contexts and device sets hold 1, cards hold their reader + 1 */
static int contexts[MAX_HANDLES], cards[MAX_HANDLES];
static DWORD card_protocol[MAX_HANDLES];

static void load(void)
{
    const char *path = getenv("WINSCARD_STUB_READERS");
    FILE *f = fopen(path ? path : "readers.txt", "r");
    char line[1024];
    reader_count = device_count = 0;
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *rest = strchr(line, '=');
        if (!rest) continue;
        *rest++ = 0;
        char *field = strsep(&rest, "|");
        if (!strcmp(line, "reader") && reader_count < MAX_ITEMS) {
            reader_t *r = &readers[reader_count++];
            memset(r, 0, sizeof *r);
            snprintf(r->name, sizeof r->name, "%s", field);
            const char *hex = strsep(&rest, "|");
            for (; hex && hex[0] && hex[1] && r->atr_len < sizeof r->atr; hex += 2)
                sscanf(hex, "%2hhx", &r->atr[r->atr_len++]);
            r->has_card = r->atr_len > 0;
            snprintf(r->id, sizeof r->id, "%s", rest ? rest : "");
        } else if (!strcmp(line, "device") && device_count < MAX_ITEMS) {
            device_t *d = &devices[device_count++];
            memset(d, 0, sizeof *d);
            snprintf(d->id, sizeof d->id, "%s", field);
            while ((field = strsep(&rest, "|")) && d->n < MAX_ITEMS) {
                char *eq = strchr(field, '=');
                if (!eq) continue;
                d->prop[d->n] = strtoul(field, NULL, 0);
                snprintf(d->value[d->n++], 256, "%s", eq + 1);
            }
        }
    }
    if (f) fclose(f);
}

static uintptr_t open_handle(int *table, int value)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (!table[i]) { table[i] = value; return i + 1; }
    return 0;
}

/* The slot of a handle that was given out and not yet closed, else -1 */
static int slot(int *table, uintptr_t handle)
{
    return (handle >= 1 && handle <= MAX_HANDLES && table[handle - 1]) ? (int)handle - 1 : -1;
}

static reader_t *find_reader(const char *name)
{
    for (int i = 0; i < reader_count; i++)
        if (name && !strcmp(readers[i].name, name)) return &readers[i];
    return NULL;
}

EXPORT LONG SCardEstablishContext(DWORD dwScope, void *r1, void *r2, SCARDHANDLE *phContext)
{
    load();
    *phContext = open_handle(contexts, 1);
    return *phContext ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

EXPORT LONG SCardReleaseContext(SCARDHANDLE hContext)
{
    int s = slot(contexts, hContext);
    if (s < 0) return SCARD_E_INVALID_HANDLE;
    contexts[s] = 0;
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardListReaders(SCARDHANDLE hContext, const char *mszGroups, char *mszReaders, DWORD *pcchReaders)
{
    if (slot(contexts, hContext) < 0) return SCARD_E_INVALID_HANDLE;
    if (!reader_count) return SCARD_E_NO_READERS_AVAILABLE;
    DWORD needed = 1;
    for (int i = 0; i < reader_count; i++) needed += strlen(readers[i].name) + 1;
    char *out = mszReaders;
    if (*pcchReaders == SCARD_AUTOALLOCATE)
        *(char **)mszReaders = out = malloc(needed);
    else if (out && *pcchReaders < needed)
        return SCARD_E_INSUFFICIENT_BUFFER;
    *pcchReaders = needed;
    for (int i = 0; out && i < reader_count; i++)
        out = stpcpy(out, readers[i].name) + 1;
    if (out) *out = 0;
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardFreeMemory(SCARDHANDLE hContext, void *pvMem)
{
    if (slot(contexts, hContext) < 0) return SCARD_E_INVALID_HANDLE;
    free(pvMem);
    return SCARD_S_SUCCESS;
}

/* Nothing changes while a context lives, so an unchanged state times out at once */
EXPORT LONG SCardGetStatusChange(SCARDHANDLE hContext, DWORD dwTimeout, SCARD_READERSTATE *states, DWORD cReaders)
{
    int changed = 0;
    if (slot(contexts, hContext) < 0) return SCARD_E_INVALID_HANDLE;
    for (DWORD i = 0; i < cReaders; i++) {
        reader_t *r = find_reader(states[i].szReader);
        if (!r) return SCARD_E_UNKNOWN_READER;
        DWORD state = r->has_card ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY;
        states[i].dwEventState = state;
        if ((states[i].dwCurrentState & ~SCARD_STATE_CHANGED) != state) {
            states[i].dwEventState |= SCARD_STATE_CHANGED;
            changed = 1;
        }
        states[i].cbAtr = r->atr_len;
        memcpy(states[i].rgbAtr, r->atr, r->atr_len);
    }
    return changed ? SCARD_S_SUCCESS : SCARD_E_TIMEOUT;
}

EXPORT LONG SCardConnect(SCARDHANDLE hContext, const char *szReader, DWORD dwShareMode, DWORD dwPreferredProtocols, SCARDHANDLE *phCard, DWORD *pdwActiveProtocol)
{
    if (slot(contexts, hContext) < 0) return SCARD_E_INVALID_HANDLE;
    reader_t *r = find_reader(szReader);
    if (!r) return SCARD_E_UNKNOWN_READER;
    if (!r->has_card) return SCARD_E_NO_SMARTCARD;
    /* The card offers T=1 when its ATR has TD1 (bit 0x80 of T0) naming protocol 1, else T=0 */
    int td1 = 2 + !!(r->atr[1] & 0x10) + !!(r->atr[1] & 0x20) + !!(r->atr[1] & 0x40);
    DWORD protocol = ((r->atr[1] & 0x80) && td1 < (int)r->atr_len && (r->atr[td1] & 0x0F) == 1) ? 2 : 1;
    if (!(dwPreferredProtocols & protocol)) return SCARD_E_PROTO_MISMATCH;
    *phCard = open_handle(cards, (int)(r - readers) + 1);
    if (!*phCard) return SCARD_E_INVALID_HANDLE;
    *pdwActiveProtocol = card_protocol[*phCard - 1] = protocol;
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardDisconnect(SCARDHANDLE hCard, DWORD dwDisposition)
{
    int s = slot(cards, hCard);
    if (s < 0) return SCARD_E_INVALID_HANDLE;
    cards[s] = 0;
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardStatus(SCARDHANDLE hCard, char *mszReaderNames, DWORD *pcchReaderLen, DWORD *pdwState, DWORD *pdwProtocol, unsigned char *pbAtr, DWORD *pcbAtrLen)
{
    int s = slot(cards, hCard);
    if (s < 0) return SCARD_E_INVALID_HANDLE;
    reader_t *r = &readers[cards[s] - 1];
    DWORD names_len = strlen(r->name) + 2;
    if ((mszReaderNames && *pcchReaderLen < names_len) || (pbAtr && *pcbAtrLen < r->atr_len))
        return SCARD_E_INSUFFICIENT_BUFFER;
    if (mszReaderNames) memcpy(mszReaderNames, r->name, names_len - 1), mszReaderNames[names_len - 1] = 0;
    if (pbAtr) memcpy(pbAtr, r->atr, r->atr_len);
    *pcchReaderLen = names_len;
    *pcbAtrLen = r->atr_len;
    *pdwState = SCARD_SPECIFIC;
    *pdwProtocol = card_protocol[s];
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardGetReaderDeviceInstanceId(SCARDHANDLE hContext, const char *szReaderName, char *szDeviceInstanceId, DWORD *pcchDeviceInstanceId)
{
    if (slot(contexts, hContext) < 0) return SCARD_E_INVALID_HANDLE;
    reader_t *r = find_reader(szReaderName);
    if (!r) return SCARD_E_UNKNOWN_READER;
    if (!r->id[0]) return SCARD_E_UNSUPPORTED_FEATURE;
    DWORD needed = strlen(r->id) + 1;
    if (szDeviceInstanceId && *pcchDeviceInstanceId < needed) return SCARD_E_INSUFFICIENT_BUFFER;
    if (szDeviceInstanceId) memcpy(szDeviceInstanceId, r->id, needed);
    *pcchDeviceInstanceId = needed;
    return SCARD_S_SUCCESS;
}

EXPORT void *SetupDiCreateDeviceInfoList(const void *ClassGuid, void *hwndParent)
{
    load();
    uintptr_t set = open_handle(contexts, 1);
    return set ? (void *)set : (void *)(intptr_t)-1;
}

EXPORT int SetupDiOpenDeviceInfo(void *set, const char *DeviceInstanceId, void *hwndParent, DWORD OpenFlags, SP_DEVINFO_DATA *data)
{
    if (slot(contexts, (uintptr_t)set) < 0) return errno = ERROR_INVALID_HANDLE, 0;
    for (int i = 0; i < device_count; i++)
        if (!strcasecmp(devices[i].id, DeviceInstanceId)) {
            data->DevInst = i + 1;
            return 1;
        }
    errno = (int)ERROR_NO_SUCH_DEVINST;
    return 0;
}

EXPORT int SetupDiGetDeviceRegistryProperty(void *set, SP_DEVINFO_DATA *data, DWORD Property, DWORD *PropertyRegDataType, unsigned char *PropertyBuffer, DWORD PropertyBufferSize, DWORD *RequiredSize)
{
    if (slot(contexts, (uintptr_t)set) < 0 || data->DevInst < 1 || data->DevInst > (DWORD)device_count)
        return errno = ERROR_INVALID_HANDLE, 0;
    device_t *d = &devices[data->DevInst - 1];
    for (int i = 0; i < d->n; i++) {
        if (d->prop[i] != Property) continue;
        /* SPDRP_HARDWAREID (1) and SPDRP_COMPATIBLEIDS (2) are lists: NUL between strings, two at the end */
        int multi = Property == 1 || Property == 2;
        DWORD size = strlen(d->value[i]) + 1 + multi;
        *PropertyRegDataType = multi ? REG_MULTI_SZ : REG_SZ;
        *RequiredSize = size;
        if (!PropertyBuffer || PropertyBufferSize < size) return errno = ERROR_INSUFFICIENT_BUFFER, 0;
        memcpy(PropertyBuffer, d->value[i], size - multi);
        for (DWORD j = 0; multi && j < size; j++)
            if (PropertyBuffer[j] == ';') PropertyBuffer[j] = 0;
        if (multi) PropertyBuffer[size - 1] = 0;
        return 1;
    }
    errno = ERROR_INVALID_DATA;
    return 0;
}

EXPORT int SetupDiDestroyDeviceInfoList(void *set)
{
    int s = slot(contexts, (uintptr_t)set);
    if (s < 0) return errno = ERROR_INVALID_HANDLE, 0;
    contexts[s] = 0;
    return 1;
}

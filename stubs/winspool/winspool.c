/*
 * Stand-in for the Windows print spooler (winspool.drv), for running the agent under Mono.
 * Built as libwinspool.drv.so, which Mono loads for [DllImport("winspool.drv")], with just the
 * entry points that the agent's printer source and transport call.
 *
 * Its printers come from a plain file, $WINSPOOL_PRINTERS, one a line: name|driver|state, where
 * state is ready, offline, paper_out, paper_jam, paused or error. Each RAW document is appended to
 * $WINSPOOL_SPOOL/<printer name>.prn, so what the printer would have received can be read back,
 * and a line for it (printer, document name, data type, bytes) is added to $WINSPOOL_SPOOL/spool.log.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int32_t BOOL;

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_LEVEL 124

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

typedef struct {
    WCHAR *pDocName, *pOutputFile, *pDatatype;
} DOC_INFO_1W;

typedef struct {
    char name[256];
    char driver[256];
    DWORD status;
} printer_t;

typedef struct {
    char name[256];
    FILE *out;
    char document[256];
    char datatype[32];
    long bytes;
} handle_t;

/* UTF-16 to UTF-8 (the BMP is enough for printer and document names). */
static void narrow(const WCHAR *in, char *out, size_t size) {
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        WCHAR c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16; returns the number of units written, the terminator included. */
static size_t widen(const char *in, WCHAR *out) {
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)in;
    while (*s) {
        WCHAR c;
        if (*s < 0x80) c = *s++;
        else if ((*s & 0xE0) == 0xC0 && s[1]) { c = (WCHAR)((s[0] & 0x1F) << 6 | (s[1] & 0x3F)); s += 2; }
        else if (s[1] && s[2]) { c = (WCHAR)((s[0] & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F)); s += 3; }
        else break;
        if (out) out[n] = c;
        n++;
    }
    if (out) out[n] = 0;
    return n + 1;
}

static DWORD status_of(const char *state) {
    if (!strcmp(state, "offline")) return 0x80;
    if (!strcmp(state, "paper_out")) return 0x10;
    if (!strcmp(state, "paper_jam")) return 0x8;
    if (!strcmp(state, "paused")) return 0x1;
    if (!strcmp(state, "error")) return 0x2;
    return 0;
}

/* Reads the printers file; returns how many printers it holds (at most max). */
static int load(printer_t *printers, int max) {
    const char *path = getenv("WINSPOOL_PRINTERS");
    FILE *file = path ? fopen(path, "r") : NULL;
    int count = 0;
    char line[1024];
    if (!file) return 0;
    while (count < max && fgets(line, sizeof line, file)) {
        char *name = strtok(line, "|\r\n"), *driver = strtok(NULL, "|\r\n"), *state = strtok(NULL, "|\r\n");
        if (!name || name[0] == '#' || !driver) continue;
        snprintf(printers[count].name, sizeof printers[count].name, "%s", name);
        snprintf(printers[count].driver, sizeof printers[count].driver, "%s", driver);
        printers[count].status = status_of(state ? state : "ready");
        count++;
    }
    fclose(file);
    return count;
}

BOOL EnumPrintersW(DWORD flags, WCHAR *name, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned) {
    printer_t printers[64];
    int count = load(printers, 64), i;
    size_t total = count * sizeof(PRINTER_INFO_2W);
    (void)flags; (void)name;
    if (level != 2) { errno = ERROR_INVALID_LEVEL; return 0; }
    for (i = 0; i < count; i++)
        total += (widen(printers[i].name, NULL) + widen(printers[i].driver, NULL) + widen("RAW", NULL)) * sizeof(WCHAR);
    *needed = (DWORD)total;
    *returned = 0;
    if (!buffer || size < total) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }

    memset(buffer, 0, total);
    WCHAR *strings = (WCHAR *)(buffer + count * sizeof(PRINTER_INFO_2W));
    for (i = 0; i < count; i++) {
        PRINTER_INFO_2W *info = (PRINTER_INFO_2W *)buffer + i;
        info->pPrinterName = strings; strings += widen(printers[i].name, strings);
        info->pDriverName = strings; strings += widen(printers[i].driver, strings);
        info->pDatatype = strings; strings += widen("RAW", strings);
        info->Status = printers[i].status;
    }
    *returned = (DWORD)count;
    return 1;
}

BOOL OpenPrinterW(WCHAR *name, void **printer, void *defaults) {
    printer_t printers[64];
    int count = load(printers, 64), i;
    char wanted[256];
    (void)defaults;
    narrow(name, wanted, sizeof wanted);
    for (i = 0; i < count; i++) {
        if (!strcmp(printers[i].name, wanted)) {
            handle_t *handle = calloc(1, sizeof *handle);
            snprintf(handle->name, sizeof handle->name, "%s", wanted);
            *printer = handle;
            return 1;
        }
    }
    *printer = NULL;
    errno = ERROR_INVALID_PRINTER_NAME;
    return 0;
}

DWORD StartDocPrinterW(void *printer, DWORD level, DOC_INFO_1W *info) {
    handle_t *handle = printer;
    char path[1024];
    const char *spool = getenv("WINSPOOL_SPOOL");
    if (!handle || level != 1) { errno = ERROR_INVALID_HANDLE; return 0; }
    narrow(info->pDocName, handle->document, sizeof handle->document);
    narrow(info->pDatatype, handle->datatype, sizeof handle->datatype);
    snprintf(path, sizeof path, "%s/%s.prn", spool ? spool : ".", handle->name);
    handle->out = fopen(path, "ab");
    if (!handle->out) return 0;
    handle->bytes = 0;
    return 1;
}

BOOL StartPagePrinter(void *printer) { return printer != NULL; }

BOOL WritePrinter(void *printer, const void *bytes, DWORD count, DWORD *written) {
    handle_t *handle = printer;
    *written = 0;
    if (!handle || !handle->out) { errno = ERROR_INVALID_HANDLE; return 0; }
    *written = (DWORD)fwrite(bytes, 1, count, handle->out);
    handle->bytes += *written;
    return *written == count;
}

BOOL EndPagePrinter(void *printer) { return printer != NULL; }

BOOL EndDocPrinter(void *printer) {
    handle_t *handle = printer;
    char path[1024];
    const char *spool = getenv("WINSPOOL_SPOOL");
    FILE *log;
    if (!handle || !handle->out) { errno = ERROR_INVALID_HANDLE; return 0; }
    fclose(handle->out);
    handle->out = NULL;
    snprintf(path, sizeof path, "%s/spool.log", spool ? spool : ".");
    if ((log = fopen(path, "a"))) {
        fprintf(log, "%s\t%s\t%s\t%ld bytes\n", handle->name, handle->document, handle->datatype, handle->bytes);
        fclose(log);
    }
    return 1;
}

BOOL ClosePrinter(void *printer) {
    handle_t *handle = printer;
    if (!handle) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (handle->out) fclose(handle->out);
    free(handle);
    return 1;
}

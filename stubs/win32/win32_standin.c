/*
 * Stand-in for the Windows libraries the collectors bind to, so the tests run on Linux: the tests
 * project builds it into its output as kernel32.dll, psapi.dll, pdh.dll, dxgi.dll and nvml.dll.
 * Process calls do the real work over /proc. The GPU (PDH counters, DXGI adapters, NVML devices)
 * comes from gpu-standin.txt beside this library, re-read at each PDH collect, DXGI factory
 * creation and NVML init; with no file there is no GPU. One line per item:
 *   adapter <luid high hex> <luid low hex> <dedicated bytes> <name>
 *   engine <pdh instance name> <utilization %>
 *   memory <pdh instance name> <dedicated bytes> <shared bytes>
 *   nvml <temp C> <power mW> <graphics MHz> <memory MHz> <fan %> <util %> <total bytes> <used bytes> <name>
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;

/* ---- kernel32 / psapi over /proc ---- */

/* A process handle holds its pid; a snapshot handle, its walk over /proc. */
typedef struct { int pid; DIR *dir; } Handle;

typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    WCHAR szExeFile[260];
} PROCESSENTRY32W;

typedef struct {
    uint32_t cb, PageFaultCount;
    size_t PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
        QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage,
        PrivateUsage, PrivateWorkingSetSize;
    uint64_t SharedCommitUsage;
} PROCESS_MEMORY_COUNTERS_EX2;

typedef struct { uint64_t ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; } IO_COUNTERS;

/* Reads /proc/PID/stat: the name and the numbered fields after it (field 3 is the state). */
static int read_stat(int pid, char *name, size_t name_size, unsigned long long *fields, int count)
{
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *open = strchr(buf, '('), *close = strrchr(buf, ')');
    if (!open || !close) return 0;
    if (name) snprintf(name, name_size, "%.*s", (int)(close - open - 1), open + 1);
    char *p = close + 2;
    fields[3] = (unsigned char)*p++; /* state letter */
    for (int i = 4; i < count; i++) fields[i] = strtoull(p, &p, 10);
    return 1;
}

/* Widens to UTF-16 code units (the names and paths met here are ASCII); returns the length. */
static size_t widen(const char *s, WCHAR *out, size_t capacity)
{
    size_t n = 0;
    for (; s[n] && n + 1 < capacity; n++) out[n] = (unsigned char)s[n];
    out[n] = 0;
    return n;
}

Handle *OpenProcess(uint32_t rights, BOOL inherit, int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (pid <= 0 || access(path, R_OK) != 0) return NULL;
    Handle *h = calloc(1, sizeof *h);
    h->pid = pid;
    return h;
}

BOOL CloseHandle(Handle *h)
{
    if (!h) return 0;
    if (h->dir) closedir(h->dir);
    free(h);
    return 1;
}

Handle *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    DIR *dir = opendir("/proc");
    if (!dir) return (Handle *)(intptr_t)-1;
    Handle *h = calloc(1, sizeof *h);
    h->dir = dir;
    return h;
}

BOOL Process32NextW(Handle *snapshot, PROCESSENTRY32W *entry)
{
    struct dirent *d;
    while ((d = readdir(snapshot->dir))) {
        int pid = atoi(d->d_name);
        char name[64];
        unsigned long long f[21];
        /* An exited child waiting to be reaped is no longer running. */
        if (pid <= 0 || !read_stat(pid, name, sizeof name, f, 21) || f[3] == 'Z') continue;
        entry->th32ProcessID = pid;
        entry->th32ParentProcessID = f[4];
        entry->cntThreads = f[20];
        widen(name, entry->szExeFile, 260);
        return 1;
    }
    return 0;
}

BOOL Process32FirstW(Handle *snapshot, PROCESSENTRY32W *entry)
{
    rewinddir(snapshot->dir);
    return Process32NextW(snapshot, entry);
}

BOOL GetProcessTimes(Handle *h, int64_t *creation, int64_t *exit, int64_t *kernel, int64_t *user)
{
    unsigned long long f[23], boot = 0;
    if (!h || !read_stat(h->pid, NULL, 0, f, 23)) return 0;
    FILE *stat = fopen("/proc/stat", "r");
    char line[256];
    while (stat && fgets(line, sizeof line, stat))
        if (sscanf(line, "btime %llu", &boot) == 1) break;
    if (stat) fclose(stat);
    long long hz = sysconf(_SC_CLK_TCK), ticks = 10000000;
    /* FILETIMEs count 100-ns ticks from 1601; /proc counts clock ticks from boot. */
    *creation = 116444736000000000LL + (long long)boot * ticks + (long long)f[22] * ticks / hz;
    *exit = 0;
    *kernel = (long long)f[15] * ticks / hz;
    *user = (long long)f[14] * ticks / hz;
    return 1;
}

/* Reads "Key: value" pairs of a /proc/PID file into the values named by keys. */
static int read_keyed(int pid, const char *file, const char **keys, unsigned long long *values, int count)
{
    char path[64], line[256];
    snprintf(path, sizeof path, "/proc/%d/%s", pid, file);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        for (int i = 0; i < count; i++) {
            size_t n = strlen(keys[i]);
            if (!strncmp(line, keys[i], n) && line[n] == ':') values[i] = strtoull(line + n + 1, NULL, 10);
        }
    fclose(f);
    return 1;
}

BOOL GetProcessMemoryInfo(Handle *h, PROCESS_MEMORY_COUNTERS_EX2 *out, uint32_t cb)
{
    static const char *keys[] = { "VmHWM", "VmRSS", "RssAnon", "VmData" };
    unsigned long long kb[4] = { 0 };
    if (!h || cb < offsetof(PROCESS_MEMORY_COUNTERS_EX2, PrivateWorkingSetSize)
        || !read_keyed(h->pid, "status", keys, kb, 4)) return 0;
    PROCESS_MEMORY_COUNTERS_EX2 c = { .cb = cb };
    c.PeakWorkingSetSize = kb[0] * 1024;
    c.WorkingSetSize = kb[1] * 1024;
    c.PrivateWorkingSetSize = kb[2] * 1024;
    c.PrivateUsage = c.PagefileUsage = c.PeakPagefileUsage = kb[3] * 1024;
    memcpy(out, &c, cb < sizeof c ? cb : sizeof c);
    return 1;
}

BOOL GetProcessIoCounters(Handle *h, IO_COUNTERS *out)
{
    static const char *keys[] = { "syscr", "syscw", "rchar", "wchar" };
    unsigned long long v[4] = { 0 };
    if (!h || !read_keyed(h->pid, "io", keys, v, 4)) return 0;
    *out = (IO_COUNTERS){ v[0], v[1], 0, v[2], v[3], 0 };
    return 1;
}

BOOL GetProcessHandleCount(Handle *h, uint32_t *count)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/fd", h ? h->pid : 0);
    DIR *dir = h ? opendir(path) : NULL;
    if (!dir) return 0;
    *count = 0;
    for (struct dirent *d; (d = readdir(dir));)
        if (d->d_name[0] != '.') ++*count;
    closedir(dir);
    return 1;
}

BOOL QueryFullProcessImageNameW(Handle *h, uint32_t flags, WCHAR *buffer, uint32_t *size)
{
    char path[64], target[4096];
    snprintf(path, sizeof path, "/proc/%d/exe", h ? h->pid : 0);
    ssize_t n = h ? readlink(path, target, sizeof target - 1) : -1;
    if (n < 0 || (size_t)n >= *size) return 0;
    target[n] = 0;
    *size = widen(target, buffer, *size);
    return 1;
}

/* ---- the GPU, from gpu-standin.txt ---- */

typedef struct { char kind[8]; char name[128]; double v[8]; } Line;
static Line lines[64];
static int line_count;

static void load(void)
{
    Dl_info info;
    char path[4096];
    dladdr((void *)load, &info);
    snprintf(path, sizeof path, "%s", info.dli_fname);
    char *slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "gpu-standin.txt");
    line_count = 0;
    FILE *f = fopen(path, "r");
    char text[512];
    while (f && line_count < 64 && fgets(text, sizeof text, f)) {
        Line *l = &lines[line_count];
        double *v = l->v;
        unsigned hi, lo;
        int ok = 0;
        if (sscanf(text, "adapter %x %x %lf %127[^\n]", &hi, &lo, &v[2], l->name) == 4) {
            v[0] = hi; v[1] = lo; ok = 1;
        } else if (sscanf(text, "engine %127s %lf", l->name, &v[0]) == 2
                   || sscanf(text, "memory %127s %lf %lf", l->name, &v[0], &v[1]) == 3) {
            ok = 1;
        } else if (sscanf(text, "nvml %lf %lf %lf %lf %lf %lf %lf %lf %127[^\n]",
                          &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7], l->name) == 9) {
            ok = 1;
        }
        if (ok) sscanf(text, "%7s", l->kind), line_count++;
    }
    if (f) fclose(f);
}

static int count_kind(const char *kind)
{
    int n = 0;
    for (int i = 0; i < line_count; i++) n += !strcmp(lines[i].kind, kind);
    return n;
}

static Line *nth_kind(const char *kind, int index)
{
    for (int i = 0; i < line_count; i++)
        if (!strcmp(lines[i].kind, kind) && index-- == 0) return &lines[i];
    return NULL;
}

/* pdh */

enum { PDH_MORE_DATA = 0x800007D2, PDH_CSTATUS_NO_OBJECT = 0xC0000BB8, PDH_FMT_LARGE = 0x400 };
typedef struct { WCHAR *name; uint32_t status; union { double d; int64_t l; } value; } PdhItem;

uint32_t PdhOpenQueryW(const WCHAR *source, intptr_t user, void **query)
{
    *query = malloc(1);
    return 0;
}

/* Counter handles are 1 (engine utilization), 2 (dedicated memory) and 3 (shared memory). */
uint32_t PdhAddEnglishCounterW(void *query, const WCHAR *path, intptr_t user, intptr_t *counter)
{
    char narrow[256];
    size_t i = 0;
    for (; path[i] && i < sizeof narrow - 1; i++) narrow[i] = (char)path[i];
    narrow[i] = 0;
    *counter = strstr(narrow, "Utilization Percentage") ? 1 : strstr(narrow, "Dedicated Usage") ? 2
             : strstr(narrow, "Shared Usage") ? 3 : 0;
    load();
    return *counter && line_count ? 0 : PDH_CSTATUS_NO_OBJECT;
}

uint32_t PdhCollectQueryData(void *query)
{
    load();
    return 0;
}

uint32_t PdhGetFormattedCounterArrayW(intptr_t counter, uint32_t format, uint32_t *size, uint32_t *count, void *buffer)
{
    const char *kind = counter == 1 ? "engine" : "memory";
    int n = count_kind(kind);
    size_t needed = n * sizeof(PdhItem);
    for (int i = 0; i < n; i++) needed += (strlen(nth_kind(kind, i)->name) + 1) * sizeof(WCHAR);
    *count = n;
    if (!buffer || *size < needed) {
        *size = needed;
        return PDH_MORE_DATA;
    }
    PdhItem *items = buffer;
    WCHAR *names = (WCHAR *)(items + n);
    for (int i = 0; i < n; i++) {
        Line *l = nth_kind(kind, i);
        double value = l->v[counter == 3 ? 1 : 0];
        size_t written = widen(l->name, names, 128);
        items[i].name = names;
        items[i].status = 0;
        if (format & PDH_FMT_LARGE) items[i].value.l = (int64_t)value;
        else items[i].value.d = value;
        names += written + 1;
    }
    *size = needed;
    return 0;
}

uint32_t PdhCloseQuery(void *query)
{
    free(query);
    return 0;
}

/* dxgi: a factory and adapters as COM objects, called through their vtables. */

typedef struct {
    WCHAR Description[128];
    uint32_t VendorId, DeviceId, SubSysId, Revision;
    size_t DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
    uint32_t LuidLowPart;
    int32_t LuidHighPart;
    uint32_t Flags;
} DXGI_ADAPTER_DESC1;

typedef struct { void **vtbl; DXGI_ADAPTER_DESC1 desc; } Adapter;
typedef struct { void **vtbl; int count; DXGI_ADAPTER_DESC1 descs[16]; } Factory;

static uint32_t release(void *obj) { free(obj); return 0; }

static int32_t get_desc1(Adapter *adapter, DXGI_ADAPTER_DESC1 *desc)
{
    *desc = adapter->desc;
    return 0;
}

static void *adapter_vtbl[11] = { [2] = release, [10] = get_desc1 };

static int32_t enum_adapters1(Factory *factory, uint32_t index, Adapter **out)
{
    if (index >= (uint32_t)factory->count) return (int32_t)0x887A0002; /* DXGI_ERROR_NOT_FOUND */
    *out = malloc(sizeof **out);
    (*out)->vtbl = adapter_vtbl;
    (*out)->desc = factory->descs[index];
    return 0;
}

static void *factory_vtbl[14] = { [2] = release, [12] = enum_adapters1 };

int32_t CreateDXGIFactory1(const void *riid, Factory **out)
{
    load();
    Factory *factory = calloc(1, sizeof *factory);
    factory->vtbl = factory_vtbl;
    for (Line *l; factory->count < 16 && (l = nth_kind("adapter", factory->count));) {
        DXGI_ADAPTER_DESC1 *d = &factory->descs[factory->count++];
        widen(l->name, d->Description, 128);
        d->LuidHighPart = (int32_t)l->v[0];
        d->LuidLowPart = (uint32_t)l->v[1];
        d->DedicatedVideoMemory = (size_t)l->v[2];
    }
    *out = factory;
    return 0;
}

/* nvml: device handles are 1-based indices into the nvml lines. */

enum { NVML_SUCCESS = 0, NVML_ERROR_INVALID_ARGUMENT = 2, NVML_ERROR_NOT_SUPPORTED = 3, NVML_ERROR_DRIVER_NOT_LOADED = 9 };

static Line *device(intptr_t handle) { return handle > 0 ? nth_kind("nvml", handle - 1) : NULL; }

int nvmlInit_v2(void)
{
    load();
    return count_kind("nvml") ? NVML_SUCCESS : NVML_ERROR_DRIVER_NOT_LOADED;
}

int nvmlShutdown(void) { return NVML_SUCCESS; }

int nvmlDeviceGetCount_v2(uint32_t *count)
{
    *count = count_kind("nvml");
    return NVML_SUCCESS;
}

int nvmlDeviceGetHandleByIndex_v2(uint32_t index, intptr_t *handle)
{
    if (!device(index + 1)) return NVML_ERROR_INVALID_ARGUMENT;
    *handle = index + 1;
    return NVML_SUCCESS;
}

int nvmlDeviceGetName(intptr_t handle, char *name, uint32_t length)
{
    Line *l = device(handle);
    if (!l) return NVML_ERROR_INVALID_ARGUMENT;
    snprintf(name, length, "%s", l->name);
    return NVML_SUCCESS;
}

/* One uint reading, the nth value of the device's line. */
static int reading(intptr_t handle, int index, uint32_t *out)
{
    Line *l = device(handle);
    if (!l) return NVML_ERROR_INVALID_ARGUMENT;
    *out = (uint32_t)l->v[index];
    return NVML_SUCCESS;
}

int nvmlDeviceGetTemperature(intptr_t handle, int sensor, uint32_t *out) { return reading(handle, 0, out); }
int nvmlDeviceGetPowerUsage(intptr_t handle, uint32_t *out) { return reading(handle, 1, out); }
int nvmlDeviceGetFanSpeed(intptr_t handle, uint32_t *out) { return reading(handle, 4, out); }

int nvmlDeviceGetClockInfo(intptr_t handle, int type, uint32_t *out)
{
    return type == 0 ? reading(handle, 2, out) : type == 2 ? reading(handle, 3, out) : NVML_ERROR_NOT_SUPPORTED;
}

int nvmlDeviceGetUtilizationRates(intptr_t handle, uint32_t out[2])
{
    out[1] = 0;
    return reading(handle, 5, &out[0]);
}

int nvmlDeviceGetMemoryInfo(intptr_t handle, uint64_t out[3])
{
    Line *l = device(handle);
    if (!l) return NVML_ERROR_INVALID_ARGUMENT;
    out[0] = (uint64_t)l->v[6];
    out[2] = (uint64_t)l->v[7];
    out[1] = out[0] - out[2];
    return NVML_SUCCESS;
}

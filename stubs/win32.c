/*
 * Stand-in for the store interface device and the Win32 calls that the suite makes. The device is
 * the directory XENIFACE_STUB_DIR while it holds no "unplugged" marker: keys are folders under
 * store/ with values in ".v"; "log", "suspend" and host/ hold the rest.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <ftw.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>

#define MAX 256
#define NOT_FOUND 2

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
static const GUID xeniface = { 0xb2cfb085, 0xaa5e, 0x47e1, { 0x8b, 0xf7, 0x97, 0x93, 0xf3, 0x15, 0x45, 0x65 } };

enum kind { FREE, EVENT, DEVICE, WATCH, NOTIFY };

/* Each object that the code holds a handle to, whose handle is its index + 0x100. */
static struct object {
    enum kind kind;
    int signalled;
    char path[512];
    uint64_t hash;
    intptr_t event, target;
} objects[MAX];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

struct broadcast_handle { uint32_t size, type, reserved; intptr_t handle; };
struct broadcast_interface { uint32_t size, type, reserved; GUID guid; char name[256]; };
struct device_event { uint32_t type; struct broadcast_handle handle; struct broadcast_interface interface; };
static uint32_t (*service_handler)(uint32_t control, uint32_t type, void *data, void *context);
static void *service_context;

static const char *stub_dir(void) { return getenv("XENIFACE_STUB_DIR") ? getenv("XENIFACE_STUB_DIR") : ""; }

static int exists(const char *dir, const char *name)
{
    char path[1024];
    return snprintf(path, sizeof path, "%s/%s", dir, name) && access(path, F_OK) == 0;
}

static intptr_t add_object(enum kind kind, const char *path)
{
    intptr_t handle = -1;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX && handle < 0; i++) {
        if (objects[i].kind == FREE) {
            memset(&objects[i], 0, sizeof objects[i]);
            objects[i].kind = kind;
            snprintf(objects[i].path, sizeof objects[i].path, "%s", path);
            handle = i + 0x100;
        }
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

static struct object *get_object(intptr_t handle, enum kind kind)
{
    intptr_t i = handle - 0x100;
    return i >= 0 && i < MAX && objects[i].kind == kind ? &objects[i] : NULL;
}

static void write_file(const char *path, const char *text, const char *mode)
{
    FILE *f = fopen(path, mode);
    if (f) {
        fputs(text, f);
        fclose(f);
    }
}

static size_t read_file(const char *path, char *buffer, size_t size)
{
    FILE *f = fopen(path, "r");
    size_t n = f ? fread(buffer, 1, size - 1, f) : 0;
    buffer[n] = 0;
    return f && fclose(f) ? 0 : n;
}

/* Records what a host-changing call was asked in host/<name>. */
static int record(const char *name, const char *text)
{
    char path[1024];
    mkdir(strcat(strcpy(path, stub_dir()), "/host"), 0777);
    write_file(strcat(strcat(path, "/"), name), text, "w");
    return 1;
}

static uint64_t fnv(uint64_t hash, const char *text, size_t n)
{
    while (n--)
        hash = (hash ^ (unsigned char)*text++) * 1099511628211ULL;
    return hash;
}

/* A hash of a node's value and its whole subtree, 0 when the node is missing. */
static uint64_t tree_hash(const char *path)
{
    char child[1024], value[4096];
    DIR *dir = opendir(path);
    if (!dir)
        return 0;
    snprintf(child, sizeof child, "%s/.v", path);
    uint64_t hash = fnv(14695981039346656037ULL, value, read_file(child, value, sizeof value));
    for (struct dirent *e; (e = readdir(dir));) {
        snprintf(child, sizeof child, "%s/%s", path, e->d_name);
        if (e->d_name[0] != '.')
            hash += fnv(tree_hash(child), e->d_name, strlen(e->d_name));
    }
    closedir(dir);
    return hash;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw) { return remove(path); }

/* The device's control codes. Keys that begin with "/" are absolute, others relative to the VM's home. */
int DeviceIoControl(intptr_t handle, uint32_t code, char *in, uint32_t in_size, char *out, uint32_t size,
                    uint32_t *returned, void *overlapped)
{
    struct object *device = get_object(handle, DEVICE);
    uint32_t function = (code >> 2) & 0xFFF;
    char path[1024], file[1100];
    DIR *d;
    struct timeval now;
    *returned = 0;
    errno = NOT_FOUND;
    if (!device)
        return 0;
    /* The add-watch input is {char *Path; ULONG PathLength; HANDLE Event}. */
    const char *key = function == 0x805 ? *(char **)in : function <= 0x803 ? in : "";
    snprintf(path, sizeof path, "%s/store%s%s", device->path, key[0] == '/' ? "" : "/local/domain/1/", key);
    snprintf(file, sizeof file, "%s/.v", path);
    if (function == 0x800 && exists(path, ".")) {
        *returned = read_file(file, out, size) + 1;
    } else if (function == 0x801) {
        for (char *p = path + 1; *p; p++) {
            if (*p == '/') {
                *p = 0;
                mkdir(path, 0777);
                *p = '/';
            }
        }
        mkdir(path, 0777);
        snprintf(path + strlen(path), 64, "/.v%d", (int)getpid());
        write_file(path, in + strlen(in) + 1, "w");
        rename(path, file);
    } else if (function == 0x802 && (d = opendir(path))) {
        for (struct dirent *e; (e = readdir(d));) {
            if (e->d_name[0] != '.' && *returned + strlen(e->d_name) + 2 <= size)
                *returned += sprintf(out + *returned, "%s", e->d_name) + 1;
        }
        closedir(d);
        out[(*returned)++] = 0;
    } else if (function == 0x803) {
        return nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0;
    } else if (function == 0x805) {
        intptr_t context = add_object(WATCH, path);
        get_object(context, WATCH)->event = ((intptr_t *)in)[2];
        /* No subtree hashes to 1, so the watch fires on the next wait. */
        get_object(context, WATCH)->hash = 1;
        *(intptr_t *)out = context;
        *returned = sizeof context;
    } else if (function == 0x806 && get_object(*(intptr_t *)in, WATCH)) {
        get_object(*(intptr_t *)in, WATCH)->kind = FREE;
    } else if (function == 0x830) {
        snprintf(file, sizeof file, "%s/suspend", device->path);
        read_file(file, path, sizeof path);
        *(uint32_t *)out = strtoul(path, NULL, 10);
        *returned = 4;
    } else if (function == 0x840) {
        gettimeofday(&now, NULL);
        *(uint64_t *)out = ((uint64_t)now.tv_sec + 11644473600ULL) * 10000000ULL + now.tv_usec * 10ULL;
        out[8] = 0;
        *returned = 12;
    } else if (function == 0x84F) {
        snprintf(file, sizeof file, "%s/log", device->path);
        write_file(file, in, "a");
        write_file(file, "\n", "a");
    } else {
        return 0;
    }
    return 1;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                    uint32_t flags, intptr_t template)
{
    errno = NOT_FOUND;
    return strcmp(name, stub_dir()) == 0 && exists(name, ".") && !exists(name, "unplugged") ? add_object(DEVICE, name) : -1;
}

int CloseHandle(intptr_t handle)
{
    intptr_t i = handle - 0x100;
    if (i < 0 || i >= MAX || objects[i].kind == FREE)
        return 0;
    objects[i].kind = FREE;
    return 1;
}

/* Events are auto-reset and start unsignalled, as the code makes them. */
intptr_t CreateEvent(void *security, int manual, int initial, const char *name) { return add_object(EVENT, ""); }

/* Polls every 50 ms, signalling the event of each watch whose subtree any process changed. */
uint32_t WaitForMultipleObjects(uint32_t count, const intptr_t *handles, int wait_all, uint32_t milliseconds)
{
    for (uint32_t waited = 0; count; waited += 50) {
        pthread_mutex_lock(&lock);
        for (int i = 0; i < MAX; i++) {
            uint64_t hash = objects[i].kind == WATCH ? tree_hash(objects[i].path) : 0;
            struct object *event = get_object(objects[i].event, EVENT);
            if (hash != objects[i].hash && event)
                event->signalled = 1;
            objects[i].hash = hash;
        }
        for (uint32_t i = 0; i < count; i++) {
            struct object *event = get_object(handles[i], EVENT);
            if (!event || event->signalled) {
                if (event)
                    event->signalled = 0;
                pthread_mutex_unlock(&lock);
                return event ? i : 0xFFFFFFFF;
            }
        }
        pthread_mutex_unlock(&lock);
        if (milliseconds != 0xFFFFFFFF && waited >= milliseconds)
            return 0x102;
        usleep(50000);
    }
    return 0xFFFFFFFF;
}

/* The device set is 1 while the device is present, else 2. */
intptr_t SetupDiGetClassDevs(const GUID *guid, void *enumerator, intptr_t parent, uint32_t flags)
{
    return memcmp(guid, &xeniface, sizeof xeniface) == 0 && exists(stub_dir(), ".") && !exists(stub_dir(), "unplugged") ? 1 : 2;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, void *info, const GUID *guid, uint32_t index, uint32_t *data)
{
    errno = 259;
    memcpy(data + 1, guid, sizeof *guid);
    return set == 1 && index == 0;
}

int SetupDiGetDeviceInterfaceDetail(intptr_t set, void *data, char *detail, uint32_t size, void *required, void *info)
{
    return snprintf(detail + 4, size - 4, "%s", stub_dir()) > 0;
}

int SetupDiDestroyDeviceInfoList(intptr_t set) { return 1; }

intptr_t RegisterDeviceNotification(intptr_t recipient, struct broadcast_handle *filter, uint32_t flags)
{
    intptr_t notify = add_object(NOTIFY, "");
    get_object(notify, NOTIFY)->target = filter->type == 6 ? filter->handle : 0;
    return notify;
}

uint32_t UnregisterDeviceNotification(intptr_t notify) { return get_object(notify, NOTIFY) && CloseHandle(notify); }

static void *deliver(void *argument)
{
    struct device_event *e = argument;
    service_handler(0x0B, e->type, e->type == 0x8000 ? (void *)&e->interface : (void *)&e->handle, service_context);
    return NULL;
}

/*
 * Sends the service handler query-remove (0x8001) of each registered handle when the "unplugged"
 * marker is created, arrival (0x8000) of the interface when it is removed; each on a thread that
 * then ends, so that the handler's runtime need not wait for it on exit.
 */
static void *watch_marker(void *unused)
{
    static struct device_event events[MAX];
    for (int was = 0;; usleep(100000)) {
        int now = exists(stub_dir(), "unplugged"), n = 0;
        pthread_t thread;
        pthread_mutex_lock(&lock);
        for (int i = 0; i < MAX && now && !was; i++) {
            if (objects[i].kind == NOTIFY && objects[i].target) {
                events[n].type = 0x8001;
                events[n++].handle = (struct broadcast_handle){ sizeof(struct broadcast_handle), 6, 0, objects[i].target };
            }
        }
        pthread_mutex_unlock(&lock);
        if (!now && was) {
            events[n].type = 0x8000;
            events[n].interface = (struct broadcast_interface){ sizeof(struct broadcast_interface), 5, 0, xeniface };
            snprintf(events[n++].interface.name, 256, "%s", stub_dir());
        }
        for (int i = 0; i < n; i++) {
            pthread_create(&thread, NULL, deliver, &events[i]);
            pthread_join(thread, NULL);
        }
        was = now;
    }
    return NULL;
}

intptr_t RegisterServiceCtrlHandlerEx(const char *name, void *handler, void *context)
{
    pthread_t thread;
    int first = !service_handler;
    service_handler = handler;
    service_context = context;
    if (first)
        pthread_create(&thread, NULL, watch_marker, NULL);
    return 1;
}

int SetComputerNameEx(int type, const char *name) { return record("computername", name); }

/* SYSTEMTIME: year, month, day of week, day, hour, minute, second, milliseconds. */
static int record_time(const char *name, const uint16_t *t)
{
    char text[64];
    snprintf(text, sizeof text, "%04u-%02u-%02u %02u:%02u:%02u.%03u", t[0], t[1], t[3], t[4], t[5], t[6], t[7]);
    return record(name, text);
}

int SetSystemTime(const uint16_t *time) { return record_time("systemtime", time); }

int SetLocalTime(const uint16_t *time) { return record_time("localtime", time); }

/* The Net functions take UTF-16 strings; the domain joined is recorded, empty once unjoined. */
uint32_t NetJoinDomain(const uint16_t *server, const uint16_t *domain, const uint16_t *ou, const uint16_t *account,
                       const uint16_t *password, uint32_t options)
{
    char text[256] = "";
    for (int i = 0; domain[i] && i < 255; i++)
        text[i] = (char)domain[i];
    return !record("domain", text);
}

uint32_t NetUnjoinDomain(const uint16_t *server, const uint16_t *account, const uint16_t *password, uint32_t options)
{
    return !record("domain", "");
}

/* No user session is at the console of this host. */
uint32_t WTSGetActiveConsoleSessionId(void) { return 0xFFFFFFFF; }

/*
 * Stand-in for the store interface device and for the Win32 DLLs that the suite calls, so that
 * it runs on Linux under Mono. Built as one library that is reached as libsetupapi.so,
 * libkernel32.so, libuser32.so, libadvapi32.so and libnetapi32.so; it holds only the functions
 * that the code calls.
 *
 * The device lives in the directory named by XENIFACE_STUB_DIR and is present while that
 * directory exists and holds no "unplugged" marker. Each key is a folder under store/ with its
 * value in a file ".v" inside it, so every process sees the same store. Log lines go to "log",
 * the suspend count is read from "suspend", and what the host-changing calls were asked is
 * recorded in files under host/.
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

#define HOME "/local/domain/1/"
#define MAX_HANDLES 256
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_MORE_ITEMS 259
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEQUERYREMOVE 0x8001
#define DBT_DEVTYP_DEVICEINTERFACE 5
#define DBT_DEVTYP_HANDLE 6
#define SERVICE_CONTROL_DEVICEEVENT 0x0B

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
static const GUID xeniface = { 0xb2cfb085, 0xaa5e, 0x47e1, { 0x8b, 0xf7, 0x97, 0x93, 0xf3, 0x15, 0x45, 0x65 } };

enum kind { FREE, EVENT, DEVICE, WATCH, NOTIFY, DEVINFO };

/* One table for every object that the code holds a handle to; a handle is its index + 0x100. */
static struct object
{
    enum kind kind;
    int signalled, manual;
    char path[512];
    uint64_t hash;
    intptr_t event, target;
} objects[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

struct broadcast_handle { uint32_t size, type, reserved; intptr_t handle, notify; GUID event; uint32_t offset; char data[2]; };
struct broadcast_interface { uint32_t size, type, reserved; GUID guid; char name[256]; };
typedef uint32_t (*handler_ex)(uint32_t control, uint32_t type, void *data, void *context);
static handler_ex service_handler;
static void *service_context;

static const char *stub_dir(void)
{
    const char *dir = getenv("XENIFACE_STUB_DIR");
    return dir ? dir : "";
}

static int exists(const char *dir, const char *name)
{
    char path[1024];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return access(path, F_OK) == 0;
}

static int present(void)
{
    return stub_dir()[0] && exists(stub_dir(), ".") && !exists(stub_dir(), "unplugged");
}

static intptr_t add_object(enum kind kind, const char *path)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (objects[i].kind == FREE)
        {
            memset(&objects[i], 0, sizeof objects[i]);
            objects[i].kind = kind;
            snprintf(objects[i].path, sizeof objects[i].path, "%s", path ? path : "");
            pthread_mutex_unlock(&lock);
            return i + 0x100;
        }
    }
    pthread_mutex_unlock(&lock);
    return -1;
}

static struct object *get_object(intptr_t handle, enum kind kind)
{
    intptr_t i = handle - 0x100;
    if (i < 0 || i >= MAX_HANDLES || objects[i].kind != kind)
        return NULL;
    return &objects[i];
}

static void write_file(const char *path, const char *text, const char *mode)
{
    FILE *f = fopen(path, mode);
    if (f)
    {
        fputs(text, f);
        fclose(f);
    }
}

static size_t read_file(const char *path, char *buffer, size_t size)
{
    FILE *f = fopen(path, "r");
    size_t n = f ? fread(buffer, 1, size - 1, f) : 0;
    buffer[n] = 0;
    if (f)
        fclose(f);
    return n;
}

static void make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
    {
        if (*p == '/')
        {
            *p = 0;
            mkdir(path, 0777);
            *p = '/';
        }
    }
    mkdir(path, 0777);
}

/* Keys that begin with "/" are absolute; others are relative to the VM's home. */
static void node_path(char *out, size_t size, const char *dir, const char *key)
{
    snprintf(out, size, "%s/store%s%s", dir, key[0] == '/' ? "" : HOME, key);
    size_t n = strlen(out);
    if (n && out[n - 1] == '/')
        out[n - 1] = 0;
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
    for (struct dirent *e; (e = readdir(dir)) != NULL;)
    {
        if (e->d_name[0] == '.')
            continue;
        snprintf(child, sizeof child, "%s/%s", path, e->d_name);
        hash += fnv(tree_hash(child), e->d_name, strlen(e->d_name));
    }
    closedir(dir);
    return hash;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    return remove(path);
}

static int store_call(const char *dir, uint32_t function, const char *in, char *out, uint32_t out_size, uint32_t *returned)
{
    char path[1024], file[1100];
    struct timeval now;
    if (function <= 0x803)
    {
        node_path(path, sizeof path, dir, in);
        snprintf(file, sizeof file, "%s/.v", path);
    }
    switch (function)
    {
    case 0x800:
        if (!exists(path, "."))
            return ERROR_FILE_NOT_FOUND;
        *returned = read_file(file, out, out_size) + 1;
        return 0;
    case 0x801:
        make_dirs(path);
        snprintf(file, sizeof file, "%s/.v%d", path, (int)getpid());
        write_file(file, in + strlen(in) + 1, "w");
        snprintf(path + strlen(path), sizeof path - strlen(path), "/.v");
        return rename(file, path) ? ERROR_FILE_NOT_FOUND : 0;
    case 0x802:
    {
        DIR *d = opendir(path);
        if (!d)
            return ERROR_FILE_NOT_FOUND;
        uint32_t n = 0;
        for (struct dirent *e; (e = readdir(d)) != NULL;)
        {
            if (e->d_name[0] != '.' && n + strlen(e->d_name) + 2 <= out_size)
            {
                strcpy(out + n, e->d_name);
                n += strlen(e->d_name) + 1;
            }
        }
        closedir(d);
        out[n] = 0;
        *returned = n + 1;
        return 0;
    }
    case 0x803:
        return nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS) ? ERROR_FILE_NOT_FOUND : 0;
    case 0x830:
        snprintf(file, sizeof file, "%s/suspend", dir);
        read_file(file, path, sizeof path);
        *(uint32_t *)out = (uint32_t)strtoul(path, NULL, 10);
        *returned = 4;
        return 0;
    case 0x840:
        gettimeofday(&now, NULL);
        *(uint64_t *)out = ((uint64_t)now.tv_sec + 11644473600ULL) * 10000000ULL + now.tv_usec * 10ULL;
        out[8] = 0;
        *returned = 12;
        return 0;
    case 0x84F:
        snprintf(file, sizeof file, "%s/log", dir);
        snprintf(path, sizeof path, "%s\n", in);
        write_file(file, path, "a");
        return 0;
    }
    return ERROR_INVALID_HANDLE;
}

/* Watch input {char *Path; ULONG PathLength; HANDLE Event}; output and removal input {Context}. */
struct watch_in { const char *path; uint32_t length; intptr_t event; };

int DeviceIoControl(intptr_t handle, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
                    uint32_t *returned, void *overlapped)
{
    struct object *device = get_object(handle, DEVICE);
    uint32_t function = (code >> 2) & 0xFFF;
    *returned = 0;
    if (!device)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (function == 0x805)
    {
        struct watch_in *w = in;
        char path[1024];
        node_path(path, sizeof path, device->path, w->path);
        intptr_t context = add_object(WATCH, path);
        pthread_mutex_lock(&lock);
        struct object *watch = get_object(context, WATCH);
        struct object *event = get_object(w->event, EVENT);
        watch->event = w->event;
        watch->hash = tree_hash(path);
        if (event)
            event->signalled = 1;
        pthread_mutex_unlock(&lock);
        *(intptr_t *)out = context;
        *returned = sizeof context;
        return 1;
    }
    if (function == 0x806)
    {
        struct object *watch = get_object(*(intptr_t *)in, WATCH);
        if (watch)
            watch->kind = FREE;
        return watch != NULL;
    }
    int error = store_call(device->path, function, in, out, out_size, returned);
    errno = error;
    return error == 0;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                    uint32_t flags, intptr_t template)
{
    if (!present() || strcmp(name, stub_dir()) != 0)
    {
        errno = ERROR_FILE_NOT_FOUND;
        return -1;
    }
    return add_object(DEVICE, name);
}

int CloseHandle(intptr_t handle)
{
    intptr_t i = handle - 0x100;
    if (i < 0 || i >= MAX_HANDLES || objects[i].kind == FREE)
        return 0;
    objects[i].kind = FREE;
    return 1;
}

intptr_t CreateEvent(void *security, int manual, int initial, const char *name)
{
    intptr_t handle = add_object(EVENT, NULL);
    struct object *event = get_object(handle, EVENT);
    event->manual = manual;
    event->signalled = initial;
    return handle;
}

/* Signals the event of each watch whose subtree changed since it was last seen, by any process. */
static void poll_watches(void)
{
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (objects[i].kind != WATCH)
            continue;
        uint64_t hash = tree_hash(objects[i].path);
        struct object *event = get_object(objects[i].event, EVENT);
        if (hash != objects[i].hash && event)
            event->signalled = 1;
        objects[i].hash = hash;
    }
}

uint32_t WaitForMultipleObjects(uint32_t count, const intptr_t *handles, int wait_all, uint32_t milliseconds)
{
    for (uint32_t waited = 0;; waited += 50)
    {
        pthread_mutex_lock(&lock);
        poll_watches();
        for (uint32_t i = 0; i < count; i++)
        {
            struct object *event = get_object(handles[i], EVENT);
            if (!event || event->signalled)
            {
                if (event && !event->manual)
                    event->signalled = 0;
                pthread_mutex_unlock(&lock);
                return event ? i : WAIT_FAILED;
            }
        }
        pthread_mutex_unlock(&lock);
        if (count == 0)
            return WAIT_FAILED;
        if (milliseconds != 0xFFFFFFFF && waited >= milliseconds)
            return WAIT_TIMEOUT;
        usleep(50000);
    }
}

intptr_t SetupDiGetClassDevs(const GUID *guid, void *enumerator, intptr_t parent, uint32_t flags)
{
    intptr_t set = add_object(DEVINFO, NULL);
    get_object(set, DEVINFO)->signalled = memcmp(guid, &xeniface, sizeof xeniface) == 0 && present();
    return set;
}

struct interface_data { uint32_t size; GUID guid; uint32_t flags; uintptr_t reserved; };

int SetupDiEnumDeviceInterfaces(intptr_t set, void *info, const GUID *guid, uint32_t index, struct interface_data *data)
{
    struct object *devices = get_object(set, DEVINFO);
    if (!devices || !devices->signalled || index > 0)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->guid = *guid;
    data->flags = 1;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(intptr_t set, struct interface_data *data, char *detail, uint32_t size,
                                    uint32_t *required, void *info)
{
    snprintf(detail + 4, size - 4, "%s", stub_dir());
    return 1;
}

int SetupDiDestroyDeviceInfoList(intptr_t set)
{
    return CloseHandle(set);
}

intptr_t RegisterDeviceNotification(intptr_t recipient, struct broadcast_handle *filter, uint32_t flags)
{
    intptr_t notify = add_object(NOTIFY, NULL);
    get_object(notify, NOTIFY)->target = filter->type == DBT_DEVTYP_HANDLE ? filter->handle : 0;
    return notify;
}

uint32_t UnregisterDeviceNotification(intptr_t notify)
{
    return get_object(notify, NOTIFY) ? CloseHandle(notify) : 0;
}

/*
 * Sends the registered service handler the device events that Windows would send when the
 * "unplugged" marker is created (query-remove of each registered handle) or removed (arrival
 * of the interface, when the interface class is registered).
 */
static void *watch_marker(void *unused)
{
    for (int was = 0;; usleep(100000))
    {
        int now = exists(stub_dir(), "unplugged");
        intptr_t targets[MAX_HANDLES];
        int n = 0, interface = 0;
        pthread_mutex_lock(&lock);
        for (int i = 0; i < MAX_HANDLES; i++)
        {
            if (objects[i].kind == NOTIFY && objects[i].target)
                targets[n++] = objects[i].target;
            interface |= objects[i].kind == NOTIFY && !objects[i].target;
        }
        pthread_mutex_unlock(&lock);
        for (int i = 0; now && !was && i < n; i++)
        {
            struct broadcast_handle b = { sizeof b, DBT_DEVTYP_HANDLE, 0, targets[i] };
            service_handler(SERVICE_CONTROL_DEVICEEVENT, DBT_DEVICEQUERYREMOVE, &b, service_context);
        }
        if (!now && was && interface)
        {
            struct broadcast_interface b = { sizeof b, DBT_DEVTYP_DEVICEINTERFACE, 0, xeniface };
            snprintf(b.name, sizeof b.name, "%s", stub_dir());
            service_handler(SERVICE_CONTROL_DEVICEEVENT, DBT_DEVICEARRIVAL, &b, service_context);
        }
        was = now;
    }
    return NULL;
}

intptr_t RegisterServiceCtrlHandlerEx(const char *name, handler_ex handler, void *context)
{
    pthread_t thread;
    int first = service_handler == NULL;
    service_handler = handler;
    service_context = context;
    if (first)
        pthread_create(&thread, NULL, watch_marker, NULL);
    return 1;
}

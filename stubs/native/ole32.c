// Stand-in for Windows' ole32.dll and the Core Audio (MMDevice API) COM objects behind it: CoCreateInstance for
// MMDeviceEnumerator, PropVariantClear, and the enumerator, collection, device, property store and endpoint
// volume objects, built from the machine's audio-endpoints file. `endpoint-mute <id> <on|off>` input lines
// fire the volume callbacks registered for that endpoint.
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; void *p; void *p2; } PROPVARIANT;
typedef struct { GUID context; int32_t muted; float master; uint32_t channels; float volumes[1]; } VOLUME_DATA;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define CLASS_E_NOTREG ((HRESULT)0x80040154)
#define VT_LPWSTR 31
#define VT_CLSID 72
#define E_RENDER 0

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_MMDeviceEnumerator = { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } };
static const GUID IID_IMMDeviceEnumerator = { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } };
static const GUID IID_IMMDeviceCollection = { 0x0BD7A1BE, 0x7A1A, 0x44DB, { 0x83, 0x97, 0xCC, 0x53, 0x92, 0x38, 0x7B, 0x5E } };
static const GUID IID_IMMDevice = { 0xD666063F, 0x1587, 0x4E43, { 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F } };
static const GUID IID_IPropertyStore = { 0x886D8EEB, 0x8CF2, 0x4446, { 0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBD, 0xCF, 0x99 } };
static const GUID IID_IAudioEndpointVolume = { 0x5CDF2C82, 0x841E, 0x4546, { 0x97, 0x22, 0x0C, 0xF7, 0x40, 0x78, 0x22, 0x9A } };
static const PROPERTYKEY PKEY_FriendlyName = { { 0xA45C254E, 0xDF1C, 0x4EFD, { 0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0 } }, 14 };
static const PROPERTYKEY PKEY_ContainerId = { { 0x8C7ED206, 0x3F8A, 0x4827, { 0xB3, 0xAB, 0xAE, 0x9E, 0x1F, 0xAE, 0xFC, 0x6C } }, 2 };

// Each object: its vtable, reference count and interface, and the endpoints it stands for (a device, its
// property store and volume: one). A COM pointer from elsewhere is called through its vtable by slot.
typedef struct { char id[256], name[256]; GUID container; } Endpoint;
typedef struct { void **vtable; int refs; const GUID *iid; Endpoint *endpoints; uint32_t count; } Object;
typedef struct { Object *owner; void *callback; char id[256]; } Registration;
#define SLOT(object, slot, type) ((type)(*(void ***)(object))[slot])

static void AddRefOf(void *object) { SLOT(object, 1, uint32_t (*)(void *))(object); }
static void ReleaseOf(void *object) { SLOT(object, 2, uint32_t (*)(void *))(object); }

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Registration registrations[64];
static int registrationCount;

static int Same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

static uint32_t AddRef(Object *self) { return __sync_add_and_fetch(&self->refs, 1); }

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (!Same(iid, &IID_IUnknown) && !Same(iid, self->iid))
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    AddRef(self);
    *out = self;
    return S_OK;
}

static void DropRegistrations(Object *owner);

static uint32_t Release(Object *self)
{
    int refs = __sync_sub_and_fetch(&self->refs, 1);
    if (refs == 0)
    {
        DropRegistrations(self);
        free(self->endpoints);
        free(self);
    }
    return refs;
}

static Object *New(void **vtable, const GUID *iid, Endpoint *endpoints, uint32_t count)
{
    Object *object = calloc(1, sizeof(Object));
    object->vtable = vtable;
    object->refs = 1;
    object->iid = iid;
    object->endpoints = calloc(count + 1, sizeof(Endpoint));
    if (count) memcpy(object->endpoints, endpoints, count * sizeof(Endpoint));
    object->count = count;
    return object;
}

static const char *Machine(const char *name, char *path)
{
    const char *folder = getenv("STUB_MACHINE");
    snprintf(path, 4096, "%s/%s", folder ? folder : "", name);
    return folder && *folder ? path : NULL;
}

static int ParseGuid(const char *text, GUID *guid)
{
    unsigned int b[8];
    if (*text == '{') text++;
    if (sscanf(text, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x", &guid->d1, &guid->d2, &guid->d3,
            &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11) return 0;
    for (int i = 0; i < 8; i++) guid->d4[i] = (uint8_t)b[i];
    return 1;
}

// The capture endpoints now: audio-endpoints, one a line: id TAB friendly name TAB container GUID.
static uint32_t ReadEndpoints(Endpoint **endpoints)
{
    char path[4096], line[1024];
    uint32_t count = 0;
    *endpoints = NULL;
    FILE *file = Machine("audio-endpoints", path) ? fopen(path, "r") : NULL;
    while (file && fgets(line, sizeof line, file))
    {
        char *name = strchr(line, '\t'), *container = name ? strchr(name + 1, '\t') : NULL;
        if (!container) continue;
        *name++ = 0;
        *container++ = 0;
        *endpoints = realloc(*endpoints, (count + 1) * sizeof(Endpoint));
        Endpoint *endpoint = &(*endpoints)[count];
        snprintf(endpoint->id, sizeof endpoint->id, "%.255s", line);
        snprintf(endpoint->name, sizeof endpoint->name, "%.255s", name);
        if (ParseGuid(container, &endpoint->container)) count++;
    }
    if (file) fclose(file);
    return count;
}

// UTF-8 to UTF-16, allocated with malloc as the caller frees CoTaskMem.
static uint16_t *Utf16(const char *text)
{
    uint16_t *result = malloc((strlen(text) + 1) * sizeof(uint16_t)), *out = result;
    const unsigned char *in = (const unsigned char *)text;
    while (*in)
    {
        uint32_t c = *in++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && (*in & 0xC0) == 0x80; more--) c = (c << 6) | (*in++ & 0x3F);
        if (c >= 0x10000)
        {
            *out++ = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        *out++ = (uint16_t)c;
    }
    *out = 0;
    return result;
}

// IAudioEndpointVolume: RegisterControlChangeNotify, UnregisterControlChangeNotify.
static HRESULT RegisterControlChangeNotify(Object *self, void *callback)
{
    pthread_mutex_lock(&lock);
    if (registrationCount == 64)
    {
        pthread_mutex_unlock(&lock);
        return E_INVALIDARG;
    }
    AddRefOf(callback);
    Registration *registration = &registrations[registrationCount++];
    registration->owner = self;
    registration->callback = callback;
    strcpy(registration->id, self->endpoints[0].id);
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static void Unregister(Object *owner, void *callback)
{
    void *released[64];
    int count = 0;
    pthread_mutex_lock(&lock);
    for (int i = registrationCount - 1; i >= 0; i--)
    {
        if (registrations[i].owner != owner || (callback && registrations[i].callback != callback)) continue;
        released[count++] = registrations[i].callback;
        registrations[i] = registrations[--registrationCount];
    }
    pthread_mutex_unlock(&lock);
    while (count > 0) ReleaseOf(released[--count]);
}

static HRESULT UnregisterControlChangeNotify(Object *self, void *callback)
{
    Unregister(self, callback);
    return S_OK;
}

static void DropRegistrations(Object *owner) { Unregister(owner, NULL); }

static void *VolumeVtable[] = { QueryInterface, AddRef, Release, RegisterControlChangeNotify, UnregisterControlChangeNotify };

// IPropertyStore: GetCount, GetAt, GetValue.
static const PROPERTYKEY *Keys[] = { &PKEY_FriendlyName, &PKEY_ContainerId };

static HRESULT GetCount(Object *self, uint32_t *count)
{
    *count = 2;
    return S_OK;
}

static HRESULT GetAt(Object *self, uint32_t index, PROPERTYKEY *key)
{
    if (index >= 2) return E_INVALIDARG;
    *key = *Keys[index];
    return S_OK;
}

static HRESULT GetValue(Object *self, const PROPERTYKEY *key, PROPVARIANT *value)
{
    memset(value, 0, sizeof *value);
    if (memcmp(key, &PKEY_FriendlyName, sizeof *key) == 0)
    {
        value->vt = VT_LPWSTR;
        value->p = Utf16(self->endpoints[0].name);
    }
    else if (memcmp(key, &PKEY_ContainerId, sizeof *key) == 0)
    {
        value->vt = VT_CLSID;
        value->p = malloc(sizeof(GUID));
        memcpy(value->p, &self->endpoints[0].container, sizeof(GUID));
    }
    return S_OK;
}

static void *PropertyStoreVtable[] = { QueryInterface, AddRef, Release, GetCount, GetAt, GetValue };

// IMMDevice: Activate, OpenPropertyStore, GetId.
static HRESULT Activate(Object *self, const GUID *iid, uint32_t context, void *parameters, void **out)
{
    *out = NULL;
    if (!Same(iid, &IID_IAudioEndpointVolume)) return E_NOINTERFACE;
    *out = New(VolumeVtable, &IID_IAudioEndpointVolume, self->endpoints, 1);
    return S_OK;
}

static HRESULT OpenPropertyStore(Object *self, uint32_t access, void **out)
{
    *out = New(PropertyStoreVtable, &IID_IPropertyStore, self->endpoints, 1);
    return S_OK;
}

static HRESULT GetId(Object *self, uint16_t **id)
{
    *id = Utf16(self->endpoints[0].id);
    return S_OK;
}

static void *DeviceVtable[] = { QueryInterface, AddRef, Release, Activate, OpenPropertyStore, GetId };

// IMMDeviceCollection: GetCount, Item.
static HRESULT Item(Object *self, uint32_t index, void **out)
{
    *out = index < self->count ? New(DeviceVtable, &IID_IMMDevice, &self->endpoints[index], 1) : NULL;
    return *out ? S_OK : E_INVALIDARG;
}

static HRESULT CollectionGetCount(Object *self, uint32_t *count)
{
    *count = self->count;
    return S_OK;
}

static void *CollectionVtable[] = { QueryInterface, AddRef, Release, CollectionGetCount, Item };

// IMMDeviceEnumerator: EnumAudioEndpoints, GetDefaultAudioEndpoint (capture only: the machine has no render endpoints).
static HRESULT EnumAudioEndpoints(Object *self, int flow, uint32_t states, void **out)
{
    Endpoint *endpoints;
    uint32_t count = ReadEndpoints(&endpoints);
    *out = New(CollectionVtable, &IID_IMMDeviceCollection, endpoints, flow != E_RENDER && (states & 1) ? count : 0);
    free(endpoints);
    return S_OK;
}

static HRESULT GetDefaultAudioEndpoint(Object *self, int flow, int role, void **out)
{
    Endpoint *endpoints;
    uint32_t count = ReadEndpoints(&endpoints);
    *out = flow != E_RENDER && count > 0 ? New(DeviceVtable, &IID_IMMDevice, endpoints, 1) : NULL;
    free(endpoints);
    return *out ? S_OK : E_NOTFOUND;
}

static void *EnumeratorVtable[] = { QueryInterface, AddRef, Release, EnumAudioEndpoints, GetDefaultAudioEndpoint };

// Fires the volume callbacks registered for the endpoint an `endpoint-mute <id> <on|off>` line names. It runs on
// a thread of its own that ends after it, as the runtime keeps a process alive for a thread it has taken in.
static void *Notify(void *line)
{
    char id[256], state[8];
    void *callbacks[64];
    int count = 0;
    if (sscanf(line, "endpoint-mute %255s %7s", id, state) != 2) return NULL;
    VOLUME_DATA data = { { 0 }, strcmp(state, "on") == 0, 1.0f, 1, { 1.0f } };
    pthread_mutex_lock(&lock);
    for (int i = 0; i < registrationCount; i++)
    {
        if (strcmp(registrations[i].id, id) != 0) continue;
        callbacks[count] = registrations[i].callback;
        AddRefOf(callbacks[count++]);
    }
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++)
    {
        SLOT(callbacks[i], 3, HRESULT (*)(void *, VOLUME_DATA *))(callbacks[i], &data); // OnNotify
        ReleaseOf(callbacks[i]);
    }
    return NULL;
}

// Reads the machine's input lines added since the first object was made, a notification at a time.
static void *WatchInput(void *offsetAtStart)
{
    char path[4096], line[1024];
    long offset = (long)offsetAtStart;
    pthread_t thread;
    for (;; usleep(100000))
    {
        FILE *file = Machine("input", path) ? fopen(path, "r") : NULL;
        if (!file || fseek(file, offset, SEEK_SET) != 0)
        {
            if (file) fclose(file);
            continue;
        }
        while (fgets(line, sizeof line, file) && strchr(line, '\n'))
        {
            offset += strlen(line);
            if (strncmp(line, "endpoint-mute ", 14) == 0 && pthread_create(&thread, NULL, Notify, line) == 0) pthread_join(thread, NULL);
        }
        fclose(file);
    }
    return NULL;
}

static void StartWatching(void)
{
    char path[4096];
    long offset = 0;
    pthread_t thread;
    FILE *file = Machine("input", path) ? fopen(path, "r") : NULL;
    if (file && fseek(file, 0, SEEK_END) == 0) offset = ftell(file);
    if (file) fclose(file);
    pthread_create(&thread, NULL, WatchInput, (void *)offset);
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    *out = NULL;
    if (!Same(clsid, &CLSID_MMDeviceEnumerator)) return CLASS_E_NOTREG;
    pthread_once(&once, StartWatching);
    Object *enumerator = New(EnumeratorVtable, &IID_IMMDeviceEnumerator, NULL, 0);
    HRESULT result = QueryInterface(enumerator, iid, out);
    Release(enumerator);
    return result;
}

HRESULT PropVariantClear(PROPVARIANT *value)
{
    if (value->vt == VT_LPWSTR || value->vt == VT_CLSID) free(value->p);
    memset(value, 0, sizeof *value);
    return S_OK;
}

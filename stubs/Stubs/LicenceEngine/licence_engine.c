/*
 * Stand-in for the outside vendor's native licence engine, an in-process COM server.
 * Built into libole32.so, which Mono loads for RenlaVel's [DllImport("ole32.dll")], so it exports
 * CoCreateInstance for the LicenseFactoryClass CLSID only. It is a licence check's stand-in: it
 * validates no licence, and nothing makes it answer Active.
 *  - GetLicense(path): an HKLM\ path names a key in Mono's registry store whose default value is
 *    the licence file; any other path is the licence file itself.
 *  - State: OutOfTheBox while the licence file is missing, Invalid when it exists. Dates and
 *    features 0, not activated, empty serial number. VerifyLicense fails with E_ACCESSDENIED.
 *  - A flow keeps the properties set on it by name until Restart; NextElement fails.
 * The numbers below match RenlaVel.Native, RenlaVel.LicenseState and Mono's marshalling (LPWStr
 * strings are UTF-16, BSTRs are malloc'd with a 4-byte byte-length prefix).
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK ((HRESULT)0)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_ACCESSDENIED ((HRESULT)0x80070005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define DISP_E_BADVARTYPE ((HRESULT)0x80020008)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

enum { STATE_OUT_OF_THE_BOX = 3, STATE_INVALID = 4 };
enum { VT_EMPTY = 0, VT_BSTR = 8, VT_DISPATCH = 9, VT_VARIANT = 12, VT_UNKNOWN = 13, VT_DECIMAL = 14, VT_RECORD = 36 };

typedef struct {
    uint16_t vt, reserved1, reserved2, reserved3;
    union { int64_t scalar; WCHAR *bstr; struct { void *data, *info; } record; } value;
} VARIANT;

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_LicenseFactory = { 0x51DDD3B4, 0x6B9E, 0x4C3C, { 0xAF, 0xDC, 0x91, 0xD8, 0xB0, 0x99, 0x1C, 0x39 } };
static const GUID IID_INativeLicenseFactory = { 0x87E69C31, 0x3CD3, 0x4B96, { 0x9F, 0x6A, 0xBF, 0x6E, 0x6F, 0x02, 0xD9, 0xF0 } };
static const GUID IID_INativeLicense = { 0xE4ED1E8F, 0xEF28, 0x470D, { 0xBA, 0x9D, 0x91, 0xC7, 0xF8, 0x30, 0xA8, 0x4E } };
static const GUID IID_INativeLicenseFlow = { 0x606EF216, 0xB0D2, 0x4EF4, { 0x94, 0xC8, 0x59, 0x06, 0x9E, 0x6C, 0xA1, 0xEB } };

/* Every object starts with its vtable, its reference count, its IID and its destructor. */
typedef struct Object {
    const void *vtable;
    uint32_t references;
    const GUID *iid;
    void (*destroy)(struct Object *);
} Object;

static HRESULT QueryInterface(Object *self, const GUID *iid, void **result)
{
    if (!result)
        return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, self->iid, sizeof(GUID))) {
        *result = NULL;
        return E_NOINTERFACE;
    }
    __atomic_add_fetch(&self->references, 1, __ATOMIC_SEQ_CST);
    *result = self;
    return S_OK;
}

static uint32_t AddRef(Object *self)
{
    return __atomic_add_fetch(&self->references, 1, __ATOMIC_SEQ_CST);
}

static uint32_t Release(Object *self)
{
    uint32_t references = __atomic_sub_fetch(&self->references, 1, __ATOMIC_SEQ_CST);
    if (references == 0) {
        self->destroy(self);
        free(self);
    }
    return references;
}

static void *NewObject(size_t size, const void *vtable, const GUID *iid, void (*destroy)(Object *))
{
    Object *object = calloc(1, size);
    if (object) {
        object->vtable = vtable;
        object->references = 1;
        object->iid = iid;
        object->destroy = destroy;
    }
    return object;
}

static void DestroyNothing(Object *self) { (void)self; }

static size_t WideLength(const WCHAR *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    return length;
}

static WCHAR *WideCopy(const WCHAR *text)
{
    size_t size = (WideLength(text) + 1) * sizeof(WCHAR);
    WCHAR *copy = malloc(size);
    if (copy)
        memcpy(copy, text, size);
    return copy;
}

/* UTF-16 to UTF-8, for file and registry paths. */
static char *Utf8FromWide(const WCHAR *text)
{
    size_t length = WideLength(text);
    char *result = malloc(length * 3 + 1), *out = result;
    if (!result)
        return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *out++ = (char)c;
        } else if (c < 0x800) {
            *out++ = (char)(0xC0 | c >> 6);
            *out++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *out++ = (char)(0xE0 | c >> 12);
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        } else {
            *out++ = (char)(0xF0 | c >> 18);
            *out++ = (char)(0x80 | (c >> 12 & 0x3F));
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return result;
}

/* Reads the key's default string value from Mono's store: <root>/LocalMachine/<lower-case key path>/values.xml. */
static char *ReadDefaultRegistryValue(const char *keyPath)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    char key[2048], file[4096];
    size_t i;
    for (i = 0; keyPath[i] && i < sizeof key - 1; i++)
        key[i] = keyPath[i] == '\\' ? '/' : (char)tolower((unsigned char)keyPath[i]);
    key[i] = 0;
    snprintf(file, sizeof file, "%s/LocalMachine/%s/values.xml", root ? root : "/etc/mono/registry", key);

    FILE *stream = fopen(file, "rb");
    if (!stream)
        return NULL;
    char *xml = calloc(1, 1 << 16);
    size_t read = xml ? fread(xml, 1, (1 << 16) - 1, stream) : 0;
    fclose(stream);
    (void)read;

    const char *value = xml ? strstr(xml, "<value name=\"\"") : NULL;
    const char *start = value ? strstr(value, "type=\"string\">") : NULL;
    const char *end = start ? strstr(start, "</value>") : NULL;
    char *result = NULL;
    if (end) {
        start += strlen("type=\"string\">");
        result = malloc((size_t)(end - start) + 1);
        char *out = result;
        static const char *entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
        while (result && start < end) {
            size_t e = 0;
            while (e < 5 && strncmp(start, entities[e][0], strlen(entities[e][0])))
                e++;
            if (e < 5) {
                *out++ = entities[e][1][0];
                start += strlen(entities[e][0]);
            } else {
                *out++ = *start++;
            }
        }
        if (result)
            *out = 0;
    }
    free(xml);
    return result;
}

/* INativeLicenseFlow */

typedef struct Property {
    struct Property *next;
    WCHAR *name;
    VARIANT value;
} Property;

typedef struct {
    Object object;
    Property *properties;
} Flow;

static void ClearVariant(VARIANT *value)
{
    if (value->vt == VT_BSTR && value->value.bstr)
        free((char *)value->value.bstr - 4);
    memset(value, 0, sizeof *value);
}

/* Scalars are copied as they are, a BSTR into a new Mono BSTR; references and records are refused. */
static HRESULT CopyVariant(VARIANT *target, const VARIANT *source)
{
    uint16_t type = source->vt & 0x0FFF;
    if ((source->vt & 0xF000) || type == VT_DISPATCH || type == VT_VARIANT || type == VT_UNKNOWN || type == VT_DECIMAL || type == VT_RECORD)
        return DISP_E_BADVARTYPE;
    *target = *source;
    if (type == VT_BSTR && source->value.bstr) {
        uint32_t bytes = *(const uint32_t *)((const char *)source->value.bstr - 4);
        char *copy = malloc(4 + bytes + sizeof(WCHAR));
        if (!copy)
            return E_OUTOFMEMORY;
        memcpy(copy, (const char *)source->value.bstr - 4, 4 + bytes + sizeof(WCHAR));
        target->value.bstr = (WCHAR *)(copy + 4);
    }
    return S_OK;
}

static Property *FindProperty(Flow *self, const WCHAR *name)
{
    for (Property *property = self->properties; property; property = property->next)
        if (WideLength(property->name) == WideLength(name) && !memcmp(property->name, name, WideLength(name) * sizeof(WCHAR)))
            return property;
    return NULL;
}

static HRESULT Flow_GetProperty(Flow *self, const WCHAR *name, VARIANT *value)
{
    if (!name || !value)
        return E_POINTER;
    Property *property = FindProperty(self, name);
    memset(value, 0, sizeof *value);
    return property ? CopyVariant(value, &property->value) : S_OK;
}

static HRESULT Flow_SetProperty(Flow *self, const WCHAR *name, VARIANT value)
{
    if (!name)
        return E_POINTER;
    VARIANT copy;
    HRESULT hr = CopyVariant(&copy, &value);
    if (hr < 0)
        return hr;
    Property *property = FindProperty(self, name);
    if (!property) {
        property = calloc(1, sizeof *property);
        if (!property || !(property->name = WideCopy(name))) {
            free(property);
            ClearVariant(&copy);
            return E_OUTOFMEMORY;
        }
        property->next = self->properties;
        self->properties = property;
    }
    ClearVariant(&property->value);
    property->value = copy;
    return S_OK;
}

static HRESULT Flow_Restart(Flow *self)
{
    while (self->properties) {
        Property *property = self->properties;
        self->properties = property->next;
        ClearVariant(&property->value);
        free(property->name);
        free(property);
    }
    return S_OK;
}

static HRESULT Flow_NextElement(Flow *self, int32_t *element)
{
    (void)self;
    (void)element;
    return E_ACCESSDENIED;
}

static void Flow_Destroy(Object *self) { Flow_Restart((Flow *)self); }

static const void *FlowVtable[] = {
    QueryInterface, AddRef, Release, Flow_GetProperty, Flow_SetProperty, Flow_Restart, Flow_NextElement,
};

/* INativeLicense */

typedef struct {
    Object object;
    char *file;
} License;

static HRESULT License_GetState(License *self, int32_t *state)
{
    struct stat info;
    *state = stat(self->file, &info) == 0 ? STATE_INVALID : STATE_OUT_OF_THE_BOX;
    return S_OK;
}

static HRESULT License_GetInt(License *self, int32_t *value) { (void)self; *value = 0; return S_OK; }
static HRESULT License_GetDate(License *self, int64_t *value) { (void)self; *value = 0; return S_OK; }

static HRESULT License_GetSerialNumber(License *self, WCHAR **serialNumber)
{
    (void)self;
    *serialNumber = calloc(1, sizeof(WCHAR));
    return *serialNumber ? S_OK : E_OUTOFMEMORY;
}

static HRESULT License_Refresh(License *self) { (void)self; return S_OK; }
static HRESULT License_Target(License *self, int32_t target) { (void)self; (void)target; return S_OK; }
static HRESULT License_VerifyLicense(License *self) { (void)self; return E_ACCESSDENIED; }

static HRESULT License_CreateFlow(License *self, int32_t flowType, void **flow)
{
    (void)self;
    (void)flowType;
    *flow = NewObject(sizeof(Flow), FlowVtable, &IID_INativeLicenseFlow, Flow_Destroy);
    return *flow ? S_OK : E_OUTOFMEMORY;
}

static void License_Destroy(Object *self) { free(((License *)self)->file); }

static const void *LicenseVtable[] = {
    QueryInterface, AddRef, Release,
    License_GetState, License_GetInt /* ExpirationType */, License_GetDate /* SoftExpirationDate */,
    License_GetDate /* HardExpirationDate */, License_GetInt /* ActiveFeatures */, License_GetSerialNumber,
    License_GetInt /* IsActivated */, License_Refresh, License_Target, License_VerifyLicense, License_CreateFlow,
};

/* INativeLicenseFactory */

static HRESULT Factory_GetLicense(Object *self, const WCHAR *path, void **license)
{
    (void)self;
    if (!path || !license)
        return E_POINTER;
    *license = NULL;
    char *file = Utf8FromWide(path);
    if (file && !strncmp(file, "HKLM\\", 5)) {
        char *value = ReadDefaultRegistryValue(file + 5);
        free(file);
        if (!value)
            return E_FILE_NOT_FOUND;
        file = value;
    }
    if (!file)
        return E_OUTOFMEMORY;
    License *result = NewObject(sizeof(License), LicenseVtable, &IID_INativeLicense, License_Destroy);
    if (!result) {
        free(file);
        return E_OUTOFMEMORY;
    }
    result->file = file;
    *license = result;
    return S_OK;
}

static const void *FactoryVtable[] = { QueryInterface, AddRef, Release, Factory_GetLicense };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **result)
{
    (void)outer;
    (void)context;
    if (!result)
        return E_POINTER;
    *result = NULL;
    if (memcmp(clsid, &CLSID_LicenseFactory, sizeof(GUID)))
        return REGDB_E_CLASSNOTREG;
    Object *factory = NewObject(sizeof(Object), FactoryVtable, &IID_INativeLicenseFactory, DestroyNothing);
    if (!factory)
        return E_OUTOFMEMORY;
    HRESULT hr = QueryInterface(factory, iid, result);
    Release(factory);
    return hr;
}

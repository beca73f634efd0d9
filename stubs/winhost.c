/*
 * Stand-in for the Windows host of AdPicker under Mono: the directory object picker COM server,
 * ole32 (CoCreateInstance, ReleaseStgMedium), User32 (RegisterClipboardFormatA), kernel32
 * (GlobalLock, GlobalUnlock) and ActiveDS (ADsOpenObject). It is not the Windows code: it holds
 * only the calls the library makes, in the forms Mono uses, and AdPicker.dll.config maps the DLL
 * names to it. The person at the dialog is the environment variable DSOP_SELECTION: entries split
 * by ';', fields by '|' (name|ADsPath|class|UPN); unset or empty means Cancel.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef HRESULT (*method)();
typedef struct object { method *vtbl; int refs; GUID iid; int initialized; char *selection; } object;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_UNEXPECTED ((HRESULT)0x8000FFFF)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define DV_E_FORMATETC ((HRESULT)0x80040064)
#define E_ADS_BAD_PATHNAME ((HRESULT)0x80005008)
#define TYMED_HGLOBAL 1

static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IDataObject = { 0x0000010e, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_DsObjectPicker = { 0x17d6ccd8, 0x3b7b, 0x11d2, { 0xb9, 0xe0, 0x00, 0xc0, 0x4f, 0xd8, 0xdb, 0xf7 } };
static const GUID IID_IDsObjectPicker = { 0x0c87e64e, 0x3b7a, 0x11d2, { 0xb9, 0xe0, 0x00, 0xc0, 0x4f, 0xd8, 0xdb, 0xf7 } };

/* objsel.h and objidl.h layouts */
typedef struct { uint32_t cbSize, flType, flScope, flBothModes, flMixedModeOnly, flNativeModeOnly, flDownlevel;
                 void *pwzDcName, *pwzADsPath; HRESULT hr; } DSOP_SCOPE_INIT_INFO;
typedef struct { uint32_t cbSize; void *pwzTargetComputer; uint32_t cDsScopeInfos; DSOP_SCOPE_INIT_INFO *aDsScopeInfos;
                 uint32_t flOptions, cAttributesToFetch; void *apwzAttributeNames; } DSOP_INIT_INFO;
typedef struct { uint16_t *pwzName, *pwzADsPath, *pwzClass, *pwzUPN; void *pvarFetchedAttributes; uint32_t flScopeType; } DS_SELECTION;
typedef struct { uint32_t cItems, cFetchedAttributes; DS_SELECTION aDsSelection[]; } DS_SELECTION_LIST;
typedef struct { uint16_t cfFormat; void *ptd; uint32_t dwAspect; int32_t lindex; uint32_t tymed; } FORMATETC;
typedef struct { uint32_t tymed; void *hGlobal; void *pUnkForRelease; } STGMEDIUM;

/* RegisterClipboardFormatA: one id from 0xC000 for each distinct name */
static char *formats[256];
static int nformats;

int RegisterClipboardFormatA(const char *name)
{
    int i;
    for (i = 0; i < nformats; i++)
        if (strcmp(formats[i], name) == 0)
            return 0xC000 + i;
    if (nformats == 256)
        return 0;
    formats[nformats] = strdup(name);
    return 0xC000 + nformats++;
}

/* IUnknown, shared by every object here; each answers IUnknown and its own iid */
static HRESULT AddRef(object *self) { return ++self->refs; }

static HRESULT Release(object *self)
{
    int refs = --self->refs;
    if (refs == 0) {
        free(self->selection);
        free(self);
    }
    return refs;
}

static HRESULT QueryInterface(object *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &self->iid, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = self;
    AddRef(self);
    return S_OK;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static object *create(method *vtbl, const GUID *iid)
{
    object *o = calloc(1, sizeof(object));
    o->vtbl = vtbl;
    o->refs = 1;
    o->iid = *iid;
    return o;
}

/* UTF-8 to UTF-16 into out; returns the code units written, the closing 0 included */
static size_t utf16(const unsigned char *s, size_t n, uint16_t *out)
{
    size_t i = 0, k = 0;
    while (i < n) {
        uint32_t c = s[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && i < n; more--)
            c = c << 6 | (s[i++] & 0x3F);
        if (c > 0xFFFF) {
            out[k++] = 0xD800 | (c - 0x10000) >> 10;
            c = 0xDC00 | (c & 0x3FF);
        }
        out[k++] = c;
    }
    out[k] = 0;
    return k + 1;
}

/* Builds the DS_SELECTION_LIST of the selection in one block, the strings after the entries;
   a field that the entry leaves out stays NULL */
static DS_SELECTION_LIST *selection_list(const char *selection)
{
    uint32_t items = 1, item = 0, field = 0;
    size_t units = 2 * strlen(selection) + 2;
    const char *p;
    for (p = selection; *p; p++)
        items += *p == ';';
    size_t head = sizeof(DS_SELECTION_LIST) + items * sizeof(DS_SELECTION);
    DS_SELECTION_LIST *list = calloc(1, head + units * sizeof(uint16_t));
    uint16_t *text = (uint16_t *)((char *)list + head);
    list->cItems = items;
    for (p = selection;; p++) {
        size_t n = strcspn(p, "|;");
        DS_SELECTION *entry = &list->aDsSelection[item];
        uint16_t **slots[] = { &entry->pwzName, &entry->pwzADsPath, &entry->pwzClass, &entry->pwzUPN };
        if (field < 4)
            *slots[field] = text;
        text += utf16((const unsigned char *)p, n, text);
        p += n;
        if (*p == 0)
            break;
        if (*p == ';') {
            item++;
            field = 0;
        } else {
            field++;
        }
    }
    return list;
}

/* IDataObject: GetData hands over the selection in the CFSTR_DSOP_DS_SELECTION_LIST format */
static HRESULT GetData(object *self, const FORMATETC *format, STGMEDIUM *medium)
{
    if (format->cfFormat != RegisterClipboardFormatA("CFSTR_DSOP_DS_SELECTION_LIST") || !(format->tymed & TYMED_HGLOBAL))
        return DV_E_FORMATETC;
    medium->tymed = TYMED_HGLOBAL;
    medium->hGlobal = selection_list(self->selection);
    medium->pUnkForRelease = NULL;
    return S_OK;
}

static method data_object_vtbl[] = {
    (method)QueryInterface, (method)AddRef, (method)Release, (method)GetData,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented,
};

/* IDsObjectPicker */
static HRESULT Initialize(object *self, const DSOP_INIT_INFO *info)
{
    uint32_t i;
    if (info->cbSize != sizeof(DSOP_INIT_INFO))
        return E_INVALIDARG;
    for (i = 0; i < info->cDsScopeInfos; i++)
        if (info->aDsScopeInfos[i].cbSize != sizeof(DSOP_SCOPE_INIT_INFO))
            return E_INVALIDARG;
    for (i = 0; i < info->cDsScopeInfos; i++)
        info->aDsScopeInfos[i].hr = S_OK;
    self->initialized = 1;
    return S_OK;
}

static HRESULT InvokeDialog(object *self, void *parent, object **selection)
{
    const char *picked = getenv("DSOP_SELECTION");
    (void)parent;
    if (!self->initialized)
        return E_UNEXPECTED;
    *selection = NULL;
    if (picked == NULL || *picked == 0)
        return S_FALSE;
    *selection = create(data_object_vtbl, &IID_IDataObject);
    (*selection)->selection = strdup(picked);
    return S_OK;
}

static method picker_vtbl[] = { (method)QueryInterface, (method)AddRef, (method)Release, (method)Initialize, (method)InvokeDialog };

/* ole32, in Mono's call form: the interface pointer is the return value */
void *CoCreateInstance(const GUID *clsid, void *outer, int context, const GUID *iid)
{
    void *result;
    (void)outer;
    (void)context;
    if (memcmp(clsid, &CLSID_DsObjectPicker, sizeof(GUID)))
        return NULL;
    object *picker = create(picker_vtbl, &IID_IDsObjectPicker);
    QueryInterface(picker, iid, &result);
    Release(picker);
    return result;
}

void ReleaseStgMedium(STGMEDIUM *medium)
{
    if (medium->tymed == TYMED_HGLOBAL)
        free(medium->hGlobal);
    memset(medium, 0, sizeof(STGMEDIUM));
}

/* kernel32: an HGLOBAL here is the block itself */
void *GlobalLock(void *memory) { return memory; }

int GlobalUnlock(void *memory) { (void)memory; return 0; }

/* ActiveDS: binds a path with a provider prefix to a small object */
static method ads_object_vtbl[] = { (method)QueryInterface, (method)AddRef, (method)Release };

HRESULT ADsOpenObject(const uint16_t *path, const uint16_t *user, const uint16_t *password, int reserved, const GUID *iid, void **out)
{
    static const char *providers[] = { "LDAP:", "WinNT:", "GC:" };
    size_t i, k;
    (void)user;
    (void)password;
    (void)reserved;
    *out = NULL;
    for (i = 0; path && i < 3; i++) {
        for (k = 0; providers[i][k] && path[k] == (uint16_t)providers[i][k]; k++)
            ;
        if (providers[i][k] == 0) {
            *out = create(ads_object_vtbl, iid);
            return S_OK;
        }
    }
    return E_ADS_BAD_PATHNAME;
}

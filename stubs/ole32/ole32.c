/* Stand-in for the Windows shell's ShellLink COM object, which Linux lacks (see README.md). Mono
 * creates COM objects through CoCreateInstance in "ole32.dll", found here as libole32.so through
 * LD_LIBRARY_PATH; it is the only export, and ShellLink the only class it knows. The object keeps
 * what IShellLinkW sets, and IPersistFile saves it as a small UTF-16 text file, one field a line,
 * and loads it back. Strings cross as UTF-16 in uint16_t, since wchar_t is 4 bytes on Linux. */
#include <iconv.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct {
    uint32_t data1;
    uint16_t data2, data3;
    uint8_t data4[8];
} Guid;
typedef void (*Slot)(void);

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define STG_E_FILENOTFOUND ((HRESULT)0x80030002)
#define STG_E_CANTSAVE ((HRESULT)0x80030103)

/* Characters a field holds, as the longest extended-length Windows path. */
#define TEXT_LENGTH 32768

static const Guid clsidShellLink = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const Guid iidUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const Guid iidShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const Guid iidPersistFile = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

/* The saved file holds these text fields in this order, then the icon index. */
enum { PATH, WORKING_DIRECTORY, DESCRIPTION, ICON_LOCATION, FIELD_COUNT };

typedef struct {
    const Slot *shellLink;   /* IShellLinkW, which is also the object's IUnknown */
    const Slot *persistFile; /* IPersistFile */
    int refs;                /* changed atomically: Mono may release from its finalizer thread */
    int iconIndex;
    uint16_t fields[FIELD_COUNT][TEXT_LENGTH];
} ShellLink;

static ShellLink *from_persist_file(void *self) {
    return (ShellLink *)((char *)self - offsetof(ShellLink, persistFile));
}

static size_t text_length(const uint16_t *text) {
    size_t length = 0;
    while (text[length]) length++;
    return length;
}

/* Copies text into a buffer of size characters, cut to fit and always terminated. */
static void copy_text(uint16_t *to, size_t size, const uint16_t *from) {
    size_t length = 0;
    while (from && from[length] && length + 1 < size) {
        to[length] = from[length];
        length++;
    }
    to[length] = 0;
}

/* Opens a file named in UTF-16 by its UTF-8 path, as Linux names files. */
static FILE *open_file(const uint16_t *name, const char *mode) {
    size_t inLeft = text_length(name) * sizeof(uint16_t), outLeft = 4 * TEXT_LENGTH;
    char *in = (char *)name, *path = malloc(outLeft + 1), *out = path;
    FILE *file = NULL;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    if (path && converter != (iconv_t)-1 && iconv(converter, &in, &inLeft, &out, &outLeft) != (size_t)-1) {
        *out = 0;
        file = fopen(path, mode);
    }
    if (converter != (iconv_t)-1) iconv_close(converter);
    free(path);
    return file;
}

static uint32_t add_ref(ShellLink *link) {
    return __atomic_add_fetch(&link->refs, 1, __ATOMIC_SEQ_CST);
}

static HRESULT query_interface(ShellLink *link, const Guid *iid, void **out) {
    if (!memcmp(iid, &iidUnknown, sizeof(Guid)) || !memcmp(iid, &iidShellLinkW, sizeof(Guid))) {
        *out = &link->shellLink;
    } else if (!memcmp(iid, &iidPersistFile, sizeof(Guid))) {
        *out = &link->persistFile;
    } else {
        *out = NULL;
        return E_NOINTERFACE;
    }
    add_ref(link);
    return S_OK;
}

static uint32_t release(ShellLink *link) {
    int refs = __atomic_sub_fetch(&link->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) free(link);
    return refs;
}

static HRESULT not_implemented(void) {
    return E_NOTIMPL;
}

static HRESULT get_path(ShellLink *link, uint16_t *buffer, int length, void *findData, uint32_t flags) {
    if (!buffer || length <= 0) return E_POINTER;
    copy_text(buffer, length, link->fields[PATH]);
    return S_OK;
}

static HRESULT set_path(ShellLink *link, const uint16_t *path) {
    copy_text(link->fields[PATH], TEXT_LENGTH, path);
    return S_OK;
}

static HRESULT set_working_directory(ShellLink *link, const uint16_t *directory) {
    copy_text(link->fields[WORKING_DIRECTORY], TEXT_LENGTH, directory);
    return S_OK;
}

static HRESULT set_description(ShellLink *link, const uint16_t *description) {
    copy_text(link->fields[DESCRIPTION], TEXT_LENGTH, description);
    return S_OK;
}

static HRESULT set_icon_location(ShellLink *link, const uint16_t *iconPath, int iconIndex) {
    copy_text(link->fields[ICON_LOCATION], TEXT_LENGTH, iconPath);
    link->iconIndex = iconIndex;
    return S_OK;
}

static HRESULT persist_query_interface(void *self, const Guid *iid, void **out) {
    return query_interface(from_persist_file(self), iid, out);
}

static uint32_t persist_add_ref(void *self) {
    return add_ref(from_persist_file(self));
}

static uint32_t persist_release(void *self) {
    return release(from_persist_file(self));
}

static HRESULT save(void *self, const uint16_t *fileName, int32_t remember) {
    ShellLink *link = from_persist_file(self);
    const uint16_t newline = '\n';
    char digits[16];
    int field, failed, count = snprintf(digits, sizeof digits, "%d", link->iconIndex);
    FILE *file = open_file(fileName, "wb");
    if (!file) return STG_E_CANTSAVE;
    for (field = 0; field < FIELD_COUNT; field++) {
        fwrite(link->fields[field], sizeof(uint16_t), text_length(link->fields[field]), file);
        fwrite(&newline, sizeof newline, 1, file);
    }
    for (field = 0; field < count; field++) {
        uint16_t digit = (uint16_t)digits[field];
        fwrite(&digit, sizeof digit, 1, file);
    }
    fwrite(&newline, sizeof newline, 1, file);
    failed = ferror(file);
    if (fclose(file) != 0) failed = 1;
    return failed ? STG_E_CANTSAVE : S_OK;
}

static HRESULT load(void *self, const uint16_t *fileName, uint32_t mode) {
    ShellLink *link = from_persist_file(self);
    char digits[16];
    size_t length = 0;
    int field = 0;
    uint16_t unit;
    FILE *file = open_file(fileName, "rb");
    if (!file) return STG_E_FILENOTFOUND;
    /* Each line ends a field; the line after the text fields is the icon index. */
    while (field <= FIELD_COUNT && fread(&unit, sizeof unit, 1, file) == 1) {
        if (unit == '\n') {
            if (field < FIELD_COUNT) link->fields[field][length] = 0;
            else digits[length] = 0;
            field++;
            length = 0;
        } else if (field < FIELD_COUNT) {
            if (length + 1 < TEXT_LENGTH) link->fields[field][length++] = unit;
        } else if (length + 1 < sizeof digits) {
            digits[length++] = (char)unit;
        }
    }
    fclose(file);
    if (field <= FIELD_COUNT) return E_FAIL;
    link->iconIndex = atoi(digits);
    return S_OK;
}

static const Slot shellLinkSlots[] = {
    (Slot)query_interface, (Slot)add_ref, (Slot)release,
    (Slot)get_path, (Slot)not_implemented, (Slot)not_implemented, (Slot)not_implemented,
    (Slot)set_description, (Slot)not_implemented, (Slot)set_working_directory,
    (Slot)not_implemented, (Slot)not_implemented, (Slot)not_implemented, (Slot)not_implemented,
    (Slot)not_implemented, (Slot)not_implemented, (Slot)not_implemented,
    (Slot)set_icon_location, (Slot)not_implemented, (Slot)not_implemented, (Slot)set_path,
};

static const Slot persistFileSlots[] = {
    (Slot)persist_query_interface, (Slot)persist_add_ref, (Slot)persist_release,
    (Slot)not_implemented, (Slot)not_implemented, (Slot)load, (Slot)save,
    (Slot)not_implemented, (Slot)not_implemented,
};

HRESULT CoCreateInstance(const Guid *clsid, void *outer, uint32_t context, const Guid *iid, void **out) {
    ShellLink *link;
    HRESULT result;
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &clsidShellLink, sizeof(Guid))) return REGDB_E_CLASSNOTREG;
    link = calloc(1, sizeof *link);
    if (!link) return E_OUTOFMEMORY;
    link->shellLink = shellLinkSlots;
    link->persistFile = persistFileSlots;
    result = query_interface(link, iid, out);
    if (result != S_OK) free(link);
    return result;
}

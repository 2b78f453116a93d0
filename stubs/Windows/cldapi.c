/*
 * Stand-in for Windows: the Cloud Files API (cldapi.dll), kernel32 CreateFileW/CloseHandle and
 * shell32 SHChangeNotify, so the ZendeRa sync host runs on Linux. This is NOT Windows and does
 * only what the host's own code needs.
 *
 * Built by WindowsStandIn.csproj into bin/native/libcldapi.dll.so; libkernel32.dll.so,
 * libKERNEL32.dll.so and libshell32.dll.so are further names of it. .NET on Linux looks for a
 * DllImport "x.dll" as x.dll.so, libx.dll.so, x.dll, libx.dll on LD_LIBRARY_PATH.
 *
 * How Windows is imitated:
 * - Registered roots: one canonical path per line in $HOME/.cfapi-standin/roots, so another
 *   process (unregister, the cfapp command) sees what `start` registered.
 * - A folder placeholder is a plain directory. A file placeholder is a symbolic link to a data
 *   file in <parent-of-root>/.<rootname>.cfstore/ (outside the root, so the host's watcher never
 *   sees hydration). .NET reports a symbolic link as FileAttributes.ReparsePoint, which is how the
 *   host tells placeholders from local files. Per data file X.data the store keeps X.id (the
 *   identity blob) and X.hydrated (present = hydrated). Directories and other non-link paths keep
 *   their identity in path-<hash of the path relative to the root>.id.
 * - Application requests (Explorer's part) arrive from stubs/Windows/cfapp on a Unix socket that
 *   CfConnectSyncRoot listens on; a pthread calls the host's callbacks without any lock held,
 *   because the host calls back into this library (CfExecute, CreateFileW, ...) from inside them.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t HRESULT;
typedef uint16_t WCHAR16; /* Windows wchar_t: UTF-16, unlike Linux's 4-byte wchar_t */

/* ---- cfapi.h layouts of 64-bit Windows (the C# side declares the same ones) ---- */

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID_;

typedef struct {
    uint32_t StructSize;
    const WCHAR16 *ProviderName;
    const WCHAR16 *ProviderVersion;
    const void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    GUID_ ProviderId;
} CF_SYNC_REGISTRATION;

typedef struct {
    uint32_t StructSize;
    uint16_t HydrationPrimary, HydrationModifier;
    uint16_t PopulationPrimary, PopulationModifier;
    uint32_t InSync;
    uint32_t HardLink;
    uint32_t PlaceholderManagement;
} CF_SYNC_POLICIES;

typedef struct {
    uint32_t StructSize;
    uint32_t ProcessId;
    const WCHAR16 *ImagePath;
    const WCHAR16 *PackageName;
    const WCHAR16 *ApplicationId;
    const WCHAR16 *CommandLine;
    uint32_t SessionId;
} CF_PROCESS_INFO;

typedef struct {
    uint32_t StructSize;
    int64_t ConnectionKey;
    void *CallbackContext;
    const WCHAR16 *VolumeGuidName;
    const WCHAR16 *VolumeDosName;
    uint32_t VolumeSerialNumber;
    int64_t SyncRootFileId;
    const void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength;
    int64_t FileId;
    int64_t FileSize;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    const WCHAR16 *NormalizedPath;
    int64_t TransferKey;
    uint8_t PriorityHint;
    void *CorrelationVector;
    CF_PROCESS_INFO *ProcessInfo;
    int64_t RequestKey;
} CF_CALLBACK_INFO;

typedef struct {
    uint32_t ParamSize;
    union {
        struct {
            uint32_t Flags;
            int64_t RequiredFileOffset, RequiredLength;
            int64_t OptionalFileOffset, OptionalLength;
            int64_t LastDehydrationTime;
            uint32_t LastDehydrationReason;
        } FetchData;
        struct { uint32_t Flags; int64_t FileOffset, Length; } Cancel;
        struct { uint32_t Flags; } Delete, DeleteCompletion;
        struct { uint32_t Flags; uint32_t Reason; } Dehydrate, DehydrateCompletion;
    } u;
} CF_CALLBACK_PARAMETERS;

typedef void (*CF_CALLBACK)(const CF_CALLBACK_INFO *, const CF_CALLBACK_PARAMETERS *);

typedef struct { uint32_t Type; CF_CALLBACK Callback; } CF_CALLBACK_REGISTRATION;

typedef struct {
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
    uint32_t FileAttributes;
} FILE_BASIC_INFO_;

typedef struct { FILE_BASIC_INFO_ BasicInfo; int64_t FileSize; } CF_FS_METADATA;

typedef struct {
    const WCHAR16 *RelativeFileName;
    CF_FS_METADATA FsMetadata;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    uint32_t Flags;
    HRESULT Result;
    int64_t CreateUsn;
} CF_PLACEHOLDER_CREATE_INFO;

typedef struct {
    uint32_t StructSize;
    uint32_t Type;
    int64_t ConnectionKey;
    int64_t TransferKey;
    const void *CorrelationVector;
    const void *SyncStatus;
    int64_t RequestKey;
} CF_OPERATION_INFO;

typedef struct {
    uint32_t ParamSize;
    union {
        struct { uint32_t Flags; int32_t CompletionStatus; const void *Buffer; int64_t Offset, Length; } TransferData;
        struct { uint32_t Flags; int32_t CompletionStatus; const void *FileIdentity; uint32_t FileIdentityLength; } AckDehydrate;
        struct { uint32_t Flags; int32_t CompletionStatus; } AckDelete;
        uint8_t Size[40]; /* RetrieveData, unused here, makes the union 40 bytes */
    } u;
} CF_OPERATION_PARAMETERS;

_Static_assert(sizeof(CF_SYNC_REGISTRATION) == 72 && offsetof(CF_SYNC_REGISTRATION, ProviderId) == 52, "CF_SYNC_REGISTRATION");
_Static_assert(sizeof(CF_SYNC_POLICIES) == 24, "CF_SYNC_POLICIES");
_Static_assert(sizeof(CF_CALLBACK_REGISTRATION) == 16, "CF_CALLBACK_REGISTRATION");
_Static_assert(sizeof(CF_PROCESS_INFO) == 48, "CF_PROCESS_INFO");
_Static_assert(sizeof(CF_CALLBACK_INFO) == 152 && offsetof(CF_CALLBACK_INFO, NormalizedPath) == 104 &&
               offsetof(CF_CALLBACK_INFO, PriorityHint) == 120 && offsetof(CF_CALLBACK_INFO, RequestKey) == 144, "CF_CALLBACK_INFO");
_Static_assert(sizeof(CF_CALLBACK_PARAMETERS) == 64 && offsetof(CF_CALLBACK_PARAMETERS, u.FetchData.LastDehydrationReason) == 56, "CF_CALLBACK_PARAMETERS");
_Static_assert(sizeof(CF_FS_METADATA) == 48, "CF_FS_METADATA");
_Static_assert(sizeof(CF_PLACEHOLDER_CREATE_INFO) == 88 && offsetof(CF_PLACEHOLDER_CREATE_INFO, Result) == 72, "CF_PLACEHOLDER_CREATE_INFO");
_Static_assert(sizeof(CF_OPERATION_INFO) == 48, "CF_OPERATION_INFO");
_Static_assert(sizeof(CF_OPERATION_PARAMETERS) == 48 && offsetof(CF_OPERATION_PARAMETERS, u.TransferData.Length) == 32, "CF_OPERATION_PARAMETERS");

enum {
    CB_FETCH_DATA = 0, CB_CANCEL_FETCH_DATA = 2, CB_NOTIFY_DEHYDRATE = 7, CB_NOTIFY_DEHYDRATE_COMPLETION = 8,
    CB_NOTIFY_DELETE = 9, CB_NOTIFY_DELETE_COMPLETION = 10,
};
#define CB_NONE 0xFFFFFFFFu
enum { OP_TRANSFER_DATA = 0, OP_ACK_DEHYDRATE = 5, OP_ACK_DELETE = 6 };
#define CF_REGISTER_FLAG_UPDATE 0x1u
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u
#define OPEN_EXISTING 3u
#define DELETE_FLAG_IS_DIRECTORY 0x1u
#define DEHYDRATION_REASON_USER_MANUAL 1u

/* ---- HRESULTs ---- */

#define S_OK 0
#define HR_W32(e) ((HRESULT)(0x80070000u | ((uint32_t)(e) & 0xFFFFu)))
#define E_INVALIDARG ((HRESULT)0x80070057u)
#define E_HANDLE ((HRESULT)0x80070006u)
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ALREADY_EXISTS 183
#define ERROR_NOT_FOUND 1168
#define ERROR_NOT_A_CLOUD_FILE 376
#define ERROR_CLOUD_FILE_ALREADY_CONNECTED 378
#define ERROR_CLOUD_FILE_INVALID_REQUEST 380
#define ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT 390
#define ERROR_CLOUD_FILE_IN_USE 391
#define ERROR_NOT_A_CLOUD_SYNC_ROOT 405

/* The host reads errno as a Win32 error (SetLastError), so map the common ones. */
static int win32_from_errno(int e)
{
    switch (e) {
    case 0: return 0;
    case ENOENT: return 2;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: return 5;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    case ENOSPC: return 112;
    case ENAMETOOLONG: return 206;
    case EINVAL: return 87;
    case EBADF: return 6;
    default: return 31; /* ERROR_GEN_FAILURE */
    }
}
static HRESULT hr_errno(void) { return HR_W32(win32_from_errno(errno)); }

/* ---- strings: Windows passes UTF-16, Linux paths are UTF-8 ---- */

static char *utf16_to_utf8(const WCHAR16 *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

static WCHAR16 *utf8_to_utf16(const char *s)
{
    size_t n = strlen(s);
    WCHAR16 *out = malloc((n + 1) * sizeof(WCHAR16)), *p = out;
    if (!out) return NULL;
    const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        uint32_t c = *u++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*u & 0xC0) == 0x80) c = c << 6 | (*u++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *p++ = (WCHAR16)(0xD800 + (c >> 10)); *p++ = (WCHAR16)(0xDC00 + (c & 0x3FF)); }
        else *p++ = (WCHAR16)c;
    }
    *p = 0;
    return out;
}

/* ---- small file helpers ---- */

static uint64_t fnv1a64(const char *s)
{
    uint64_t h = 0xcbf29ce484222325ull;
    for (; *s; s++) { h ^= (unsigned char)*s; h *= 0x100000001b3ull; }
    return h;
}

static void state_dir(char out[PATH_MAX])
{
    const char *home = getenv("HOME");
    if (!home || !*home) {
        struct passwd *pw = getpwuid(getuid());
        home = pw ? pw->pw_dir : "/tmp";
    }
    snprintf(out, PATH_MAX, "%s/.cfapi-standin", home);
    mkdir(out, 0700);
}

/* cfapp derives the same name: a hash keeps it short; sun_path holds only 108 bytes. */
static void socket_path(const char *root, char out[sizeof(((struct sockaddr_un *)0)->sun_path)])
{
    char dir[PATH_MAX];
    state_dir(dir);
    size_t cap = sizeof(((struct sockaddr_un *)0)->sun_path);
    if ((size_t)snprintf(out, cap, "%s/%016llx.sock", dir, (unsigned long long)fnv1a64(root)) >= cap)
        snprintf(out, cap, "/tmp/cfapi-standin-%u-%016llx.sock", (unsigned)getuid(), (unsigned long long)fnv1a64(root));
}

static int write_file(const char *path, const void *data, size_t len)
{
    char tmp[PATH_MAX + 8];
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    int fd = open(tmp, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0644);
    if (fd < 0) return -1;
    const char *p = data;
    while (len > 0) {
        ssize_t w = write(fd, p, len);
        if (w < 0) { if (errno == EINTR) continue; close(fd); unlink(tmp); return -1; }
        p += w; len -= (size_t)w;
    }
    close(fd);
    return rename(tmp, path);
}

/* Returns a malloc'd buffer (NULL and *len 0 when the file is missing). */
static void *read_file(const char *path, uint32_t *len)
{
    *len = 0;
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return NULL;
    struct stat st;
    if (fstat(fd, &st) != 0) { close(fd); return NULL; }
    char *buf = malloc((size_t)st.st_size + 1);
    ssize_t got = 0;
    while (buf && got < st.st_size) {
        ssize_t r = read(fd, buf + got, (size_t)(st.st_size - got));
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) break;
        got += r;
    }
    close(fd);
    if (buf) *len = (uint32_t)got;
    return buf;
}

/* An absolute path with the directories resolved but not the last name, because that may be
 * a placeholder link, and resolving it would lead into the store. */
static int canonical(const char *in, char out[PATH_MAX])
{
    char abs[PATH_MAX];
    if (in[0] == '/') snprintf(abs, sizeof abs, "%s", in);
    else {
        char cwd[PATH_MAX];
        if (!getcwd(cwd, sizeof cwd)) return -1;
        snprintf(abs, sizeof abs, "%s/%s", cwd, in);
    }
    size_t n = strlen(abs);
    while (n > 1 && abs[n - 1] == '/') abs[--n] = 0;
    char *slash = strrchr(abs, '/');
    char dir[PATH_MAX], resolved[PATH_MAX];
    snprintf(dir, sizeof dir, "%.*s", (int)(slash - abs), abs);
    const char *name = slash + 1;
    if (!realpath(dir[0] ? dir : "/", resolved)) { snprintf(out, PATH_MAX, "%s", abs); return 0; }
    if (!strcmp(name, ".") || !strcmp(name, "..")) {
        char joined[PATH_MAX];
        snprintf(joined, sizeof joined, "%s/%s", resolved, name);
        return realpath(joined, out) ? 0 : -1;
    }
    if (snprintf(out, PATH_MAX, "%s%s%s", strcmp(resolved, "/") ? resolved : "", "/", name) >= PATH_MAX) return -1;
    return 0;
}

static int handle_path(intptr_t h, char out[PATH_MAX])
{
    if (h < 0 || h > INT32_MAX) { errno = EBADF; return -1; }
    char link[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)h);
    ssize_t n = readlink(link, out, PATH_MAX - 1);
    if (n < 0) return -1;
    out[n] = 0;
    return 0;
}

/* ---- registered roots ---- */

static void roots_file(char out[PATH_MAX])
{
    char dir[PATH_MAX];
    state_dir(dir);
    snprintf(out, PATH_MAX, "%s/roots", dir);
}

static int under(const char *path, const char *dir)
{
    size_t n = strlen(dir);
    return strncmp(path, dir, n) == 0 && (path[n] == 0 || path[n] == '/');
}

static void store_of(const char *root, char out[PATH_MAX])
{
    const char *slash = strrchr(root, '/');
    snprintf(out, PATH_MAX, "%.*s/.%s.cfstore", (int)(slash - root), root, slash + 1);
}

/* The registered root holding path (or whose store holds it, for a handle opened through a
 * placeholder link). Returns 1 when found. */
static int find_root(const char *path, char root[PATH_MAX])
{
    char file[PATH_MAX], line[PATH_MAX], store[PATH_MAX];
    roots_file(file);
    FILE *f = fopen(file, "re");
    if (!f) return 0;
    int found = 0;
    size_t best = 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        if (!line[0]) continue;
        store_of(line, store);
        if ((under(path, line) || under(path, store)) && strlen(line) > best) {
            best = strlen(line);
            snprintf(root, PATH_MAX, "%s", line);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

/* Adds (add=1) or removes (add=0) root under an exclusive lock; returns whether it was there. */
static int roots_update(const char *root, int add)
{
    char file[PATH_MAX];
    roots_file(file);
    int fd = open(file, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
    if (fd < 0) return -1;
    flock(fd, LOCK_EX);
    uint32_t len;
    char *text = read_file(file, &len);
    size_t cap = len + strlen(root) + 2;
    char *out = malloc(cap), *o = out;
    int present = 0;
    if (text) {
        text[len] = 0;
        for (char *save = NULL, *l = strtok_r(text, "\n", &save); l; l = strtok_r(NULL, "\n", &save)) {
            if (!strcmp(l, root)) { present = 1; if (!add) continue; }
            o += sprintf(o, "%s\n", l);
        }
    }
    if (add && !present) o += sprintf(o, "%s\n", root);
    ftruncate(fd, 0);
    pwrite(fd, out, (size_t)(o - out), 0);
    free(out);
    free(text);
    flock(fd, LOCK_UN);
    close(fd);
    return present;
}

/* ---- what a path is, for the stand-in ---- */

enum kind { K_NONE, K_DIR, K_FILE_PLACEHOLDER, K_OTHER };

struct target {
    char path[PATH_MAX];  /* canonical, last name not resolved */
    char root[PATH_MAX];
    char store[PATH_MAX];
    char data[PATH_MAX];  /* K_FILE_PLACEHOLDER: <store>/X.data */
    char idfile[PATH_MAX + 16]; /* where the identity blob is kept */
    enum kind kind;
};

static HRESULT resolve(const char *path, struct target *t)
{
    memset(t, 0, sizeof *t);
    snprintf(t->path, sizeof t->path, "%s", path);
    if (!find_root(path, t->root)) return HR_W32(ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT);
    store_of(t->root, t->store);
    struct stat st;
    if (lstat(path, &st) != 0) return hr_errno();
    char target[PATH_MAX];
    const char *data = NULL;
    if (S_ISLNK(st.st_mode)) {
        ssize_t n = readlink(path, target, sizeof target - 1);
        if (n > 0) { target[n] = 0; data = target; }
    } else if (under(path, t->store)) {
        data = path; /* a handle opened through the link names the data file itself */
    }
    size_t sl = strlen(t->store), dl = data ? strlen(data) : 0;
    if (data && under(data, t->store) && dl > sl + 5 && !strcmp(data + dl - 5, ".data")) {
        t->kind = K_FILE_PLACEHOLDER;
        snprintf(t->data, sizeof t->data, "%s", data);
        snprintf(t->idfile, sizeof t->idfile, "%.*s.id", (int)(dl - 5), data);
        return S_OK;
    }
    t->kind = S_ISDIR(st.st_mode) ? K_DIR : K_OTHER;
    /* Keyed by the path relative to the root: the host converts its folders again on every
     * pull, so a renamed folder gets its identity back under the new name. */
    const char *rel = path + strlen(t->root);
    if (*rel == '/') rel++;
    snprintf(t->idfile, sizeof t->idfile, "%s/path-%016llx.id", t->store, (unsigned long long)fnv1a64(rel));
    return S_OK;
}

static HRESULT resolve_handle(intptr_t h, struct target *t)
{
    char path[PATH_MAX];
    if (handle_path(h, path) != 0) return E_HANDLE;
    return resolve(path, t);
}

static void hydrated_flag(const struct target *t, char out[PATH_MAX + 16])
{
    snprintf(out, PATH_MAX + 16, "%.*s.hydrated", (int)(strlen(t->data) - 5), t->data);
}

static int is_hydrated(const struct target *t)
{
    char flag[PATH_MAX + 16];
    hydrated_flag(t, flag);
    return access(flag, F_OK) == 0;
}

static void set_hydrated(const struct target *t, int on)
{
    char flag[PATH_MAX + 16];
    hydrated_flag(t, flag);
    if (on) write_file(flag, "", 0);
    else unlink(flag);
}

/* Drops the data and keeps the size; the date stays as it was, as on Windows. */
static int dehydrate_data(const struct target *t)
{
    struct stat st;
    if (stat(t->data, &st) != 0) return -1;
    if (truncate(t->data, 0) != 0 || truncate(t->data, st.st_size) != 0) return -1;
    struct timespec ts[2] = { st.st_atim, st.st_mtim };
    utimensat(AT_FDCWD, t->data, ts, 0);
    set_hydrated(t, 0);
    return 0;
}

/* Removes a placeholder (or a whole folder) together with what the store keeps for it. */
static int remove_tree(const char *path)
{
    struct target t;
    if (resolve(path, &t) != S_OK) return -1;
    if (t.kind == K_DIR) {
        DIR *d = opendir(path);
        if (!d) return -1;
        struct dirent *e;
        char child[PATH_MAX];
        while ((e = readdir(d))) {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            snprintf(child, sizeof child, "%s/%s", path, e->d_name);
            remove_tree(child);
        }
        closedir(d);
        unlink(t.idfile);
        return rmdir(path);
    }
    if (t.kind == K_FILE_PLACEHOLDER) {
        set_hydrated(&t, 0);
        unlink(t.data);
    }
    unlink(t.idfile);
    return unlink(path);
}

/* ---- connections and requests in flight (g_lock guards both, never held across a callback) ---- */

#define MAX_CONNECTIONS 8
#define MAX_CALLBACKS 32

struct connection {
    int used;
    int64_t key;
    char root[PATH_MAX];
    char sock[108];
    int listen_fd;
    int wake[2];
    int stopping;
    pthread_t thread;
    CF_CALLBACK_REGISTRATION table[MAX_CALLBACKS];
    void *context;
};

struct request {
    struct request *next;
    int64_t key, connection_key;
    uint32_t type; /* the callback type it was raised for */
    const struct target *t;
    int64_t size, transferred;
    int failed, acked;
    int32_t status;
};

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static struct connection g_connections[MAX_CONNECTIONS];
static struct request *g_requests;
static int64_t g_next_key = 0x1000;

/* ---- exports: sync root registration ---- */

EXPORT HRESULT CfRegisterSyncRoot(const WCHAR16 *path, const CF_SYNC_REGISTRATION *registration,
                                  const CF_SYNC_POLICIES *policies, uint32_t flags)
{
    if (!path || !registration || !policies) return E_INVALIDARG;
    /* A mismatch here means the C# struct declarations differ from cfapi.h. */
    if (registration->StructSize != sizeof *registration || policies->StructSize != sizeof *policies) {
        fprintf(stderr, "cldapi stand-in: CF_SYNC_REGISTRATION.StructSize %u (want %zu), CF_SYNC_POLICIES.StructSize %u (want %zu)\n",
                registration->StructSize, sizeof *registration, policies->StructSize, sizeof *policies);
        return E_INVALIDARG;
    }
    char *p = utf16_to_utf8(path), root[PATH_MAX];
    struct stat st;
    int ok = p && canonical(p, root) == 0 && stat(root, &st) == 0 && S_ISDIR(st.st_mode);
    free(p);
    if (!ok) return HR_W32(ERROR_PATH_NOT_FOUND);
    char known[PATH_MAX];
    if (!(flags & CF_REGISTER_FLAG_UPDATE) && find_root(root, known) && !strcmp(known, root))
        return HR_W32(ERROR_ALREADY_EXISTS);
    return roots_update(root, 1) < 0 ? hr_errno() : S_OK;
}

EXPORT HRESULT CfUnregisterSyncRoot(const WCHAR16 *path)
{
    char *p = utf16_to_utf8(path), root[PATH_MAX];
    int ok = p && canonical(p, root) == 0;
    free(p);
    if (!ok) return E_INVALIDARG;
    int present = roots_update(root, 0);
    return present < 0 ? hr_errno() : present ? S_OK : HR_W32(ERROR_NOT_FOUND);
}

/* ---- application requests from cfapp ---- */

static CF_CALLBACK find_callback(const struct connection *c, uint32_t type)
{
    for (int i = 0; i < MAX_CALLBACKS && c->table[i].Type != CB_NONE; i++)
        if (c->table[i].Type == type) return c->table[i].Callback;
    return NULL;
}

struct call {
    const struct connection *c; /* a copy taken under the lock */
    const struct target *t;
    void *identity; /* NULL when the path is no placeholder (has no identity kept) */
    uint32_t identity_length;
    pid_t pid;
};

/* Calls the host's callback for one request with no lock held; CfExecute finds the request by
 * the RequestKey/TransferKey put into CF_CALLBACK_INFO. */
static void raise_callback(const struct call *call, uint32_t type, struct request *req, CF_CALLBACK_PARAMETERS *params)
{
    CF_CALLBACK cb = find_callback(call->c, type);
    if (!cb) return;
    static const WCHAR16 empty[1] = { 0 };
    static const uint8_t correlation_vector[130];
    CF_PROCESS_INFO process = { .StructSize = sizeof process, .ProcessId = (uint32_t)call->pid,
                                .ImagePath = empty, .PackageName = empty, .ApplicationId = empty, .CommandLine = empty };
    struct stat root_st = { 0 }, st = { 0 }, data_st = { 0 };
    stat(call->c->root, &root_st);
    lstat(call->t->path, &st);
    if (call->t->kind == K_FILE_PLACEHOLDER) stat(call->t->data, &data_st);
    WCHAR16 *normalized = utf8_to_utf16(call->t->path);
    int64_t key = req ? req->key : 0;
    if (req) {
        pthread_mutex_lock(&g_lock);
        req->next = g_requests;
        g_requests = req;
        pthread_mutex_unlock(&g_lock);
    }
    CF_CALLBACK_INFO info = {
        .StructSize = sizeof info, .ConnectionKey = call->c->key, .CallbackContext = call->c->context,
        .VolumeGuidName = empty, .VolumeDosName = empty, .SyncRootFileId = (int64_t)root_st.st_ino,
        .FileId = (int64_t)st.st_ino, .FileSize = (int64_t)data_st.st_size,
        .FileIdentity = call->identity_length ? call->identity : NULL, .FileIdentityLength = call->identity_length,
        .NormalizedPath = normalized ? normalized : empty, .TransferKey = key,
        .CorrelationVector = (void *)correlation_vector, .ProcessInfo = &process, .RequestKey = key,
    };
    params->ParamSize = sizeof *params;
    cb(&info, params);
    if (req) {
        pthread_mutex_lock(&g_lock);
        for (struct request **r = &g_requests; *r; r = &(*r)->next)
            if (*r == req) { *r = req->next; break; }
        pthread_mutex_unlock(&g_lock);
    }
    free(normalized);
}

static struct request new_request(const struct call *call, uint32_t type, int64_t size)
{
    pthread_mutex_lock(&g_lock);
    int64_t key = ++g_next_key;
    pthread_mutex_unlock(&g_lock);
    return (struct request){ .key = key, .connection_key = call->c->key, .type = type, .t = call->t, .size = size };
}

/* Answers NULL on success, else the message cfapp prints. */
static const char *do_open(const struct call *call)
{
    const struct target *t = call->t;
    if (t->kind == K_DIR) return "is a directory";
    if (t->kind != K_FILE_PLACEHOLDER || is_hydrated(t)) return NULL; /* plain local file, or has its data */
    struct stat st;
    if (stat(t->data, &st) != 0) return "placeholder data is missing";
    if (st.st_size == 0) { set_hydrated(t, 1); return NULL; } /* nothing to fetch */
    if (!find_callback(call->c, CB_FETCH_DATA)) return "provider has no FETCH_DATA callback";
    struct request req = new_request(call, CB_FETCH_DATA, st.st_size);
    CF_CALLBACK_PARAMETERS params = { 0 };
    params.u.FetchData.RequiredFileOffset = 0;
    params.u.FetchData.RequiredLength = st.st_size;
    raise_callback(call, CB_FETCH_DATA, &req, &params);
    /* Hydration leaves the date as it was, as on Windows. */
    struct timespec ts[2] = { st.st_atim, st.st_mtim };
    utimensat(AT_FDCWD, t->data, ts, 0);
    if (req.failed) return "provider failed the transfer (TRANSFER_DATA with a failing CompletionStatus)";
    if (req.transferred < req.size) return "provider returned before transferring the whole file";
    set_hydrated(t, 1);
    return NULL;
}

static const char *answer_of(const struct request *req, const char *what)
{
    static __thread char msg[128];
    if (!req->acked) snprintf(msg, sizeof msg, "provider did not acknowledge the %s", what);
    else if (req->status < 0) snprintf(msg, sizeof msg, "provider refused the %s (NTSTATUS 0x%08x)", what, (unsigned)req->status);
    else return NULL;
    return msg;
}

static const char *do_delete(const struct call *call)
{
    const struct target *t = call->t;
    if (!strcmp(t->path, t->root)) return "cannot delete the sync root itself";
    /* Windows asks the provider only about placeholders (those with an identity). */
    if (call->identity && find_callback(call->c, CB_NOTIFY_DELETE)) {
        struct request req = new_request(call, CB_NOTIFY_DELETE, 0);
        CF_CALLBACK_PARAMETERS params = { 0 };
        params.u.Delete.Flags = t->kind == K_DIR ? DELETE_FLAG_IS_DIRECTORY : 0;
        raise_callback(call, CB_NOTIFY_DELETE, &req, &params);
        const char *refused = answer_of(&req, "delete");
        if (refused) return refused;
    }
    if (remove_tree(t->path) != 0) return strerror(errno);
    CF_CALLBACK_PARAMETERS params = { 0 };
    params.u.DeleteCompletion.Flags = t->kind == K_DIR ? DELETE_FLAG_IS_DIRECTORY : 0;
    if (call->identity) raise_callback(call, CB_NOTIFY_DELETE_COMPLETION, NULL, &params);
    return NULL;
}

static const char *do_free(const struct call *call)
{
    const struct target *t = call->t;
    if (t->kind != K_FILE_PLACEHOLDER) return "not a file placeholder";
    if (find_callback(call->c, CB_NOTIFY_DEHYDRATE)) {
        struct request req = new_request(call, CB_NOTIFY_DEHYDRATE, 0);
        CF_CALLBACK_PARAMETERS params = { 0 };
        params.u.Dehydrate.Reason = DEHYDRATION_REASON_USER_MANUAL;
        raise_callback(call, CB_NOTIFY_DEHYDRATE, &req, &params);
        const char *refused = answer_of(&req, "dehydration");
        if (refused) return refused;
    }
    if (dehydrate_data(t) != 0) return strerror(errno);
    CF_CALLBACK_PARAMETERS params = { 0 };
    params.u.DehydrateCompletion.Reason = DEHYDRATION_REASON_USER_MANUAL;
    raise_callback(call, CB_NOTIFY_DEHYDRATE_COMPLETION, NULL, &params);
    return NULL;
}

/* One request per connection: "<open|delete|free> <path>\n", answered "ok\n" or "error <msg>\n". */
static void serve_client(struct connection *live, int fd)
{
    char line[PATH_MAX + 16];
    size_t got = 0;
    while (got < sizeof line - 1) {
        ssize_t r = read(fd, line + got, sizeof line - 1 - got);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) break;
        got += (size_t)r;
        if (memchr(line, '\n', got)) break;
    }
    line[got] = 0;
    line[strcspn(line, "\n")] = 0;
    char *space = strchr(line, ' ');
    const char *error = NULL;
    struct connection c;
    pthread_mutex_lock(&g_lock);
    c = *live;
    pthread_mutex_unlock(&g_lock);
    struct target *t = malloc(sizeof *t);
    char path[PATH_MAX];
    struct ucred cred = { 0 };
    socklen_t credlen = sizeof cred;
    getsockopt(fd, SOL_SOCKET, SO_PEERCRED, &cred, &credlen);
    if (!space || !t) error = "bad request";
    else if (*space = 0, canonical(space + 1, path) != 0 || resolve(path, t) != S_OK) error = "no such path under the sync root";
    else if (!under(path, c.root)) error = "path is not under this sync root";
    else {
        struct call call = { .c = &c, .t = t, .pid = cred.pid };
        call.identity = read_file(t->idfile, &call.identity_length);
        if (!strcmp(line, "open")) error = do_open(&call);
        else if (!strcmp(line, "delete")) error = do_delete(&call);
        else if (!strcmp(line, "free")) error = do_free(&call);
        else error = "unknown request";
        free(call.identity);
    }
    free(t);
    char answer[256];
    int n = error ? snprintf(answer, sizeof answer, "error %s\n", error) : snprintf(answer, sizeof answer, "ok\n");
    send(fd, answer, (size_t)n, MSG_NOSIGNAL);
}

static void *listen_loop(void *arg)
{
    struct connection *c = arg;
    for (;;) {
        struct pollfd fds[2] = { { c->listen_fd, POLLIN, 0 }, { c->wake[0], POLLIN, 0 } };
        if (poll(fds, 2, -1) < 0) { if (errno == EINTR) continue; break; }
        if (fds[1].revents) break;
        int fd = accept4(c->listen_fd, NULL, NULL, SOCK_CLOEXEC);
        if (fd < 0) continue;
        serve_client(c, fd);
        close(fd);
        pthread_mutex_lock(&g_lock);
        int stopping = c->stopping;
        pthread_mutex_unlock(&g_lock);
        if (stopping) break;
    }
    pthread_mutex_lock(&g_lock);
    int self_cleanup = c->stopping == 2; /* disconnected from inside one of its own callbacks */
    if (self_cleanup) { close(c->listen_fd); close(c->wake[0]); close(c->wake[1]); c->used = 0; }
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

EXPORT HRESULT CfConnectSyncRoot(const WCHAR16 *path, const CF_CALLBACK_REGISTRATION *table, void *context,
                                 uint32_t flags, int64_t *connection_key)
{
    (void)flags;
    if (!path || !table || !connection_key) return E_INVALIDARG;
    char *p = utf16_to_utf8(path), root[PATH_MAX], known[PATH_MAX];
    int ok = p && canonical(p, root) == 0;
    free(p);
    if (!ok || !find_root(root, known) || strcmp(known, root)) return HR_W32(ERROR_NOT_A_CLOUD_SYNC_ROOT);

    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    socket_path(root, addr.sun_path);
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0) return hr_errno();
    /* A socket someone still answers on means another process is connected; else it is stale. */
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) == 0) { close(fd); return HR_W32(ERROR_CLOUD_FILE_ALREADY_CONNECTED); }
    close(fd);

    pthread_mutex_lock(&g_lock);
    struct connection *c = NULL;
    for (int i = 0; i < MAX_CONNECTIONS; i++) {
        if (g_connections[i].used && !strcmp(g_connections[i].root, root)) { pthread_mutex_unlock(&g_lock); return HR_W32(ERROR_CLOUD_FILE_ALREADY_CONNECTED); }
        if (!g_connections[i].used && !c) c = &g_connections[i];
    }
    if (!c) { pthread_mutex_unlock(&g_lock); return HR_W32(ERROR_CLOUD_FILE_INVALID_REQUEST); }
    memset(c, 0, sizeof *c);
    c->used = 1;
    c->key = ++g_next_key;
    c->context = context;
    snprintf(c->root, sizeof c->root, "%s", root);
    snprintf(c->sock, sizeof c->sock, "%s", addr.sun_path);
    /* The marshaled table lives only for this call, so keep a copy. */
    int n = 0;
    for (; n < MAX_CALLBACKS - 1 && table[n].Type != CB_NONE; n++) c->table[n] = table[n];
    c->table[n].Type = CB_NONE;
    pthread_mutex_unlock(&g_lock);

    HRESULT hr = S_OK;
    unlink(addr.sun_path);
    c->listen_fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (c->listen_fd < 0 || bind(c->listen_fd, (struct sockaddr *)&addr, sizeof addr) != 0 ||
        listen(c->listen_fd, 8) != 0 || pipe2(c->wake, O_CLOEXEC) != 0)
        hr = hr_errno();
    else if ((errno = pthread_create(&c->thread, NULL, listen_loop, c)) != 0)
        hr = hr_errno();
    if (hr != S_OK) {
        if (c->listen_fd >= 0) close(c->listen_fd);
        unlink(addr.sun_path);
        pthread_mutex_lock(&g_lock);
        c->used = 0;
        pthread_mutex_unlock(&g_lock);
        return hr;
    }
    *connection_key = c->key;
    return S_OK;
}

EXPORT HRESULT CfDisconnectSyncRoot(int64_t connection_key)
{
    pthread_mutex_lock(&g_lock);
    struct connection *c = NULL;
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (g_connections[i].used && !g_connections[i].stopping && g_connections[i].key == connection_key) c = &g_connections[i];
    if (!c) { pthread_mutex_unlock(&g_lock); return E_INVALIDARG; }
    int self = pthread_equal(pthread_self(), c->thread);
    c->stopping = self ? 2 : 1;
    pthread_mutex_unlock(&g_lock);
    unlink(c->sock);
    if (write(c->wake[1], "x", 1) < 0) { /* the thread also stops after its current request */ }
    if (self) { pthread_detach(c->thread); return S_OK; } /* it cleans up when the callback returns */
    pthread_join(c->thread, NULL);
    close(c->listen_fd);
    close(c->wake[0]);
    close(c->wake[1]);
    pthread_mutex_lock(&g_lock);
    c->used = 0;
    pthread_mutex_unlock(&g_lock);
    return S_OK;
}

/* ---- placeholders ---- */

static struct timespec from_filetime(int64_t ft)
{
    /* FILETIME counts 100 ns since 1601-01-01; 11644473600 s lie between 1601 and 1970. */
    if (ft <= 0) return (struct timespec){ .tv_nsec = UTIME_OMIT };
    return (struct timespec){ .tv_sec = ft / 10000000 - 11644473600LL, .tv_nsec = (ft % 10000000) * 100 };
}

static HRESULT create_one(const char *base, CF_PLACEHOLDER_CREATE_INFO *info)
{
    char *name = utf16_to_utf8(info->RelativeFileName), full[PATH_MAX];
    if (!name || !*name) { free(name); return E_INVALIDARG; }
    for (char *s = name; *s; s++) if (*s == '\\') *s = '/';
    int too_long = snprintf(full, sizeof full, "%s/%s", base, name) >= (int)sizeof full;
    free(name);
    if (too_long) return HR_W32(206);
    struct stat st;
    if (lstat(full, &st) == 0) return HR_W32(ERROR_ALREADY_EXISTS);
    const FILE_BASIC_INFO_ *basic = &info->FsMetadata.BasicInfo;
    struct timespec ts[2] = { from_filetime(basic->LastAccessTime), from_filetime(basic->LastWriteTime) };
    struct target t;
    if (basic->FileAttributes & FILE_ATTRIBUTE_DIRECTORY) {
        if (mkdir(full, 0777) != 0) return hr_errno();
        utimensat(AT_FDCWD, full, ts, 0);
    } else {
        char data[PATH_MAX];
        if (!find_root(full, t.root)) return HR_W32(ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT);
        store_of(t.root, t.store);
        mkdir(t.store, 0755);
        snprintf(data, sizeof data, "%s/p-XXXXXX.data", t.store);
        int fd = mkostemps(data, 5, O_CLOEXEC);
        if (fd < 0) return hr_errno();
        /* Sparse: the size is there, the bytes are not until FETCH_DATA brings them. */
        if (fchmod(fd, 0644) != 0 || ftruncate(fd, info->FsMetadata.FileSize) != 0 || futimens(fd, ts) != 0 ||
            symlink(data, full) != 0) {
            HRESULT hr = hr_errno();
            close(fd);
            unlink(data);
            return hr;
        }
        close(fd);
        utimensat(AT_FDCWD, full, ts, AT_SYMLINK_NOFOLLOW);
    }
    if (resolve(full, &t) != S_OK) return HR_W32(ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT);
    if (t.kind == K_FILE_PLACEHOLDER) set_hydrated(&t, 0);
    mkdir(t.store, 0755);
    if (write_file(t.idfile, info->FileIdentity ? info->FileIdentity : "", info->FileIdentity ? info->FileIdentityLength : 0) != 0)
        return hr_errno();
    return S_OK;
}

EXPORT HRESULT CfCreatePlaceholders(const WCHAR16 *base_directory, CF_PLACEHOLDER_CREATE_INFO *placeholders,
                                    uint32_t count, uint32_t flags, uint32_t *processed)
{
    (void)flags;
    if (processed) *processed = 0;
    if (!base_directory || (count && !placeholders)) return E_INVALIDARG;
    char *p = utf16_to_utf8(base_directory), base[PATH_MAX], root[PATH_MAX];
    int ok = p && realpath(p, base);
    free(p);
    if (!ok) return HR_W32(ERROR_PATH_NOT_FOUND);
    if (!find_root(base, root) || !under(base, root)) return HR_W32(ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT);
    HRESULT first = S_OK;
    for (uint32_t i = 0; i < count; i++) {
        placeholders[i].Result = create_one(base, &placeholders[i]);
        placeholders[i].CreateUsn = 0;
        if (placeholders[i].Result < 0 && first == S_OK) first = placeholders[i].Result;
        if (processed) (*processed)++;
    }
    return first;
}

EXPORT HRESULT CfSetPinState(intptr_t handle, int32_t state, uint32_t flags, void *overlapped)
{
    (void)state; (void)flags; (void)overlapped; /* nothing here is pinned; only the root check matters */
    struct target t;
    return resolve_handle(handle, &t);
}

EXPORT HRESULT CfSetInSyncState(intptr_t handle, int32_t state, uint32_t flags, int64_t *usn)
{
    (void)state; (void)flags; (void)usn; /* in-sync state is not kept; only the root check matters */
    struct target t;
    return resolve_handle(handle, &t);
}

static int fetch_in_flight(const struct target *t)
{
    int busy = 0;
    pthread_mutex_lock(&g_lock);
    for (struct request *r = g_requests; r; r = r->next)
        if (r->type == CB_FETCH_DATA && !strcmp(r->t->data, t->data)) busy = 1;
    pthread_mutex_unlock(&g_lock);
    return busy;
}

/* Whole-file only: the host always passes 0 and -1. */
EXPORT HRESULT CfDehydratePlaceholder(intptr_t handle, int64_t offset, int64_t length, uint32_t flags, void *overlapped)
{
    (void)offset; (void)length; (void)flags; (void)overlapped;
    struct target t;
    HRESULT hr = resolve_handle(handle, &t);
    if (hr != S_OK) return hr;
    if (t.kind == K_DIR) return S_OK;
    if (t.kind != K_FILE_PLACEHOLDER) return HR_W32(ERROR_NOT_A_CLOUD_FILE);
    if (fetch_in_flight(&t)) return HR_W32(ERROR_CLOUD_FILE_IN_USE);
    return dehydrate_data(&t) == 0 ? S_OK : hr_errno();
}

EXPORT HRESULT CfConvertToPlaceholder(intptr_t handle, const void *identity, uint32_t identity_length, uint32_t flags,
                                      int64_t *usn, void *overlapped)
{
    (void)flags; (void)overlapped;
    struct target t;
    HRESULT hr = resolve_handle(handle, &t);
    if (hr != S_OK) return hr;
    if (usn) *usn = 0;
    mkdir(t.store, 0755);
    return write_file(t.idfile, identity ? identity : "", identity ? identity_length : 0) == 0 ? S_OK : hr_errno();
}

/* ---- the host's answers ---- */

static HRESULT transfer(struct request *req, const CF_OPERATION_PARAMETERS *op)
{
    if (req->type != CB_FETCH_DATA) return HR_W32(ERROR_CLOUD_FILE_INVALID_REQUEST);
    if (op->u.TransferData.CompletionStatus < 0) { req->failed = 1; return S_OK; }
    int64_t off = op->u.TransferData.Offset, len = op->u.TransferData.Length;
    if (off < 0 || len < 0 || off + len > req->size || (len > 0 && !op->u.TransferData.Buffer)) return E_INVALIDARG;
    int fd = open(req->t->data, O_WRONLY | O_CLOEXEC);
    if (fd < 0) return hr_errno();
    const char *buf = op->u.TransferData.Buffer;
    int64_t done = 0;
    while (done < len) {
        ssize_t w = pwrite(fd, buf + done, (size_t)(len - done), off + done);
        if (w < 0 && errno == EINTR) continue;
        if (w <= 0) { HRESULT hr = hr_errno(); close(fd); return hr; }
        done += w;
    }
    close(fd);
    req->transferred += len;
    return S_OK;
}

EXPORT HRESULT CfExecute(const CF_OPERATION_INFO *info, CF_OPERATION_PARAMETERS *op)
{
    if (!info || !op) return E_INVALIDARG;
    if (info->StructSize != sizeof *info || op->ParamSize != sizeof *op) {
        fprintf(stderr, "cldapi stand-in: CF_OPERATION_INFO.StructSize %u (want %zu), CF_OPERATION_PARAMETERS.ParamSize %u (want %zu)\n",
                info->StructSize, sizeof *info, op->ParamSize, sizeof *op);
        return E_INVALIDARG;
    }
    int64_t key = info->RequestKey ? info->RequestKey : info->TransferKey;
    HRESULT hr = HR_W32(ERROR_CLOUD_FILE_INVALID_REQUEST);
    /* The lock is held across the write; the write never calls back into the host. */
    pthread_mutex_lock(&g_lock);
    struct request *req = g_requests;
    while (req && !(req->key == key && req->connection_key == info->ConnectionKey)) req = req->next;
    if (req) {
        switch (info->Type) {
        case OP_TRANSFER_DATA:
            hr = transfer(req, op);
            break;
        case OP_ACK_DELETE:
            if (req->type != CB_NOTIFY_DELETE) break;
            req->acked = 1;
            req->status = op->u.AckDelete.CompletionStatus;
            hr = S_OK;
            break;
        case OP_ACK_DEHYDRATE:
            if (req->type != CB_NOTIFY_DEHYDRATE) break;
            req->acked = 1;
            req->status = op->u.AckDehydrate.CompletionStatus;
            /* The acknowledgement may carry a new identity for the placeholder. */
            if (req->status >= 0 && op->u.AckDehydrate.FileIdentity && op->u.AckDehydrate.FileIdentityLength)
                write_file(req->t->idfile, op->u.AckDehydrate.FileIdentity, op->u.AckDehydrate.FileIdentityLength);
            hr = S_OK;
            break;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return hr;
}

/* ---- kernel32 and shell32 ---- */

/* Only OPEN_EXISTING. With FILE_FLAG_OPEN_REPARSE_POINT the placeholder itself (the link) is
 * opened, not its data. The result is a real descriptor because .NET's SafeFileHandle on Linux
 * closes it with close(). */
EXPORT intptr_t CreateFileW(const WCHAR16 *name, uint32_t access, uint32_t share, void *security,
                            uint32_t disposition, uint32_t flags, intptr_t template_file)
{
    (void)access; (void)share; (void)security; (void)template_file;
    if (!name) { errno = 87; return -1; }
    if (disposition != OPEN_EXISTING) { errno = 50; return -1; } /* ERROR_NOT_SUPPORTED */
    char *path = utf16_to_utf8(name);
    if (!path) { errno = 8; return -1; } /* ERROR_NOT_ENOUGH_MEMORY */
    int fd = open(path, O_PATH | O_CLOEXEC | ((flags & FILE_FLAG_OPEN_REPARSE_POINT) ? O_NOFOLLOW : 0));
    int saved = errno;
    free(path);
    errno = fd < 0 ? win32_from_errno(saved) : 0;
    return fd < 0 ? -1 : fd;
}

EXPORT int32_t CloseHandle(intptr_t handle)
{
    if (handle < 0 || handle > INT32_MAX || close((int)handle) != 0) { errno = 6; return 0; } /* ERROR_INVALID_HANDLE */
    return 1;
}

/* Explorer is not here to refresh anything. */
EXPORT void SHChangeNotify(int32_t event_id, uint32_t flags, const void *item1, const void *item2)
{
    (void)event_id; (void)flags; (void)item1; (void)item2;
}

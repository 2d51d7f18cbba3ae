/*
 * Stand-in for the CU's USB driver fta.dll and the CU behind it, a device that this machine lacks.
 * It is not the driver: it keeps the CU's files in memory for the life of the process and answers each
 * call that FtaDevice imports with the events the driver queues, so that CuCommunicator runs here.
 * The build compiles it as libfta.dll.so, the name under which .NET on Linux finds DllImport("fta.dll").
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* FtaDevice's constants */
enum {
    FTA_NONE = 0, FTA_FILE_RECVD = 1, FTA_FILE_SENT = 2, FTA_DIR_RECVD = 3, FTA_REPROGRAM_SENT = 5,
    FTA_FLASH_PROGRESS = 6, FTA_USB_LINKED = 10, FTA_USB_UNLINKED = 11, FTA_REBOOT_CU_SENT = 12,
    FTA_DIRTY_FLAGS_RECVD = 13, FTA_FILES_DELETED = 15, FTA_ERR_FILE_DELETE = 23, FTA_ERR_REPROGRAM = 25,
    FTA_ERR_NO_SUCH_FILE = 30,
    FTA_FLASH_PROGRESS_STEPS = 10, FTA_FP_ERR_CU_FILE_NOT_FOUND = 20, FTA_DIRTY_FILESYS = 2,
    FTA_MOD_ADLER = 65521, FTA_FILE_BUF_FNAME_POS = 22
};

struct file { char *name; unsigned char *data; int len; struct file *next; };
struct event { int type, arg; struct event *next; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;  /* the timer thread and the caller's both call in */
static struct file *files;                                 /* the CU's file system, in the order sent */
static struct event *first, **last = &first;               /* events waiting for fta_getEvent */
static char *requested;                                    /* name of the file fta_getFile hands out */
static int linked, dirty, progress;

static void queue(int type, int arg)
{
    struct event *e = malloc(sizeof *e);
    e->type = type;
    e->arg = arg;
    e->next = NULL;
    *last = e;
    last = &e->next;
}

/* Queues the answer to a request while the CU is linked; false, and nothing queued, while it is not. */
static int request(int type, int arg)
{
    pthread_mutex_lock(&lock);
    int ok = linked;
    if (ok)
        queue(type, arg);
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The slot that holds the named file, or the empty slot at the end of the list. */
static struct file **find(const char *name)
{
    struct file **f = &files;
    while (*f && strcmp((*f)->name, name) != 0)
        f = &(*f)->next;
    return f;
}

static unsigned adler32(const struct file *f)
{
    unsigned a = 1, b = 0;
    for (int i = 0; i < f->len; i++) {
        a = (a + f->data[i]) % FTA_MOD_ADLER;
        b = (b + a) % FTA_MOD_ADLER;
    }
    return b << 16 | a;
}

int fta_init(const char *vid, const char *pid)
{
    pthread_mutex_lock(&lock);
    linked = 1;
    queue(FTA_USB_LINKED, 0);
    pthread_mutex_unlock(&lock);
    return 0;
}

void fta_exit(void)
{
    pthread_mutex_lock(&lock);
    linked = 0;
    queue(FTA_USB_UNLINKED, 0);
    pthread_mutex_unlock(&lock);
}

int fta_getEvent(unsigned char *p_out, int *int_out)
{
    int type = FTA_NONE;
    pthread_mutex_lock(&lock);
    struct event *e = first;
    if (e) {
        first = e->next;
        if (!first)
            last = &first;
        type = e->type;
        *int_out = e->arg;
        free(e);
    }
    pthread_mutex_unlock(&lock);
    return type;
}

static int putFile(const unsigned char *data_in, int len, const char *fName)
{
    pthread_mutex_lock(&lock);
    int ok = linked;
    if (ok) {
        struct file **f = find(fName);
        if (!*f) {
            *f = calloc(1, sizeof **f);
            (*f)->name = strdup(fName);
        }
        free((*f)->data);
        (*f)->data = malloc(len ? len : 1);
        memcpy((*f)->data, data_in, len);
        (*f)->len = len;
        dirty = 1;
        queue(FTA_FILE_SENT, 0);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int fta_putFile(const unsigned char *data_in, int len, const char *fName)
{
    return putFile(data_in, len, fName);
}

/* The CU unpacks a packed S19 file itself; this stand-in keeps the bytes as they come. */
int fta_packS19PutFile(const unsigned char *data_in, int len, const char *fName)
{
    return putFile(data_in, len, fName);
}

int fta_requestDir(int len)
{
    return request(FTA_DIR_RECVD, 0);
}

/* Writes every file as size|crc|name: and a NUL, as many as fit in len. */
int fta_getDir(unsigned char *data_out, int len)
{
    int pos = 0;
    pthread_mutex_lock(&lock);
    for (struct file *f = files; f && pos < len; f = f->next) {
        int n = snprintf((char *)data_out + pos, len - pos, "%d|%d|%s:", f->len, (int)adler32(f), f->name);
        if (pos + n + 1 > len)
            break;  /* the entry was cut short: the NUL below ends the list before it */
        pos += n;
    }
    if (len > 0)
        data_out[pos] = 0;
    pthread_mutex_unlock(&lock);
    return len > 0;
}

int fta_requestFile(int len, const char *fName)
{
    pthread_mutex_lock(&lock);
    int ok = linked;
    if (ok && *find(fName)) {
        free(requested);
        requested = strdup(fName);
        queue(FTA_FILE_RECVD, 0);
    } else if (ok) {
        queue(FTA_ERR_NO_SUCH_FILE, 0);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Writes the requested file as FtaDevice.fta_getFile reads it: length|crc|name: then the bytes, with
   length and crc in 10 digits each. */
int fta_getFile(unsigned char *data_out, int len)
{
    pthread_mutex_lock(&lock);
    struct file *f = requested ? *find(requested) : NULL;
    int name_len = f ? (int)strlen(f->name) : 0;
    int ok = f && FTA_FILE_BUF_FNAME_POS + name_len + 1 + f->len <= len;
    if (ok) {
        /* sprintf's NUL lands at the name's position, inside len; the name and bytes go over it */
        sprintf((char *)data_out, "%010d|%010u|", f->len, adler32(f));
        memcpy(data_out + FTA_FILE_BUF_FNAME_POS, f->name, name_len);
        data_out[FTA_FILE_BUF_FNAME_POS + name_len] = ':';
        memcpy(data_out + FTA_FILE_BUF_FNAME_POS + name_len + 1, f->data, f->len);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int fta_deleteFiles(const char *fName)
{
    pthread_mutex_lock(&lock);
    int ok = linked;
    struct file **f = find(fName);
    if (ok && *f) {
        struct file *gone = *f;
        *f = gone->next;
        free(gone->name);
        free(gone->data);
        free(gone);
        dirty = 1;
        queue(FTA_FILES_DELETED, 0);
    } else if (ok) {
        queue(FTA_ERR_FILE_DELETE, 0);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Flashing is instant here: a file the CU holds is flashed in full. */
int fta_reprogram(int device, const char *fName)
{
    pthread_mutex_lock(&lock);
    int ok = linked;
    if (ok && *find(fName)) {
        progress = FTA_FLASH_PROGRESS_STEPS;
        queue(FTA_REPROGRAM_SENT, 0);
        queue(FTA_FLASH_PROGRESS, progress);
    } else if (ok) {
        queue(FTA_ERR_REPROGRAM, FTA_FP_ERR_CU_FILE_NOT_FOUND);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int fta_requestFlashProgress(void)
{
    return request(FTA_FLASH_PROGRESS, progress);
}

int fta_rebootCU(void)
{
    return request(FTA_REBOOT_CU_SENT, 0);
}

int fta_requestDirtyFlags(void)
{
    pthread_mutex_lock(&lock);
    int ok = linked;
    if (ok) {
        queue(FTA_DIRTY_FLAGS_RECVD, dirty ? FTA_DIRTY_FILESYS : 0);
        dirty = 0;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

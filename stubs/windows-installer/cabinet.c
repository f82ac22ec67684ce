/*
 * Stand-in for Windows' cabinet.dll (FDI, the cabinet decompressor), which this machine doesn't
 * have. The real WiX DTF assembly (Microsoft.Deployment.Compression.Cab.dll) calls these exports
 * through P/Invoke; a Mono dllmap beside it points "cabinet.dll" here, and one beside
 * Microsoft.Deployment.Compression.dll points its "kernel32.dll" date call here. The cabinet is
 * read through the caller's own open/read/seek/close callbacks and decoded by Debian's libgcab
 * (MSZIP and uncompressed); each file is handed back through the caller's notify and write
 * callbacks, as FDICopy does.
 */
#include <libgcab.h>
#include <glib/gstdio.h>
#include <stdint.h>
#include <string.h>

/* The callbacks as DTF declares them: 32-bit file handles. */
typedef void *(*PFNALLOC)(gint32 cb);
typedef void (*PFNFREE)(void *pv);
typedef gint32 (*PFNOPEN)(char *path, gint32 oflag, gint32 pmode);
typedef gint32 (*PFNREAD)(gint32 hf, void *pv, gint32 cb);
typedef gint32 (*PFNWRITE)(gint32 hf, void *pv, gint32 cb);
typedef gint32 (*PFNCLOSE)(gint32 hf);
typedef gint32 (*PFNSEEK)(gint32 hf, gint32 dist, gint32 seektype);

/* FDINOTIFICATION */
typedef struct {
    gint32 cb;
    char *psz1, *psz2, *psz3;
    void *pv;
    intptr_t hf;
    guint16 date, time, attribs, setID, iCabinet, iFolder;
    gint32 fdie;
} Notification;

typedef gint32 (*PFNNOTIFY)(gint32 fdint, Notification *notification);

/* FDICABINETINFO */
typedef struct {
    gint32 cbCabinet;
    guint16 cFolders, cFiles, setID, iCabinet;
    gint32 fReserve, hasprev, hasnext;
} CabinetInfo;

/* ERF */
typedef struct {
    gint32 erfOper, erfType, fError;
} Erf;

enum { FDINT_CABINET_INFO, FDINT_PARTIAL_FILE, FDINT_COPY_FILE, FDINT_CLOSE_FILE_INFO };
enum { FDIERROR_NONE, FDIERROR_CABINET_NOT_FOUND, FDIERROR_NOT_A_CABINET, FDIERROR_UNKNOWN_CABINET_VERSION,
       FDIERROR_CORRUPT_CABINET, FDIERROR_ALLOC_FAIL, FDIERROR_BAD_COMPR_TYPE, FDIERROR_MDI_FAIL,
       FDIERROR_TARGET_FILE, FDIERROR_RESERVE_MISMATCH, FDIERROR_WRONG_CABINET, FDIERROR_USER_ABORT };

typedef struct {
    PFNALLOC alloc;
    PFNFREE free;
    PFNOPEN open;
    PFNREAD read;
    PFNWRITE write;
    PFNCLOSE close;
    PFNSEEK seek;
    Erf *erf;
} Context;

static int fail(Context *context, int error)
{
    if (context->erf) {
        context->erf->erfOper = error;
        context->erf->erfType = 0;
        context->erf->fError = TRUE;
    }
    return FALSE;
}

void *FDICreate(PFNALLOC alloc, PFNFREE free, PFNOPEN open, PFNREAD read, PFNWRITE write,
                PFNCLOSE close, PFNSEEK seek, int cpuType, Erf *erf)
{
    Context *context = g_new0(Context, 1);
    context->alloc = alloc;
    context->free = free;
    context->open = open;
    context->read = read;
    context->write = write;
    context->close = close;
    context->seek = seek;
    context->erf = erf;
    return context;
}

int FDIDestroy(void *hfdi)
{
    g_free(hfdi);
    return TRUE;
}

/* Reads the whole cabinet from an open handle, from its start. */
static GBytes *read_all(Context *context, gint32 hf)
{
    GByteArray *bytes = g_byte_array_new();
    guint8 chunk[65536];
    gint32 read;
    context->seek(hf, 0, SEEK_SET);
    while ((read = context->read(hf, chunk, sizeof chunk)) > 0)
        g_byte_array_append(bytes, chunk, read);
    return g_byte_array_free_to_bytes(bytes);
}

static GCabCabinet *load(GBytes *bytes)
{
    GCabCabinet *cabinet = gcab_cabinet_new();
    GInputStream *stream = g_memory_input_stream_new_from_bytes(bytes);
    gboolean loaded = gcab_cabinet_load(cabinet, stream, NULL, NULL);
    g_object_unref(stream);
    if (!loaded) {
        g_object_unref(cabinet);
        return NULL;
    }
    return cabinet;
}

static guint count_files(GCabCabinet *cabinet)
{
    GPtrArray *folders = gcab_cabinet_get_folders(cabinet);
    guint files = 0;
    for (guint i = 0; i < folders->len; i++)
        files += gcab_folder_get_nfiles(g_ptr_array_index(folders, i));
    return files;
}

int FDIIsCabinet(void *hfdi, gint32 hf, CabinetInfo *info)
{
    Context *context = hfdi;
    GBytes *bytes = read_all(context, hf);
    GCabCabinet *cabinet = load(bytes);
    if (!cabinet) {
        g_bytes_unref(bytes);
        return fail(context, FDIERROR_NOT_A_CABINET);
    }
    memset(info, 0, sizeof *info);
    info->cbCabinet = (gint32)g_bytes_get_size(bytes);
    info->cFolders = gcab_cabinet_get_folders(cabinet)->len;
    info->cFiles = count_files(cabinet);
    g_object_unref(cabinet);
    g_bytes_unref(bytes);
    return TRUE;
}

/* MS-DOS date and time, as a cabinet stores them. */
static void dos_date_time(GCabFile *file, guint16 *date, guint16 *time)
{
    GDateTime *when = gcab_file_get_date_time(file);
    *date = *time = 0;
    if (when) {
        *date = ((g_date_time_get_year(when) - 1980) << 9) | (g_date_time_get_month(when) << 5) | g_date_time_get_day_of_month(when);
        *time = (g_date_time_get_hour(when) << 11) | (g_date_time_get_minute(when) << 5) | (g_date_time_get_second(when) / 2);
        g_date_time_unref(when);
    }
}

static gboolean write_file(Context *context, gint32 hf, const char *path)
{
    gchar *data = NULL;
    gsize size = 0, offset = 0;
    if (!g_file_get_contents(path, &data, &size, NULL))
        return FALSE;
    while (offset < size) {
        gint32 chunk = (gint32)MIN(size - offset, 65536);
        if (context->write(hf, data + offset, chunk) != chunk) {
            g_free(data);
            return FALSE;
        }
        offset += chunk;
    }
    g_free(data);
    return TRUE;
}

/* Extracts the cabinet into a scratch folder with libgcab, then offers each file through notify:
 * a handle from COPY_FILE gets the file's bytes and then CLOSE_FILE_INFO; 0 skips it; -1 ends. */
int FDICopy(void *hfdi, char *cabinetName, char *cabinetPath, int flags, PFNNOTIFY notify, void *decrypt, void *user)
{
    Context *context = hfdi;
    char *full = g_strconcat(cabinetPath ? cabinetPath : "", cabinetName ? cabinetName : "", NULL);
    gint32 hf = context->open(full, 0x8000 /* _O_BINARY | _O_RDONLY */, 0);
    GBytes *bytes;
    GCabCabinet *cabinet;
    char *scratch;
    GFile *target;
    GPtrArray *folders;
    gboolean extracted, ok = TRUE;
    int error = FDIERROR_NONE;
    Notification n;
    if (hf == -1 || hf == 0) {
        g_free(full);
        return fail(context, FDIERROR_CABINET_NOT_FOUND);
    }
    bytes = read_all(context, hf);
    context->close(hf);
    cabinet = load(bytes);
    g_bytes_unref(bytes);
    if (!cabinet) {
        g_free(full);
        return fail(context, FDIERROR_NOT_A_CABINET);
    }
    memset(&n, 0, sizeof n);
    n.psz1 = "";
    n.psz2 = "";
    n.psz3 = cabinetPath ? cabinetPath : "";
    n.pv = user;
    if (notify(FDINT_CABINET_INFO, &n) == -1) {
        g_object_unref(cabinet);
        g_free(full);
        return fail(context, FDIERROR_USER_ABORT);
    }
    scratch = g_dir_make_tmp("fdi-XXXXXX", NULL);
    target = g_file_new_for_path(scratch);
    folders = gcab_cabinet_get_folders(cabinet);
    /* Files land under numbered names, so a name from the cabinet can't leave the folder. */
    for (guint i = 0, index = 0; i < folders->len; i++) {
        for (GSList *f = gcab_folder_get_files(g_ptr_array_index(folders, i)); f; f = f->next) {
            char *name = g_strdup_printf("%u", index++);
            gcab_file_set_extract_name(f->data, name);
            g_free(name);
        }
    }
    extracted = gcab_cabinet_extract(cabinet, target, NULL, NULL, NULL, NULL, NULL);
    for (guint i = 0, index = 0; ok && i < folders->len; i++) {
        for (GSList *f = gcab_folder_get_files(g_ptr_array_index(folders, i)); ok && f; f = f->next, index++) {
            GCabFile *file = f->data;
            char *name = g_strdup(gcab_file_get_name(file));
            char *number = g_strdup_printf("%u", index);
            char *path = g_build_filename(scratch, number, NULL);
            gint32 out;
            memset(&n, 0, sizeof n);
            n.psz1 = name;
            n.cb = (gint32)gcab_file_get_size(file);
            n.attribs = (guint16)gcab_file_get_attributes(file);
            n.iFolder = (guint16)i;
            n.pv = user;
            dos_date_time(file, &n.date, &n.time);
            out = notify(FDINT_COPY_FILE, &n);
            if (out == -1) {
                error = FDIERROR_USER_ABORT;
                ok = FALSE;
            } else if (out != 0) {
                if (!extracted || !write_file(context, out, path)) {
                    error = extracted ? FDIERROR_TARGET_FILE : FDIERROR_CORRUPT_CABINET;
                    context->close(out);
                    ok = FALSE;
                } else {
                    n.hf = out;
                    n.cb = 0;
                    if (notify(FDINT_CLOSE_FILE_INFO, &n) == -1) {
                        error = FDIERROR_USER_ABORT;
                        ok = FALSE;
                    }
                }
            }
            g_remove(path);
            g_free(path);
            g_free(number);
            g_free(name);
        }
    }
    g_rmdir(scratch);
    g_object_unref(target);
    g_free(scratch);
    g_object_unref(cabinet);
    g_free(full);
    return ok ? TRUE : fail(context, error);
}

/* kernel32's DosDateTimeToFileTime: 100-nanosecond intervals since 1601-01-01, local time taken
 * as UTC. */
int DosDateTimeToFileTime(guint16 date, guint16 time, gint64 *fileTime)
{
    GDateTime *when = g_date_time_new_utc(1980 + (date >> 9), MAX((date >> 5) & 0xF, 1), MAX(date & 0x1F, 1),
                                          time >> 11, (time >> 5) & 0x3F, (time & 0x1F) * 2);
    if (!when)
        return FALSE;
    *fileTime = (g_date_time_to_unix(when) + G_GINT64_CONSTANT(11644473600)) * 10000000;
    g_date_time_unref(when);
    return TRUE;
}

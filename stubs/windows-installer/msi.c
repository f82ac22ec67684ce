/*
 * Stand-in for Windows Installer's msi.dll, which this machine doesn't have. The real WiX DTF
 * assembly (Microsoft.Deployment.WindowsInstaller.dll) calls these exports through P/Invoke; a
 * Mono dllmap beside it points "msi.dll" (and, for its error text, "kernel32.dll") here.
 * Databases, views and streams are Debian's libmsi (msitools); records are kept here, typed by
 * the view's column types. Strings cross as UTF-16, as DTF marshals them.
 */
#include <libmsi.h>
#include <gio/gio.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef gunichar2 WCHAR;
typedef guint32 UINT;
typedef gint32 MSIHANDLE;

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_OPEN_FAILED 110
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_INVALID_FIELD 1616
#define ERROR_FUNCTION_FAILED 1627
#define ERROR_INVALID_TABLE 1628
#define ERROR_DATATYPE_MISMATCH 1629
#define ERROR_INVALID_DATATYPE 1804
#define MSI_NULL_INTEGER ((gint32)0x80000000)

/* ---- records ---------------------------------------------------------------------------- */

enum { FIELD_NULL, FIELD_INT, FIELD_STRING, FIELD_STREAM };

typedef struct {
    int type;
    gint32 integer;
    char *string;
    guint8 *data;
    gsize size, position;
} Field;

typedef struct {
    guint count;
    Field *fields; /* count + 1: field 0 is the format template */
} Record;

/* ---- handles ---------------------------------------------------------------------------- */

enum { HANDLE_DATABASE = 1, HANDLE_VIEW, HANDLE_RECORD, HANDLE_SESSION };

typedef struct {
    LibmsiDatabase *db;
    char *path;
    gboolean commit_on_close;
} Database;

typedef struct {
    LibmsiQuery *query;
    char **types;
    guint columns;
} View;

typedef struct {
    int kind;
    void *object;
} Handle;

static GMutex handles_lock;
static GArray *handles;

static MSIHANDLE new_handle(int kind, void *object)
{
    Handle handle = { kind, object };
    guint i;
    g_mutex_lock(&handles_lock);
    if (!handles)
        handles = g_array_new(FALSE, TRUE, sizeof(Handle));
    for (i = 0; i < handles->len && g_array_index(handles, Handle, i).kind; i++)
        ;
    if (i == handles->len)
        g_array_append_val(handles, handle);
    else
        g_array_index(handles, Handle, i) = handle;
    g_mutex_unlock(&handles_lock);
    return (MSIHANDLE)(i + 1);
}

static void *get_handle(MSIHANDLE h, int kind)
{
    void *object = NULL;
    g_mutex_lock(&handles_lock);
    if (handles && h > 0 && (guint)h <= handles->len && g_array_index(handles, Handle, h - 1).kind == kind)
        object = g_array_index(handles, Handle, h - 1).object;
    g_mutex_unlock(&handles_lock);
    return object;
}

static Record *record_new(guint count)
{
    Record *record = g_new0(Record, 1);
    record->count = count;
    record->fields = g_new0(Field, count + 1);
    return record;
}

static void field_clear(Field *field)
{
    g_free(field->string);
    g_free(field->data);
    memset(field, 0, sizeof *field);
}

static void record_free(Record *record)
{
    for (guint i = 0; i <= record->count; i++)
        field_clear(&record->fields[i]);
    g_free(record->fields);
    g_free(record);
}

static Field *record_field(MSIHANDLE h, UINT field)
{
    Record *record = get_handle(h, HANDLE_RECORD);
    return record && field <= record->count ? &record->fields[field] : NULL;
}

/* The field's text: a string as it is, an integer in decimal, otherwise empty. */
static char *field_text(const Field *field)
{
    if (field->type == FIELD_STRING)
        return g_strdup(field->string);
    if (field->type == FIELD_INT)
        return g_strdup_printf("%d", field->integer);
    return g_strdup("");
}

static void set_field_string(Field *field, const char *value)
{
    field_clear(field);
    if (value && *value) {
        field->type = FIELD_STRING;
        field->string = g_strdup(value);
    }
}

/* ---- strings ---------------------------------------------------------------------------- */

static char *to_utf8(const WCHAR *value)
{
    return value ? g_utf16_to_utf8(value, -1, NULL, NULL, NULL) : NULL;
}

/* Copies a value out the way msi.dll does: *cch in characters, ERROR_MORE_DATA with the needed
 * length (without the terminator) when the buffer is too small. Takes the value. */
static UINT copy_out(char *value, WCHAR *buffer, UINT *cch)
{
    glong length = 0;
    WCHAR *wide = g_utf8_to_utf16(value ? value : "", -1, NULL, &length, NULL);
    UINT result = ERROR_SUCCESS;
    g_free(value);
    if (!cch) {
        g_free(wide);
        return buffer ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
    }
    if (buffer) {
        if (*cch <= (UINT)length) {
            if (*cch > 0) {
                memcpy(buffer, wide, (*cch - 1) * sizeof(WCHAR));
                buffer[*cch - 1] = 0;
            }
            result = ERROR_MORE_DATA;
        } else {
            memcpy(buffer, wide, (length + 1) * sizeof(WCHAR));
        }
    }
    *cch = (UINT)length;
    g_free(wide);
    return result;
}

/* ---- errors ----------------------------------------------------------------------------- */

static UINT error_code(GError *error, UINT fallback)
{
    static const UINT codes[] = {
        [LIBMSI_RESULT_SUCCESS] = ERROR_SUCCESS,
        [LIBMSI_RESULT_ACCESS_DENIED] = 5,
        [LIBMSI_RESULT_INVALID_HANDLE] = ERROR_INVALID_HANDLE,
        [LIBMSI_RESULT_NOT_ENOUGH_MEMORY] = 8,
        [LIBMSI_RESULT_INVALID_DATA] = 13,
        [LIBMSI_RESULT_OUTOFMEMORY] = 14,
        [LIBMSI_RESULT_INVALID_PARAMETER] = ERROR_INVALID_PARAMETER,
        [LIBMSI_RESULT_OPEN_FAILED] = ERROR_OPEN_FAILED,
        [LIBMSI_RESULT_CALL_NOT_IMPLEMENTED] = 120,
        [LIBMSI_RESULT_MORE_DATA] = ERROR_MORE_DATA,
        [LIBMSI_RESULT_NOT_FOUND] = 1168,
        [LIBMSI_RESULT_CONTINUE] = 1246,
        [LIBMSI_RESULT_UNKNOWN_PROPERTY] = ERROR_UNKNOWN_PROPERTY,
        [LIBMSI_RESULT_BAD_QUERY_SYNTAX] = ERROR_BAD_QUERY_SYNTAX,
        [LIBMSI_RESULT_INVALID_FIELD] = ERROR_INVALID_FIELD,
        [LIBMSI_RESULT_FUNCTION_FAILED] = ERROR_FUNCTION_FAILED,
        [LIBMSI_RESULT_INVALID_TABLE] = ERROR_INVALID_TABLE,
        [LIBMSI_RESULT_DATATYPE_MISMATCH] = ERROR_DATATYPE_MISMATCH,
        [LIBMSI_RESULT_INVALID_DATATYPE] = ERROR_INVALID_DATATYPE,
    };
    UINT code = fallback;
    if (error) {
        if (error->domain == LIBMSI_RESULT_ERROR && error->code >= 0 && (gsize)error->code < G_N_ELEMENTS(codes) && codes[error->code])
            code = codes[error->code];
        g_error_free(error);
    }
    return code;
}

/* No extended error information is kept: DTF then reports the return code alone. */
MSIHANDLE MsiGetLastErrorRecord(void)
{
    return 0;
}

/* kernel32's FormatMessageW, for the system text of the codes above (DTF's error path). */
UINT FormatMessageW(UINT flags, void *source, UINT id, UINT language, WCHAR *buffer, UINT size, void *arguments)
{
    static const struct { UINT id; const char *text; } messages[] = {
        { ERROR_INVALID_HANDLE, "The handle is invalid." },
        { ERROR_INVALID_PARAMETER, "The parameter is incorrect." },
        { ERROR_OPEN_FAILED, "The system cannot open the device or file specified." },
        { ERROR_MORE_DATA, "More data is available." },
        { ERROR_NO_MORE_ITEMS, "No more data is available." },
        { ERROR_UNKNOWN_PROPERTY, "Unknown property." },
        { ERROR_BAD_QUERY_SYNTAX, "SQL query syntax invalid or unsupported." },
        { ERROR_INVALID_FIELD, "The record field does not exist." },
        { ERROR_FUNCTION_FAILED, "Function failed during execution." },
        { ERROR_INVALID_TABLE, "Invalid or unknown table specified." },
        { ERROR_DATATYPE_MISMATCH, "The data supplied is of the wrong type." },
        { ERROR_INVALID_DATATYPE, "The specified data type is invalid." },
    };
    for (gsize i = 0; i < G_N_ELEMENTS(messages); i++) {
        if (messages[i].id == id) {
            UINT cch = size;
            return copy_out(g_strdup(messages[i].text), buffer, &cch) == ERROR_SUCCESS ? cch : 0;
        }
    }
    return 0;
}

/* ---- databases -------------------------------------------------------------------------- */

/* persist is a predefined mode (read-only 0, transact 1, direct 2, create 3, create direct 4)
 * or the path of the database to write to. */
UINT MsiOpenDatabaseW(const WCHAR *path, intptr_t persist, MSIHANDLE *h)
{
    GError *error = NULL;
    char *utf8 = to_utf8(path), *output = NULL;
    guint flags;
    LibmsiDatabase *db;
    Database *database;
    if (!utf8 || !h) {
        g_free(utf8);
        return ERROR_INVALID_PARAMETER;
    }
    switch ((uintptr_t)persist) {
    case 0: flags = LIBMSI_DB_FLAGS_READONLY; break;
    case 1: flags = LIBMSI_DB_FLAGS_TRANSACT; break;
    case 2: flags = 0; break;
    case 3: flags = LIBMSI_DB_FLAGS_CREATE | LIBMSI_DB_FLAGS_TRANSACT; break;
    case 4: flags = LIBMSI_DB_FLAGS_CREATE; break;
    default: flags = LIBMSI_DB_FLAGS_TRANSACT; output = to_utf8((const WCHAR *)persist); break;
    }
    if (!(flags & LIBMSI_DB_FLAGS_CREATE) && !g_file_test(utf8, G_FILE_TEST_IS_REGULAR)) {
        g_free(utf8);
        g_free(output);
        return ERROR_OPEN_FAILED;
    }
    db = libmsi_database_new(utf8, flags, output, &error);
    g_free(output);
    if (!db) {
        g_free(utf8);
        return error_code(error, ERROR_OPEN_FAILED);
    }
    database = g_new0(Database, 1);
    database->db = db;
    database->path = utf8;
    database->commit_on_close = !(flags & (LIBMSI_DB_FLAGS_READONLY | LIBMSI_DB_FLAGS_TRANSACT));
    *h = new_handle(HANDLE_DATABASE, database);
    return ERROR_SUCCESS;
}

UINT MsiDatabaseCommit(MSIHANDLE h)
{
    GError *error = NULL;
    Database *database = get_handle(h, HANDLE_DATABASE);
    if (!database)
        return ERROR_INVALID_HANDLE;
    return libmsi_database_commit(database->db, &error) ? ERROR_SUCCESS : error_code(error, ERROR_FUNCTION_FAILED);
}

UINT MsiDatabaseOpenViewW(MSIHANDLE h, const WCHAR *query, MSIHANDLE *hView)
{
    GError *error = NULL;
    Database *database = get_handle(h, HANDLE_DATABASE);
    char *sql = to_utf8(query);
    LibmsiQuery *q;
    View *view;
    if (!database) {
        g_free(sql);
        return ERROR_INVALID_HANDLE;
    }
    if (!sql || !hView) {
        g_free(sql);
        return ERROR_INVALID_PARAMETER;
    }
    q = libmsi_query_new(database->db, sql, &error);
    g_free(sql);
    if (!q)
        return error_code(error, ERROR_BAD_QUERY_SYNTAX);
    view = g_new0(View, 1);
    view->query = q;
    *hView = new_handle(HANDLE_VIEW, view);
    return ERROR_SUCCESS;
}

/* MSICONDITION: FALSE 0, TRUE 1, NONE 2 (no such table), ERROR 3. */
int MsiDatabaseIsTablePersistentW(MSIHANDLE h, const WCHAR *table)
{
    GError *error = NULL;
    Database *database = get_handle(h, HANDLE_DATABASE);
    char *name = to_utf8(table);
    gboolean persistent;
    if (!database || !name) {
        g_free(name);
        return 3;
    }
    persistent = libmsi_database_is_table_persistent(database->db, name, &error);
    g_free(name);
    if (error) {
        g_error_free(error);
        return 2;
    }
    return persistent ? 1 : 0;
}

static MSIHANDLE record_from_libmsi(LibmsiRecord *source, char **types, gboolean with_field0);

UINT MsiDatabaseGetPrimaryKeysW(MSIHANDLE h, const WCHAR *table, MSIHANDLE *hRecord)
{
    GError *error = NULL;
    Database *database = get_handle(h, HANDLE_DATABASE);
    char *name = to_utf8(table);
    LibmsiRecord *keys;
    if (!database) {
        g_free(name);
        return ERROR_INVALID_HANDLE;
    }
    keys = name ? libmsi_database_get_primary_keys(database->db, name, &error) : NULL;
    g_free(name);
    if (!keys)
        return error_code(error, ERROR_INVALID_TABLE);
    *hRecord = record_from_libmsi(keys, NULL, TRUE);
    g_object_unref(keys);
    return ERROR_SUCCESS;
}

/* ---- views ------------------------------------------------------------------------------ */

static gboolean is_integer_type(const char *type)
{
    return type && (type[0] == 'i' || type[0] == 'I' || type[0] == 'j' || type[0] == 'J');
}

static gboolean is_stream_type(const char *type)
{
    return type && (type[0] == 'v' || type[0] == 'V' || type[0] == 'o' || type[0] == 'O');
}

/* Copies a libmsi record; with column types, integers and streams keep their kind, otherwise
 * every field is text. */
static MSIHANDLE record_from_libmsi(LibmsiRecord *source, char **types, gboolean with_field0)
{
    guint count = libmsi_record_get_field_count(source);
    Record *record = record_new(count);
    for (guint i = with_field0 ? 0 : 1; i <= count; i++) {
        Field *field = &record->fields[i];
        const char *type = types && i > 0 ? types[i] : NULL;
        if (libmsi_record_is_null(source, i))
            continue;
        if (is_integer_type(type)) {
            field->type = FIELD_INT;
            field->integer = libmsi_record_get_int(source, i);
        } else if (is_stream_type(type)) {
            GInputStream *stream = libmsi_record_get_stream(source, i);
            GByteArray *bytes = g_byte_array_new();
            guint8 chunk[65536];
            gssize read;
            while (stream && (read = g_input_stream_read(stream, chunk, sizeof chunk, NULL, NULL)) > 0)
                g_byte_array_append(bytes, chunk, read);
            if (stream)
                g_object_unref(stream);
            field->type = FIELD_STREAM;
            field->size = bytes->len;
            field->data = g_byte_array_free(bytes, FALSE);
        } else {
            char *text = libmsi_record_get_string(source, i);
            set_field_string(field, text);
            g_free(text);
        }
    }
    return new_handle(HANDLE_RECORD, record);
}

static LibmsiRecord *record_to_libmsi(Record *record)
{
    LibmsiRecord *target = libmsi_record_new(record->count);
    for (guint i = 1; i <= record->count; i++) {
        Field *field = &record->fields[i];
        if (field->type == FIELD_INT) {
            libmsi_record_set_int(target, i, field->integer);
        } else if (field->type == FIELD_STRING) {
            libmsi_record_set_string(target, i, field->string);
        } else if (field->type == FIELD_STREAM) {
            GInputStream *stream = g_memory_input_stream_new_from_data(g_memdup2(field->data, field->size), field->size, g_free);
            libmsi_record_set_stream(target, i, stream, field->size, NULL, NULL);
            g_object_unref(stream);
        }
    }
    return target;
}

UINT MsiViewExecute(MSIHANDLE hView, MSIHANDLE hRecord)
{
    GError *error = NULL;
    View *view = get_handle(hView, HANDLE_VIEW);
    Record *parameters = hRecord ? get_handle(hRecord, HANDLE_RECORD) : NULL;
    LibmsiRecord *target = parameters ? record_to_libmsi(parameters) : NULL;
    gboolean done;
    if (!view || (hRecord && !parameters)) {
        if (target)
            g_object_unref(target);
        return ERROR_INVALID_HANDLE;
    }
    done = libmsi_query_execute(view->query, target, &error);
    if (target)
        g_object_unref(target);
    return done ? ERROR_SUCCESS : error_code(error, ERROR_FUNCTION_FAILED);
}

UINT MsiViewFetch(MSIHANDLE hView, MSIHANDLE *hRecord)
{
    GError *error = NULL;
    View *view = get_handle(hView, HANDLE_VIEW);
    LibmsiRecord *row;
    if (!view)
        return ERROR_INVALID_HANDLE;
    if (!view->types) {
        /* The column types, read once the view has run, give each fetched field its kind. */
        LibmsiRecord *types = libmsi_query_get_column_info(view->query, LIBMSI_COL_INFO_TYPES, &error);
        if (!types)
            return error_code(error, ERROR_FUNCTION_FAILED);
        view->columns = libmsi_record_get_field_count(types);
        view->types = g_new0(char *, view->columns + 2);
        view->types[0] = g_strdup("");
        for (guint i = 1; i <= view->columns; i++)
            view->types[i] = libmsi_record_get_string(types, i);
        g_object_unref(types);
    }
    row = libmsi_query_fetch(view->query, &error);
    if (!row) {
        return error ? error_code(error, ERROR_FUNCTION_FAILED) : ERROR_NO_MORE_ITEMS;
    }
    *hRecord = record_from_libmsi(row, view->types, FALSE);
    g_object_unref(row);
    return ERROR_SUCCESS;
}

UINT MsiViewClose(MSIHANDLE hView)
{
    View *view = get_handle(hView, HANDLE_VIEW);
    if (!view)
        return ERROR_INVALID_HANDLE;
    libmsi_query_close(view->query, NULL);
    return ERROR_SUCCESS;
}

UINT MsiViewGetColumnInfo(MSIHANDLE hView, UINT info, MSIHANDLE *hRecord)
{
    GError *error = NULL;
    View *view = get_handle(hView, HANDLE_VIEW);
    LibmsiRecord *columns;
    if (!view)
        return ERROR_INVALID_HANDLE;
    if (info > 1)
        return ERROR_INVALID_PARAMETER;
    columns = libmsi_query_get_column_info(view->query, info, &error);
    if (!columns)
        return error_code(error, ERROR_FUNCTION_FAILED);
    *hRecord = record_from_libmsi(columns, NULL, FALSE);
    g_object_unref(columns);
    return ERROR_SUCCESS;
}

/* ---- records ---------------------------------------------------------------------------- */

MSIHANDLE MsiCreateRecord(UINT count)
{
    return count > 65535 ? 0 : new_handle(HANDLE_RECORD, record_new(count));
}

UINT MsiRecordGetFieldCount(MSIHANDLE h)
{
    Record *record = get_handle(h, HANDLE_RECORD);
    return record ? record->count : (UINT)-1;
}

int MsiRecordIsNull(MSIHANDLE h, UINT field)
{
    Field *f = record_field(h, field);
    return !f || f->type == FIELD_NULL;
}

int MsiRecordGetInteger(MSIHANDLE h, UINT field)
{
    Field *f = record_field(h, field);
    char *end;
    long value;
    if (!f)
        return MSI_NULL_INTEGER;
    if (f->type == FIELD_INT)
        return f->integer;
    if (f->type == FIELD_STRING) {
        value = strtol(f->string, &end, 10);
        if (*end == 0 && end != f->string)
            return (int)value;
    }
    return MSI_NULL_INTEGER;
}

UINT MsiRecordSetInteger(MSIHANDLE h, UINT field, int value)
{
    Field *f = record_field(h, field);
    if (!f)
        return get_handle(h, HANDLE_RECORD) ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
    field_clear(f);
    if (value != MSI_NULL_INTEGER) {
        f->type = FIELD_INT;
        f->integer = value;
    }
    return ERROR_SUCCESS;
}

UINT MsiRecordGetStringW(MSIHANDLE h, UINT field, WCHAR *buffer, UINT *cch)
{
    Field *f = record_field(h, field);
    if (!get_handle(h, HANDLE_RECORD))
        return ERROR_INVALID_HANDLE;
    if (!f)
        return copy_out(NULL, buffer, cch);
    if (f->type == FIELD_STREAM)
        return ERROR_INVALID_DATATYPE;
    return copy_out(field_text(f), buffer, cch);
}

UINT MsiRecordSetStringW(MSIHANDLE h, UINT field, const WCHAR *value)
{
    Field *f = record_field(h, field);
    char *utf8;
    if (!f)
        return get_handle(h, HANDLE_RECORD) ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
    utf8 = to_utf8(value);
    set_field_string(f, utf8);
    g_free(utf8);
    return ERROR_SUCCESS;
}

/* Integers count 4 bytes, strings their characters, streams their bytes. */
UINT MsiRecordDataSize(MSIHANDLE h, UINT field)
{
    Field *f = record_field(h, field);
    glong length = 0;
    if (!f)
        return 0;
    switch (f->type) {
    case FIELD_INT: return sizeof(gint32);
    case FIELD_STREAM: return (UINT)f->size;
    case FIELD_STRING: g_free(g_utf8_to_utf16(f->string, -1, NULL, &length, NULL)); return (UINT)length;
    default: return 0;
    }
}

UINT MsiRecordReadStream(MSIHANDLE h, UINT field, char *buffer, UINT *cb)
{
    Field *f = record_field(h, field);
    gsize count;
    if (!get_handle(h, HANDLE_RECORD))
        return ERROR_INVALID_HANDLE;
    if (!cb)
        return ERROR_INVALID_PARAMETER;
    if (!f || f->type == FIELD_NULL) {
        *cb = 0;
        return ERROR_SUCCESS;
    }
    if (f->type != FIELD_STREAM)
        return ERROR_INVALID_DATATYPE;
    if (!buffer) {
        *cb = (UINT)(f->size - f->position);
        return ERROR_SUCCESS;
    }
    count = MIN((gsize)*cb, f->size - f->position);
    memcpy(buffer, f->data + f->position, count);
    f->position += count;
    *cb = (UINT)count;
    return ERROR_SUCCESS;
}

/* A file's contents become the field's stream; no path rewinds the stream already there. */
UINT MsiRecordSetStreamW(MSIHANDLE h, UINT field, const WCHAR *path)
{
    Field *f = record_field(h, field);
    char *utf8;
    gchar *data = NULL;
    gsize size = 0;
    if (!f || field == 0)
        return get_handle(h, HANDLE_RECORD) ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
    if (!path) {
        if (f->type != FIELD_STREAM)
            return ERROR_INVALID_PARAMETER;
        f->position = 0;
        return ERROR_SUCCESS;
    }
    utf8 = to_utf8(path);
    if (!g_file_get_contents(utf8, &data, &size, NULL)) {
        g_free(utf8);
        return ERROR_OPEN_FAILED;
    }
    g_free(utf8);
    field_clear(f);
    f->type = FIELD_STREAM;
    f->data = (guint8 *)data;
    f->size = size;
    return ERROR_SUCCESS;
}

UINT MsiRecordClearData(MSIHANDLE h)
{
    Record *record = get_handle(h, HANDLE_RECORD);
    if (!record)
        return ERROR_INVALID_HANDLE;
    for (guint i = 0; i <= record->count; i++)
        field_clear(&record->fields[i]);
    return ERROR_SUCCESS;
}

/* ---- formatting ------------------------------------------------------------------------- */

/* Resolves the text inside [ ] that is not a field number; NULL leaves it as written. */
typedef char *(*Resolver)(void *context, const char *name);

static char *format_template(Record *record, Resolver resolve, void *context)
{
    GString *out = g_string_new(NULL);
    const char *p;
    if (record->fields[0].type != FIELD_STRING) {
        /* No template: each field as "n: value ". */
        for (guint i = 1; i <= record->count; i++) {
            char *text = field_text(&record->fields[i]);
            g_string_append_printf(out, "%u: %s ", i, text);
            g_free(text);
        }
        return g_string_free(out, FALSE);
    }
    for (p = record->fields[0].string; *p; p++) {
        const char *close = *p == '[' ? strchr(p + 1, ']') : NULL;
        char *name, *value = NULL, *end;
        long number;
        if (!close) {
            g_string_append_c(out, *p);
            continue;
        }
        name = g_strndup(p + 1, close - p - 1);
        number = strtol(name, &end, 10);
        if (*name && *end == 0 && number >= 0) {
            value = (guint)number <= record->count ? field_text(&record->fields[number]) : g_strdup("");
        } else if (resolve) {
            value = resolve(context, name);
        }
        if (value) {
            g_string_append(out, value);
            g_free(value);
        } else {
            g_string_append_len(out, p, close - p + 1);
        }
        g_free(name);
        p = close;
    }
    return g_string_free(out, FALSE);
}

static char *session_resolve(void *session, const char *name);
static void *session_of(MSIHANDLE h);

UINT MsiFormatRecordW(MSIHANDLE hInstall, MSIHANDLE hRecord, WCHAR *buffer, UINT *cch)
{
    Record *record = get_handle(hRecord, HANDLE_RECORD);
    void *session = hInstall ? session_of(hInstall) : NULL;
    if (!record || (hInstall && !session))
        return ERROR_INVALID_HANDLE;
    return copy_out(format_template(record, session ? session_resolve : NULL, session), buffer, cch);
}

/* ---- sessions (see below) --------------------------------------------------------------- */

static void session_free(void *session);

UINT MsiCloseHandle(MSIHANDLE h)
{
    Handle handle = { 0, NULL };
    if (h == 0)
        return ERROR_SUCCESS;
    g_mutex_lock(&handles_lock);
    if (handles && h > 0 && (guint)h <= handles->len) {
        handle = g_array_index(handles, Handle, h - 1);
        g_array_index(handles, Handle, h - 1).kind = 0;
        g_array_index(handles, Handle, h - 1).object = NULL;
    }
    g_mutex_unlock(&handles_lock);
    switch (handle.kind) {
    case HANDLE_DATABASE: {
        Database *database = handle.object;
        if (database->commit_on_close)
            libmsi_database_commit(database->db, NULL);
        g_object_unref(database->db);
        g_free(database->path);
        g_free(database);
        return ERROR_SUCCESS;
    }
    case HANDLE_VIEW: {
        View *view = handle.object;
        g_object_unref(view->query);
        g_strfreev(view->types);
        g_free(view);
        return ERROR_SUCCESS;
    }
    case HANDLE_RECORD:
        record_free(handle.object);
        return ERROR_SUCCESS;
    case HANDLE_SESSION:
        session_free(handle.object);
        return ERROR_SUCCESS;
    default:
        return ERROR_INVALID_HANDLE;
    }
}

/* Sessions come in a later part; until then no handle is a session. */
static void *session_of(MSIHANDLE h) { return get_handle(h, HANDLE_SESSION); }
static char *session_resolve(void *session, const char *name) { return NULL; }
static void session_free(void *session) { }

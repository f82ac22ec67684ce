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

/* ---- sessions ---------------------------------------------------------------------------
 * A plain install session: the package's Property table loaded into a property set, the run
 * modes a host's part sets (Scheduled, Commit, Rollback to play a deferred, commit or rollback
 * action), conditions, formatting, messages written to a log (the file MSI_STANDIN_LOG names,
 * else stderr), directory target paths and component states. Nothing is installed. */

typedef struct {
    LibmsiDatabase *db;
    GHashTable *properties;
    GHashTable *target_paths;
    GHashTable *requests;
    guint32 modes;
} Session;

static void *session_of(MSIHANDLE h) { return get_handle(h, HANDLE_SESSION); }

static void session_free(void *object)
{
    Session *session = object;
    g_object_unref(session->db);
    g_hash_table_destroy(session->properties);
    g_hash_table_destroy(session->target_paths);
    g_hash_table_destroy(session->requests);
    g_free(session);
}

static const char *property(Session *session, const char *name)
{
    const char *value = g_hash_table_lookup(session->properties, name);
    return value ? value : "";
}

/* The first column of each row of a one-parameter query. */
static char *query_value(Session *session, const char *sql, const char *parameter, guint column)
{
    LibmsiQuery *query = libmsi_query_new(session->db, sql, NULL);
    LibmsiRecord *parameters = libmsi_record_new(1), *row = NULL;
    char *value = NULL;
    libmsi_record_set_string(parameters, 1, parameter);
    if (query && libmsi_query_execute(query, parameters, NULL) && (row = libmsi_query_fetch(query, NULL)))
        value = libmsi_record_is_null(row, column) ? NULL : libmsi_record_get_string(row, column);
    if (row)
        g_object_unref(row);
    if (query)
        g_object_unref(query);
    g_object_unref(parameters);
    return value;
}

/* The target name of a DefaultDir: "target:source" keeps the target, "short|long" the long name. */
static char *default_dir_name(const char *default_dir)
{
    char **parts = g_strsplit(default_dir, ":", 2);
    const char *bar = strchr(parts[0], '|');
    char *name = g_strdup(bar ? bar + 1 : parts[0]);
    g_strfreev(parts);
    return name;
}

/* A directory's target path, with a trailing separator: a property of its name wins; TARGETDIR
 * is otherwise a folder under the temp folder; a child adds its DefaultDir name to its parent's. */
static char *target_path(Session *session, const char *directory, int depth)
{
    const char *set = g_hash_table_lookup(session->target_paths, directory);
    const char *named = g_hash_table_lookup(session->properties, directory);
    char *parent, *default_dir, *name, *path;
    if (set)
        return g_strdup(set);
    if (named && *named)
        return g_str_has_suffix(named, G_DIR_SEPARATOR_S) ? g_strdup(named) : g_strconcat(named, G_DIR_SEPARATOR_S, NULL);
    if (depth > 64)
        return NULL;
    default_dir = query_value(session, "SELECT `DefaultDir`, `Directory_Parent` FROM `Directory` WHERE `Directory` = ?", directory, 1);
    parent = query_value(session, "SELECT `Directory_Parent` FROM `Directory` WHERE `Directory` = ?", directory, 1);
    if (!default_dir) {
        g_free(parent);
        return NULL;
    }
    if (!parent || !*parent || strcmp(parent, directory) == 0) {
        path = g_build_filename(g_get_tmp_dir(), "TARGETDIR", G_DIR_SEPARATOR_S, NULL);
    } else {
        char *base = target_path(session, parent, depth + 1);
        name = default_dir_name(default_dir);
        path = !base ? NULL : strcmp(name, ".") == 0 ? g_strdup(base) : g_build_filename(base, name, G_DIR_SEPARATOR_S, NULL);
        g_free(name);
        g_free(base);
    }
    g_free(parent);
    g_free(default_dir);
    return path;
}

/* [#FileKey] and [!FileKey]: the file's target path. */
static char *file_path(Session *session, const char *file)
{
    char *component = query_value(session, "SELECT `Component_` FROM `File` WHERE `File` = ?", file, 1);
    char *file_name = query_value(session, "SELECT `FileName` FROM `File` WHERE `File` = ?", file, 1);
    char *directory = component ? query_value(session, "SELECT `Directory_` FROM `Component` WHERE `Component` = ?", component, 1) : NULL;
    char *base = directory ? target_path(session, directory, 0) : NULL;
    char *name = file_name ? default_dir_name(file_name) : NULL;
    char *path = base && name ? g_build_filename(base, name, NULL) : g_strdup("");
    g_free(component);
    g_free(file_name);
    g_free(directory);
    g_free(base);
    g_free(name);
    return path;
}

static char *session_resolve(void *object, const char *name)
{
    Session *session = object;
    if (name[0] == '#' || name[0] == '!')
        return file_path(session, name + 1);
    if (name[0] == '\\' && name[1])
        return g_strndup(name + 1, 1);
    if (name[0] == '%')
        return g_strdup(g_getenv(name + 1) ? g_getenv(name + 1) : "");
    return g_strdup(property(session, name));
}

static void load_properties(Session *session)
{
    LibmsiQuery *query = libmsi_query_new(session->db, "SELECT `Property`, `Value` FROM `Property`", NULL);
    LibmsiRecord *row;
    if (!query)
        return;
    if (libmsi_query_execute(query, NULL, NULL)) {
        while ((row = libmsi_query_fetch(query, NULL))) {
            g_hash_table_insert(session->properties, libmsi_record_get_string(row, 1), libmsi_record_get_string(row, 2));
            g_object_unref(row);
        }
    }
    g_object_unref(query);
}

/* The package is a path, or "#n" for an open database handle. */
UINT MsiOpenPackageExW(const WCHAR *package, UINT options, MSIHANDLE *h)
{
    GError *error = NULL;
    char *path = to_utf8(package);
    Session *session;
    LibmsiDatabase *db;
    if (!path || !h) {
        g_free(path);
        return ERROR_INVALID_PARAMETER;
    }
    if (path[0] == '#') {
        Database *database = get_handle(atoi(path + 1), HANDLE_DATABASE);
        if (!database) {
            g_free(path);
            return ERROR_INVALID_HANDLE;
        }
        db = g_object_ref(database->db);
        g_free(path);
        path = g_strdup(database->path);
    } else {
        if (!g_file_test(path, G_FILE_TEST_IS_REGULAR)) {
            g_free(path);
            return 1619; /* ERROR_INSTALL_PACKAGE_OPEN_FAILED */
        }
        db = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, &error);
        if (!db) {
            g_free(path);
            return error_code(error, 1619);
        }
    }
    session = g_new0(Session, 1);
    session->db = db;
    session->properties = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, g_free);
    session->target_paths = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, g_free);
    session->requests = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, NULL);
    load_properties(session);
    g_hash_table_insert(session->properties, g_strdup("OriginalDatabase"), g_strdup(path));
    g_hash_table_insert(session->properties, g_strdup("DATABASE"), path);
    *h = new_handle(HANDLE_SESSION, session);
    return ERROR_SUCCESS;
}

UINT MsiOpenPackageW(const WCHAR *package, MSIHANDLE *h)
{
    return MsiOpenPackageExW(package, 0, h);
}

MSIHANDLE MsiGetActiveDatabase(MSIHANDLE hInstall)
{
    Session *session = session_of(hInstall);
    Database *database;
    if (!session)
        return 0;
    database = g_new0(Database, 1);
    database->db = g_object_ref(session->db);
    database->path = g_strdup(property(session, "DATABASE"));
    return new_handle(HANDLE_DATABASE, database);
}

UINT MsiGetPropertyW(MSIHANDLE hInstall, const WCHAR *name, WCHAR *buffer, UINT *cch)
{
    Session *session = session_of(hInstall);
    char *key = to_utf8(name);
    UINT result;
    if (!session) {
        g_free(key);
        return ERROR_INVALID_HANDLE;
    }
    result = copy_out(g_strdup(key ? property(session, key) : ""), buffer, cch);
    g_free(key);
    return result;
}

/* An empty value removes the property. */
UINT MsiSetPropertyW(MSIHANDLE hInstall, const WCHAR *name, const WCHAR *value)
{
    Session *session = session_of(hInstall);
    char *key = to_utf8(name), *text = to_utf8(value);
    if (!session || !key || !*key) {
        g_free(key);
        g_free(text);
        return session ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
    }
    if (text && *text) {
        g_hash_table_insert(session->properties, key, text);
    } else {
        g_hash_table_remove(session->properties, key);
        g_free(key);
        g_free(text);
    }
    return ERROR_SUCCESS;
}

int MsiGetMode(MSIHANDLE hInstall, UINT mode)
{
    Session *session = session_of(hInstall);
    return session && mode < 32 && (session->modes & (1u << mode));
}

/* Unlike Windows Installer, any mode can be set: the host's part plays deferred actions so. */
UINT MsiSetMode(MSIHANDLE hInstall, UINT mode, int state)
{
    Session *session = session_of(hInstall);
    if (!session)
        return ERROR_INVALID_HANDLE;
    if (mode >= 32)
        return ERROR_INVALID_PARAMETER;
    if (state)
        session->modes |= 1u << mode;
    else
        session->modes &= ~(1u << mode);
    return ERROR_SUCCESS;
}

/* ---- conditions ---------------------------------------------------------------------------
 * The condition forms the deployment code uses: property names (true when set), integers and
 * quoted strings, NOT, AND, OR, parentheses, and the comparisons = <> < > <= >=, each with a ~
 * in front for a case-insensitive comparison. */

typedef struct {
    Session *session;
    const char *p;
    gboolean error;
} Parser;

typedef struct {
    char *text;
    gboolean is_literal_string;
    gboolean is_integer_literal;
} Value;

static void skip_spaces(Parser *parser)
{
    while (*parser->p == ' ' || *parser->p == '\t')
        parser->p++;
}

static gboolean keyword(Parser *parser, const char *word)
{
    gsize length = strlen(word);
    skip_spaces(parser);
    if (g_ascii_strncasecmp(parser->p, word, length) == 0 && !g_ascii_isalnum(parser->p[length]) && parser->p[length] != '_' && parser->p[length] != '.') {
        parser->p += length;
        return TRUE;
    }
    return FALSE;
}

static gboolean parse_or(Parser *parser);

/* A property is true when set; an integer when not 0; a string when not empty. */
static gboolean value_truth(Value *value)
{
    return value->text && *value->text && !(value->is_integer_literal && atol(value->text) == 0);
}

static Value parse_value(Parser *parser)
{
    Value value = { NULL, FALSE, FALSE };
    const char *start;
    skip_spaces(parser);
    start = parser->p;
    if (*parser->p == '"') {
        const char *end = strchr(parser->p + 1, '"');
        if (!end) {
            parser->error = TRUE;
            return value;
        }
        value.text = g_strndup(parser->p + 1, end - parser->p - 1);
        value.is_literal_string = TRUE;
        parser->p = end + 1;
    } else if (*parser->p == '-' || g_ascii_isdigit(*parser->p)) {
        parser->p++;
        while (g_ascii_isdigit(*parser->p))
            parser->p++;
        value.text = g_strndup(start, parser->p - start);
        value.is_integer_literal = TRUE;
    } else if (g_ascii_isalpha(*parser->p) || *parser->p == '_' || *parser->p == '%') {
        gboolean environment = *parser->p == '%';
        char *name;
        if (environment)
            parser->p++;
        start = parser->p;
        while (g_ascii_isalnum(*parser->p) || *parser->p == '_' || *parser->p == '.')
            parser->p++;
        name = g_strndup(start, parser->p - start);
        value.text = g_strdup(environment ? (g_getenv(name) ? g_getenv(name) : "") : property(parser->session, name));
        g_free(name);
    } else {
        parser->error = TRUE;
    }
    return value;
}

static gboolean integer_of(const char *text, long *number)
{
    char *end;
    if (!text || !*text)
        return FALSE;
    *number = strtol(text, &end, 10);
    return *end == 0;
}

static gboolean parse_comparison(Parser *parser)
{
    static const char *operators[] = { "<>", "<=", ">=", "=", "<", ">" };
    Value left, right;
    gboolean insensitive = FALSE, result;
    const char *operator = NULL;
    long a, b;
    int order;
    skip_spaces(parser);
    if (*parser->p == '(') {
        parser->p++;
        result = parse_or(parser);
        skip_spaces(parser);
        if (*parser->p != ')')
            parser->error = TRUE;
        else
            parser->p++;
        return result;
    }
    left = parse_value(parser);
    skip_spaces(parser);
    if (*parser->p == '~') {
        insensitive = TRUE;
        parser->p++;
    }
    for (gsize i = 0; i < G_N_ELEMENTS(operators); i++) {
        if (strncmp(parser->p, operators[i], strlen(operators[i])) == 0) {
            operator = operators[i];
            parser->p += strlen(operator);
            break;
        }
    }
    if (!operator) {
        if (insensitive)
            parser->error = TRUE;
        result = value_truth(&left);
        g_free(left.text);
        return result;
    }
    right = parse_value(parser);
    if (!left.text || !right.text) {
        parser->error = TRUE;
        order = 0;
    } else if (!left.is_literal_string && !right.is_literal_string && integer_of(left.text, &a) && integer_of(right.text, &b)) {
        order = a < b ? -1 : a > b;
    } else {
        order = insensitive ? g_ascii_strcasecmp(left.text, right.text) : strcmp(left.text, right.text);
    }
    g_free(left.text);
    g_free(right.text);
    if (strcmp(operator, "=") == 0) return order == 0;
    if (strcmp(operator, "<>") == 0) return order != 0;
    if (strcmp(operator, "<") == 0) return order < 0;
    if (strcmp(operator, ">") == 0) return order > 0;
    if (strcmp(operator, "<=") == 0) return order <= 0;
    return order >= 0;
}

static gboolean parse_not(Parser *parser)
{
    if (keyword(parser, "NOT"))
        return !parse_not(parser);
    return parse_comparison(parser);
}

static gboolean parse_and(Parser *parser)
{
    gboolean result = parse_not(parser);
    while (keyword(parser, "AND")) {
        gboolean right = parse_not(parser);
        result = result && right;
    }
    return result;
}

static gboolean parse_or(Parser *parser)
{
    gboolean result = parse_and(parser);
    while (keyword(parser, "OR")) {
        gboolean right = parse_and(parser);
        result = result || right;
    }
    return result;
}

/* MSICONDITION: FALSE 0, TRUE 1, NONE 2 (empty condition), ERROR 3. */
int MsiEvaluateConditionW(MSIHANDLE hInstall, const WCHAR *condition)
{
    Session *session = session_of(hInstall);
    char *text = to_utf8(condition);
    Parser parser;
    gboolean result;
    if (!session || !text) {
        g_free(text);
        return 3;
    }
    parser.session = session;
    parser.p = text;
    parser.error = FALSE;
    skip_spaces(&parser);
    if (!*parser.p) {
        g_free(text);
        return 2;
    }
    result = parse_or(&parser);
    skip_spaces(&parser);
    if (*parser.p)
        parser.error = TRUE;
    g_free(text);
    return parser.error ? 3 : result ? 1 : 0;
}

/* ---- messages, target paths, component states --------------------------------------------- */

int MsiProcessMessage(MSIHANDLE hInstall, UINT type, MSIHANDLE hRecord)
{
    static const char *names[] = { "FatalExit", "Error", "Warning", "User", "Info", "FilesInUse", "ResolveSource",
                                   "OutOfDiskSpace", "ActionStart", "ActionData", "Progress", "CommonData" };
    Session *session = session_of(hInstall);
    Record *record = get_handle(hRecord, HANDLE_RECORD);
    UINT kind = type >> 24;
    const char *path = g_getenv("MSI_STANDIN_LOG");
    FILE *log;
    char *text;
    if (!session || !record)
        return -1;
    text = format_template(record, session_resolve, session);
    log = path && *path ? fopen(path, "a") : stderr;
    if (log) {
        fprintf(log, "%s: %s\n", kind < G_N_ELEMENTS(names) ? names[kind] : "Message", text);
        if (log != stderr)
            fclose(log);
        else
            fflush(log);
    }
    g_free(text);
    return 1; /* IDOK */
}

UINT MsiGetTargetPathW(MSIHANDLE hInstall, const WCHAR *folder, WCHAR *buffer, UINT *cch)
{
    Session *session = session_of(hInstall);
    char *name = to_utf8(folder), *path;
    if (!session) {
        g_free(name);
        return ERROR_INVALID_HANDLE;
    }
    path = name ? target_path(session, name, 0) : NULL;
    g_free(name);
    return path ? copy_out(path, buffer, cch) : 1606; /* ERROR_INVALID_DIRECTORY */
}

UINT MsiSetTargetPathW(MSIHANDLE hInstall, const WCHAR *folder, const WCHAR *path)
{
    Session *session = session_of(hInstall);
    char *name = to_utf8(folder), *value = to_utf8(path), *current;
    if (!session) {
        g_free(name);
        g_free(value);
        return ERROR_INVALID_HANDLE;
    }
    current = name ? target_path(session, name, 0) : NULL;
    if (!current || !value || !*value) {
        g_free(current);
        g_free(name);
        g_free(value);
        return current ? ERROR_INVALID_PARAMETER : 1606;
    }
    g_free(current);
    if (!g_str_has_suffix(value, G_DIR_SEPARATOR_S) && !g_str_has_suffix(value, "\\")) {
        char *with = g_strconcat(value, G_DIR_SEPARATOR_S, NULL);
        g_free(value);
        value = with;
    }
    g_hash_table_insert(session->target_paths, name, value);
    return ERROR_SUCCESS;
}

static gboolean component_exists(Session *session, const char *component)
{
    char *found = query_value(session, "SELECT `Component` FROM `Component` WHERE `Component` = ?", component, 1);
    g_free(found);
    return found != NULL;
}

/* Installed: Local (3) when the package counts as installed, else Absent (2). Action: what was
 * requested, else Unknown (-1). */
UINT MsiGetComponentStateW(MSIHANDLE hInstall, const WCHAR *component, int *installed, int *action)
{
    Session *session = session_of(hInstall);
    char *name = to_utf8(component);
    gpointer requested;
    if (!session) {
        g_free(name);
        return ERROR_INVALID_HANDLE;
    }
    if (!name || !component_exists(session, name)) {
        g_free(name);
        return 1607; /* ERROR_UNKNOWN_COMPONENT */
    }
    if (installed)
        *installed = *property(session, "Installed") ? 3 : 2;
    if (action)
        *action = g_hash_table_lookup_extended(session->requests, name, NULL, &requested) ? GPOINTER_TO_INT(requested) : -1;
    g_free(name);
    return ERROR_SUCCESS;
}

UINT MsiSetComponentStateW(MSIHANDLE hInstall, const WCHAR *component, int state)
{
    Session *session = session_of(hInstall);
    char *name = to_utf8(component);
    if (!session) {
        g_free(name);
        return ERROR_INVALID_HANDLE;
    }
    if (!name || !component_exists(session, name)) {
        g_free(name);
        return 1607;
    }
    g_hash_table_insert(session->requests, name, GINT_TO_POINTER(state));
    return ERROR_SUCCESS;
}

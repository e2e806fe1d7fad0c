/* Stand-in for Windows Installer's msi.dll: the functions that Nexpo (MsiFunctions) and Caltanex.Common
 * (NativeMsi) call, with the error codes that Windows gives. Databases are opened, queried, changed and
 * committed by Debian's libmsi. MsiProvideComponent reads the installed components from the text file that
 * the environment variable MSI_COMPONENTS names, a line each: product code, feature, component id and path,
 * separated by tabs. Strings come and go as UTF-16 (CharSet.Unicode). */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libmsi.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_OPEN_FAILED 110
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_FEATURE 1606
#define ERROR_UNKNOWN_COMPONENT 1607
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_FUNCTION_FAILED 1627
#define MSIMODIFY_ASSIGN 3

/* Windows' codes in the order of libmsi's LibmsiResultError */
static const uint32_t result_codes[] = { 0, 5, 6, 8, 13, 14, 87, 110, 120, 234, 1168, 1246, 1608, 1615, 1616, 1627, 1628, 1629, 1804 };

/* A handle is its index + 1: a database, a record, or a view with its database and the table it reads. */
static struct
{
	gpointer object;
	LibmsiDatabase *database;
	char *table;
} handles[256];

static uintptr_t new_handle(gpointer object, LibmsiDatabase *database, char *table)
{
	for (uintptr_t i = 0; i < G_N_ELEMENTS(handles); i++)
	{
		if (handles[i].object == NULL)
		{
			handles[i].object = object;
			handles[i].database = database;
			handles[i].table = table;
			return i + 1;
		}
	}
	g_object_unref(object);
	g_clear_object(&database);
	g_free(table);
	return 0;
}

static gpointer get(uintptr_t handle, GType type)
{
	if (handle == 0 || handle > G_N_ELEMENTS(handles) || !G_TYPE_CHECK_INSTANCE_TYPE(handles[handle - 1].object, type))
	{
		return NULL;
	}
	return handles[handle - 1].object;
}

static uint32_t result(gboolean ok, GError *error, uint32_t otherwise)
{
	uint32_t code = ERROR_SUCCESS;
	if (!ok)
	{
		code = error != NULL && error->domain == LIBMSI_RESULT_ERROR && error->code > 0 &&
			error->code < (gint)G_N_ELEMENTS(result_codes) ? result_codes[error->code] : otherwise;
	}
	g_clear_error(&error);
	return code;
}

static char *utf8(const gunichar2 *text)
{
	return g_utf16_to_utf8(text, -1, NULL, NULL, NULL);
}

uint32_t MsiOpenDatabase(const gunichar2 *databasePath, uintptr_t openMode, uintptr_t *database)
{
	/* 0: read only, 1: transact; a path to save to is not supported */
	if (openMode > 1)
	{
		return ERROR_INVALID_PARAMETER;
	}
	GError *error = NULL;
	char *path = utf8(databasePath);
	LibmsiDatabase *db = libmsi_database_new(path, openMode ? LIBMSI_DB_FLAGS_TRANSACT : LIBMSI_DB_FLAGS_READONLY, NULL, &error);
	g_free(path);
	if (db == NULL)
	{
		return result(FALSE, error, ERROR_OPEN_FAILED);
	}
	*database = new_handle(db, NULL, NULL);
	return ERROR_SUCCESS;
}

uint32_t MsiDatabaseOpenView(uintptr_t database, const gunichar2 *query, uintptr_t *view)
{
	LibmsiDatabase *db = get(database, LIBMSI_TYPE_DATABASE);
	if (db == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	GError *error = NULL;
	char *sql = utf8(query);
	LibmsiQuery *q = libmsi_query_new(db, sql, &error);
	char table[73] = "";
	const char *from = strcasestr(sql, " FROM ");
	if (from != NULL && sscanf(from + 6, " `%72[^`]", table) != 1)
	{
		sscanf(from + 6, " %72[A-Za-z0-9_.]", table);
	}
	g_free(sql);
	if (q == NULL)
	{
		return result(FALSE, error, ERROR_BAD_QUERY_SYNTAX);
	}
	*view = new_handle(q, g_object_ref(db), g_strdup(table));
	return ERROR_SUCCESS;
}

uint32_t MsiCloseHandle(uintptr_t handle)
{
	if (get(handle, G_TYPE_OBJECT) == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	g_object_unref(handles[handle - 1].object);
	g_clear_object(&handles[handle - 1].database);
	g_free(handles[handle - 1].table);
	memset(&handles[handle - 1], 0, sizeof handles[0]);
	return ERROR_SUCCESS;
}

uintptr_t MsiCreateRecord(uint32_t count)
{
	return new_handle(libmsi_record_new(count), NULL, NULL);
}

static uint32_t set_field(uintptr_t record, uint32_t field, const gunichar2 *value, gboolean (*set)(LibmsiRecord *, guint, const gchar *))
{
	LibmsiRecord *rec = get(record, LIBMSI_TYPE_RECORD);
	if (rec == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	char *text = utf8(value);
	gboolean ok = set(rec, field, text);
	g_free(text);
	return ok ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}

uint32_t MsiRecordSetString(uintptr_t record, uint32_t field, const gunichar2 *value)
{
	return set_field(record, field, value, libmsi_record_set_string);
}

uint32_t MsiRecordSetStream(uintptr_t record, uint32_t field, const gunichar2 *filePath)
{
	return set_field(record, field, filePath, libmsi_record_load_stream);
}

static gboolean run(LibmsiDatabase *db, const char *sql, LibmsiRecord *params, GError **error)
{
	LibmsiQuery *query = libmsi_query_new(db, sql, error);
	gboolean ok = query != NULL && libmsi_query_execute(query, params, error);
	g_clear_object(&query);
	return ok;
}

/* MSIMODIFY_ASSIGN: the row with the record's key goes, then the record is inserted into the view's columns. */
uint32_t MsiViewModify(uintptr_t view, int32_t modifyMode, uintptr_t record)
{
	LibmsiQuery *query = get(view, LIBMSI_TYPE_QUERY);
	LibmsiRecord *row = get(record, LIBMSI_TYPE_RECORD);
	if (query == NULL || row == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	if (modifyMode != MSIMODIFY_ASSIGN)
	{
		return ERROR_CALL_NOT_IMPLEMENTED;
	}
	LibmsiDatabase *db = handles[view - 1].database;
	const char *table = handles[view - 1].table;
	GError *error = NULL;
	LibmsiRecord *names = libmsi_query_get_column_info(query, LIBMSI_COL_INFO_NAMES, &error);
	LibmsiRecord *types = names ? libmsi_query_get_column_info(query, LIBMSI_COL_INFO_TYPES, &error) : NULL;
	LibmsiRecord *keys = types ? libmsi_database_get_primary_keys(db, table, &error) : NULL;
	gboolean ok = keys != NULL;
	if (ok)
	{
		guint columns = libmsi_record_get_field_count(names), keyCount = libmsi_record_get_field_count(keys);
		LibmsiRecord *key = libmsi_record_new(keyCount);
		GString *remove = g_string_new(NULL), *insert = g_string_new(NULL), *values = g_string_new(NULL);
		g_string_printf(insert, "INSERT INTO `%s` (", table);
		for (guint c = 1; c <= columns; c++)
		{
			char *name = libmsi_record_get_string(names, c);
			g_string_append_printf(insert, "%s`%s`", c > 1 ? ", " : "", name);
			g_string_append(values, c > 1 ? ", ?" : "?");
			g_free(name);
		}
		g_string_append_printf(insert, ") VALUES (%s)", values->str);
		g_string_printf(remove, "DELETE FROM `%s` WHERE", table);
		for (guint k = 1; k <= keyCount; k++)
		{
			char *keyName = libmsi_record_get_string(keys, k);
			for (guint c = 1; c <= columns; c++)
			{
				char *name = libmsi_record_get_string(names, c), *type = libmsi_record_get_string(types, c);
				if (strcmp(name, keyName) == 0 && g_ascii_tolower(type[0]) == 'i')
				{
					libmsi_record_set_int(key, k, libmsi_record_get_int(row, c));
				}
				else if (strcmp(name, keyName) == 0)
				{
					char *value = libmsi_record_get_string(row, c);
					libmsi_record_set_string(key, k, value);
					g_free(value);
				}
				g_free(name);
				g_free(type);
			}
			g_string_append_printf(remove, "%s `%s` = ?", k > 1 ? " AND" : "", keyName);
			g_free(keyName);
		}
		ok = run(db, remove->str, key, &error) && run(db, insert->str, row, &error);
		g_string_free(remove, TRUE);
		g_string_free(insert, TRUE);
		g_string_free(values, TRUE);
		g_object_unref(key);
	}
	g_clear_object(&names);
	g_clear_object(&types);
	g_clear_object(&keys);
	return result(ok, error, ERROR_FUNCTION_FAILED);
}

uint32_t MsiDatabaseCommit(uintptr_t database)
{
	LibmsiDatabase *db = get(database, LIBMSI_TYPE_DATABASE);
	if (db == NULL)
	{
		return ERROR_INVALID_HANDLE;
	}
	GError *error = NULL;
	return result(libmsi_database_commit(db, &error), error, ERROR_FUNCTION_FAILED);
}

/* The installed components come from the file that MSI_COMPONENTS names; without one, no product is installed. */
uint32_t MsiProvideComponent(const gunichar2 *product, const gunichar2 *feature, const gunichar2 *component,
	uint32_t installMode, gunichar2 *pathBuffer, uint32_t *pathLength)
{
	static const uint32_t missing[] = { ERROR_UNKNOWN_PRODUCT, ERROR_UNKNOWN_FEATURE, ERROR_UNKNOWN_COMPONENT };
	char *wanted[] = { utf8(product), utf8(feature), utf8(component) };
	const char *components = getenv("MSI_COMPONENTS");
	FILE *file = components != NULL ? fopen(components, "r") : NULL;
	char *line = NULL, *path = NULL;
	size_t size = 0;
	int known = 0;
	while (path == NULL && file != NULL && getline(&line, &size, file) > 0)
	{
		line[strcspn(line, "\r\n")] = '\0';
		char **fields = g_strsplit(line, "\t", 4);
		int matched = 0;
		while (g_strv_length(fields) == 4 && matched < 3 && strcmp(fields[matched], wanted[matched]) == 0)
		{
			matched++;
		}
		known = MAX(known, matched);
		if (matched == 3)
		{
			path = g_strdup(fields[3]);
		}
		g_strfreev(fields);
	}
	free(line);
	if (file != NULL)
	{
		fclose(file);
	}
	for (int i = 0; i < 3; i++)
	{
		g_free(wanted[i]);
	}
	if (path == NULL)
	{
		return missing[known];
	}
	glong length = 0;
	gunichar2 *text = g_utf8_to_utf16(path, -1, NULL, &length, NULL);
	uint32_t code = (glong)*pathLength > length ? ERROR_SUCCESS : ERROR_MORE_DATA;
	if (code == ERROR_SUCCESS)
	{
		memcpy(pathBuffer, text, (length + 1) * sizeof *text);
	}
	*pathLength = length;
	g_free(text);
	g_free(path);
	return code;
}

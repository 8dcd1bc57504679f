/*
 * Stand-in for the two INI functions of Windows' kernel32 that INI.cs imports,
 * built as libkernel32.so. The file is read and written by GLib's GKeyFile.
 */
#include <glib.h>
#include <string.h>

static GKeyFile *load(const char *file)
{
	GKeyFile *kf = g_key_file_new();

	g_key_file_load_from_file(kf, file, G_KEY_FILE_KEEP_COMMENTS, NULL);
	return kf;
}

/* A missing file, section or key gives the default; returns the characters copied. */
int GetPrivateProfileStringA(const char *section, const char *key, const char *def,
			     char *buf, int size, const char *file)
{
	GKeyFile *kf;
	gchar *value;

	if (size <= 0)
		return 0;
	kf = load(file);
	value = g_key_file_get_value(kf, section, key, NULL);
	g_strlcpy(buf, value ? value : (def ? def : ""), size);
	g_free(value);
	g_key_file_free(kf);
	return strlen(buf);
}

/* Writing creates the file or the section; returns nonzero on success. */
int WritePrivateProfileStringA(const char *section, const char *key, const char *value,
			       const char *file)
{
	GKeyFile *kf = load(file);
	gboolean ok;

	g_key_file_set_value(kf, section, key, value);
	ok = g_key_file_save_to_file(kf, file, NULL);
	g_key_file_free(kf);
	return ok;
}

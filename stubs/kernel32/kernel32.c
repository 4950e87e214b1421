/* Stand-in for the two INI functions of the Windows kernel32 library that htmlEdit calls
 * (GetPrivateProfileString, WritePrivateProfileString), for running under Mono off Windows.
 * Built by htmlEdit/htmlEdit.csproj into libkernel32.so beside htmlEdit.exe.
 * A path is used as given; only when no file has that name but one exists with the
 * backslashes read as folder separators is that one used. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <unistd.h>

static const char *resolve(const char *file, char *alt, size_t n)
{
	char *p;
	if (access(file, F_OK) == 0)
		return file;
	snprintf(alt, n, "%s", file);
	for (p = alt; *p; p++)
		if (*p == '\\')
			*p = '/';
	return access(alt, F_OK) == 0 ? alt : file;
}

/* Whole file as text, or NULL when it can't be read. */
static char *read_all(const char *path)
{
	FILE *f = fopen(path, "rb");
	char *text;
	long len;
	if (!f)
		return NULL;
	fseek(f, 0, SEEK_END);
	len = ftell(f);
	rewind(f);
	text = calloc(len + 1, 1);
	if (fread(text, 1, len, f) != (size_t)len)
		len = 0;
	text[len] = '\0';
	fclose(f);
	return text;
}

/* Cuts the leading and trailing blanks off [*start, end) in place. */
static size_t trim(const char **start, const char *end)
{
	while (*start < end && isspace((unsigned char)**start))
		(*start)++;
	while (end > *start && isspace((unsigned char)end[-1]))
		end--;
	return end - *start;
}

static int same_name(const char *a, size_t len, const char *name)
{
	return strlen(name) == len && strncasecmp(a, name, len) == 0;
}

/* A "[name]" line: sets *name and returns its length; -1 for any other line. */
static long section_of(const char *line, const char *end, const char **name)
{
	const char *close;
	trim(&line, end);
	if (line >= end || *line != '[' || !(close = memchr(line, ']', end - line)))
		return -1;
	*name = line + 1;
	return trim(name, close);
}

/* A "key=value" line: sets the key and value spans and returns 1; 0 for any other line. */
static int entry_of(const char *line, const char *end, const char **key, size_t *keylen, const char **val, size_t *vallen)
{
	const char *eq = memchr(line, '=', end - line);
	if (!eq)
		return 0;
	*key = line;
	*keylen = trim(key, eq);
	*val = eq + 1;
	*vallen = trim(val, end);
	return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *file)
{
	char alt[4096];
	char *text = read_all(resolve(file, alt, sizeof alt));
	const char *line, *end, *name, *k, *v, *found = def;
	size_t klen, vlen, len = strlen(def);
	int in_section = 0;
	long slen;

	for (line = text; line && *line; line = *end ? end + 1 : end) {
		end = line + strcspn(line, "\r\n");
		if ((slen = section_of(line, end, &name)) >= 0)
			in_section = same_name(name, slen, section);
		else if (in_section && entry_of(line, end, &k, &klen, &v, &vlen) && same_name(k, klen, key)) {
			found = v;
			len = vlen;
			break;
		}
	}
	if (size <= 0)
		len = 0;
	else if (len > (size_t)size - 1)
		len = size - 1;
	memcpy(buffer, found, len);
	if (size > 0)
		buffer[len] = '\0';
	free(text);
	return (int)len;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
	char alt[4096];
	const char *path = resolve(file, alt, sizeof alt);
	char *text = read_all(path), *out = NULL;
	const char *line, *end, *name, *k, *v;
	size_t klen, vlen, outlen = 0;
	int in_section = 0, done = 0;
	long slen;
	FILE *mem = open_memstream(&out, &outlen), *f;

	for (line = text; line && *line; line = *end ? end + 1 : end) {
		end = line + strcspn(line, "\n");
		if ((slen = section_of(line, end, &name)) >= 0) {
			if (in_section && !done)
				done = fprintf(mem, "%s=%s\n", key, value);
			in_section = same_name(name, slen, section);
		} else if (in_section && !done && entry_of(line, end, &k, &klen, &v, &vlen) && same_name(k, klen, key)) {
			done = fprintf(mem, "%s=%s\n", key, value);
			continue;
		}
		fprintf(mem, "%.*s\n", (int)(end - line), line);
	}
	if (!done && !in_section)
		fprintf(mem, "[%s]\n", section);
	if (!done)
		fprintf(mem, "%s=%s\n", key, value);
	fclose(mem);
	free(text);

	f = fopen(path, "wb");
	if (f) {
		fwrite(out, 1, outlen, f);
		fclose(f);
	}
	free(out);
	return f != NULL;
}

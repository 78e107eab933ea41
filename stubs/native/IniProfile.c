/* Stand-in for the Win32 private-profile (INI file) functions of kernel32 that IniFile (Lanlara.SmartCard)
 * calls: GetPrivateProfileString, WritePrivateProfileString and GetPrivateProfileSection, mapped
 * for Mono by dllmap. Sections and keys match without regard to case, as on Windows; backslashes
 * in the file name are read as '/'. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef struct { char **lines; int count; } Ini;

static char *unix_path(const char *name)
{
	char *p = strdup(name), *c;
	for (c = p; *c; c++) if (*c == '\\') *c = '/';
	return p;
}

static char *trim(char *s)
{
	char *e;
	while (isspace((unsigned char)*s)) s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
	return s;
}

/* Reads the file into trimmed lines; a missing file gives no lines. */
static Ini ini_read(const char *name)
{
	Ini ini = { 0, 0 };
	char *path = unix_path(name), buf[4096];
	FILE *f = fopen(path, "r");
	free(path);
	if (!f) return ini;
	while (fgets(buf, sizeof buf, f)) {
		ini.lines = realloc(ini.lines, (ini.count + 1) * sizeof(char *));
		ini.lines[ini.count++] = strdup(trim(buf));
	}
	fclose(f);
	return ini;
}

static void ini_free(Ini *ini)
{
	int i;
	for (i = 0; i < ini->count; i++) free(ini->lines[i]);
	free(ini->lines);
}

/* 1 when the line is the header of the section */
static int is_section(const char *line, const char *section)
{
	size_t n = strlen(section);
	return line[0] == '[' && strncasecmp(line + 1, section, n) == 0 && line[n + 1] == ']';
}

/* the value when the line is "key=value" for the key, else NULL */
static char *key_value(const char *line, const char *key)
{
	const char *eq = strchr(line, '=');
	char name[4096];
	size_t n;
	if (!eq || line[0] == '[' || line[0] == ';') return NULL;
	n = (size_t)(eq - line) < sizeof name - 1 ? (size_t)(eq - line) : sizeof name - 1;
	memcpy(name, line, n);
	name[n] = 0;
	if (strcasecmp(trim(name), key) != 0) return NULL;
	while (isspace((unsigned char)eq[1])) eq++;
	return (char *)eq + 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size,
	const char *file)
{
	Ini ini = ini_read(file);
	const char *value = def ? def : "";
	char *v;
	int i, in = 0, n;
	for (i = 0; i < ini.count; i++) {
		if (ini.lines[i][0] == '[') in = is_section(ini.lines[i], section);
		else if (in && (v = key_value(ini.lines[i], key)) != NULL) { value = v; break; }
	}
	n = (int)strlen(value);
	if (n > size - 1) n = size - 1;
	if (n < 0) n = 0;
	memcpy(buf, value, n);
	if (size > 0) buf[n] = 0;
	ini_free(&ini);
	return n;
}

unsigned int GetPrivateProfileSection(const char *section, char *buf, unsigned int size, const char *file)
{
	Ini ini = ini_read(file);
	unsigned int pos = 0, n;
	int i, in = 0;
	for (i = 0; i < ini.count && size >= 2; i++) {
		if (ini.lines[i][0] == '[') { in = is_section(ini.lines[i], section); continue; }
		if (!in || ini.lines[i][0] == 0 || ini.lines[i][0] == ';') continue;
		n = (unsigned int)strlen(ini.lines[i]);
		if (pos + n + 2 > size) break;
		memcpy(buf + pos, ini.lines[i], n + 1);
		pos += n + 1;
	}
	if (size >= 1) buf[pos] = 0;
	ini_free(&ini);
	return pos;
}

/* Sets key=value in the section, creating both if needed; a NULL value removes the key and a
 * NULL key the whole section. */
int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
	Ini ini = ini_read(file);
	char *path = unix_path(file);
	FILE *f;
	int i, in = 0, found = 0, done = 0, last = -1;
	for (i = 0; i < ini.count; i++)
		if (ini.lines[i][0] == '[') { in = is_section(ini.lines[i], section); found |= in; if (in) last = i; }
		else if (in && ini.lines[i][0] != 0) last = i;
	f = fopen(path, "w");
	free(path);
	if (!f) { ini_free(&ini); return 0; }
	for (i = 0, in = 0; i < ini.count; i++) {
		if (ini.lines[i][0] == '[') in = is_section(ini.lines[i], section);
		if (in && key == NULL) continue;
		if (in && !done && key_value(ini.lines[i], key) != NULL) {
			if (value) fprintf(f, "%s=%s\n", key, value);
			done = 1;
			continue;
		}
		fprintf(f, "%s\n", ini.lines[i]);
		if (i == last && !done && key && value) { fprintf(f, "%s=%s\n", key, value); done = 1; }
	}
	if (!found && key && value) fprintf(f, "[%s]\n%s=%s\n", section, key, value);
	fclose(f);
	ini_free(&ini);
	return 1;
}

/* Ersatz für Windows' kernel32.dll, soweit die Programme sie brauchen: GetPrivateProfileString
   liest einen Wert aus einer INI-Datei wie unter Windows. Mono fehlt diese Funktion; gebaut als
   libkernel32.so neben dem Programm lädt Mono sie für DllImport("kernel32"). */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s) {
	char *e;
	while (isspace((unsigned char)*s)) s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
	return s;
}

/* Abschnitt und Schlüssel ohne Groß-/Kleinschreibung; fehlt der Schlüssel, gilt def ohne
   Leerzeichen am Ende; höchstens size-1 Zeichen samt Null; Rückgabe: Anzahl der Zeichen. */
int GetPrivateProfileString(const char *sec, const char *key, const char *def, char *buf, int size, const char *file) {
	char line[4096], *v = NULL, *p, *q;
	int in = 0, n;
	FILE *f = fopen(file, "r");

	if (size <= 0) {
		if (f) fclose(f);
		return 0;
	}
	while (f && !v && fgets(line, sizeof line, f)) {
		p = trim(line);
		if (*p == '[' && (q = strchr(p, ']'))) {
			*q = 0;
			in = !strcasecmp(trim(p + 1), sec);
		} else if (in && (q = strchr(p, '='))) {
			*q = 0;
			if (!strcasecmp(trim(p), key)) {
				v = trim(q + 1);
				n = strlen(v);
				if (n >= 2 && (*v == '"' || *v == '\'') && v[n - 1] == *v) {
					v[n - 1] = 0;
					v++;
				}
			}
		}
	}
	if (f) fclose(f);
	if (!v) {
		snprintf(line, sizeof line, "%s", def ? def : "");
		for (n = strlen(line); n > 0 && line[n - 1] == ' '; n--) line[n - 1] = 0;
		v = line;
	}
	n = strlen(v);
	if (n > size - 1) n = size - 1;
	memcpy(buf, v, n);
	buf[n] = 0;
	return n;
}

/* Stand-in for the two kernel32 profile-string functions that BradeVo calls, for Mono on Linux:
   App.config maps kernel32.dll to this library on systems other than Windows. Strings come as
   UTF-16; the file is read and written one byte a character, so the lines it does not change
   stay as they were, byte for byte. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;

static size_t wlen(const wchar *s) { size_t n = 0; while (s[n]) n++; return n; }
static int fold(int c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }

/* The file's path in UTF-8, as Linux expects it. */
static char *utf8(const wchar *s)
{
  char *out = malloc(wlen(s) * 3 + 1), *o = out;
  for (; *s; s++) {
    uint32_t c = *s;
    if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00); }
    if (c < 0x80) *o++ = c;
    else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
    else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
  }
  *o = 0; return out;
}

/* Reads the whole file; a missing file reads as empty. */
static unsigned char *load(const wchar *path, long *length)
{
  char *name = utf8(path); FILE *f = fopen(name, "rb"); free(name);
  unsigned char *data = NULL; *length = 0;
  if (!f) return NULL;
  if (fseek(f, 0, SEEK_END) == 0 && (*length = ftell(f)) > 0) {
    data = malloc(*length); rewind(f);
    if (fread(data, 1, *length, f) != (size_t)*length) { free(data); data = NULL; *length = 0; }
  } else *length = 0;
  fclose(f); return data;
}

static void trim(const unsigned char *data, long *from, long *to)
{
  while (*from < *to && (data[*from] == ' ' || data[*from] == '\t')) (*from)++;
  while (*to > *from && (data[*to - 1] == ' ' || data[*to - 1] == '\t')) (*to)--;
}

/* Compares data[from, to), trimmed, with a UTF-16 name, ignoring letter case. */
static int same(const unsigned char *data, long from, long to, const wchar *name)
{
  trim(data, &from, &to);
  if ((size_t)(to - from) != wlen(name)) return 0;
  for (long i = 0; i < to - from; i++) if (fold(data[from + i]) != fold(name[i])) return 0;
  return 1;
}

/* Where the key stands: its line and trimmed value, or where a new key goes in its section. */
typedef struct { int section; long line, lineEnd, value, valueEnd, insert; } spot;

static spot find(const unsigned char *data, long length, const wchar *section, const wchar *key)
{
  spot s = { 0, -1, -1, -1, -1, -1 }; int inside = 0;
  for (long start = 0; start < length; ) {
    long end = start; while (end < length && data[end] != '\n') end++;
    long next = end < length ? end + 1 : end, text = start, textEnd = end;
    if (textEnd > text && data[textEnd - 1] == '\r') textEnd--;
    long lineEnd = textEnd; trim(data, &text, &textEnd);
    if (text < textEnd && data[text] == '[') {
      long close = text; while (close < textEnd && data[close] != ']') close++;
      inside = !s.section && same(data, text + 1, close, section);
      if (inside) { s.section = 1; s.insert = next; }
    } else if (inside && text < textEnd) {
      long eq = text; while (eq < textEnd && data[eq] != '=') eq++;
      if (eq < textEnd && same(data, text, eq, key)) {
        s.line = start; s.lineEnd = lineEnd; s.value = eq + 1; s.valueEnd = textEnd; trim(data, &s.value, &s.valueEnd);
        return s;
      }
      s.insert = next;
    }
    start = next;
  }
  return s;
}

uint32_t GetPrivateProfileString(const wchar *section, const wchar *key, const wchar *fallback, wchar *result, uint32_t size, const wchar *path)
{
  long length; unsigned char *data = load(path, &length); spot s = find(data, length, section, key);
  uint32_t n = 0;
  if (size == 0) { free(data); return 0; }
  if (s.line >= 0) for (long i = s.value; i < s.valueEnd && n + 1 < size; i++) result[n++] = data[i];
  else if (fallback) while (fallback[n] && n + 1 < size) { result[n] = fallback[n]; n++; }
  result[n] = 0; free(data); return n;
}

/* Appends a UTF-16 string one byte a character; what one byte can't hold becomes '?'. */
static void put(FILE *f, const wchar *s) { for (; *s; s++) fputc(*s < 0x100 ? *s : '?', f); }

int WritePrivateProfileString(const wchar *section, const wchar *key, const wchar *value, const wchar *path)
{
  long length; unsigned char *data = load(path, &length); spot s = find(data, length, section, key);
  long from = s.line >= 0 ? s.line : s.section ? s.insert : length, to = s.line >= 0 ? s.lineEnd : from;
  char *name = utf8(path); FILE *f = fopen(name, "wb"); free(name);
  if (!f) { free(data); return 0; }
  fwrite(data, 1, from, f);
  if (s.line < 0 && from > 0 && data[from - 1] != '\n') fputs("\r\n", f);
  if (!s.section) { fputc('[', f); put(f, section); fputs("]\r\n", f); }
  put(f, key); fputc('=', f); put(f, value);
  if (s.line < 0) fputs("\r\n", f);
  fwrite(data + to, 1, length - to, f);
  int ok = !ferror(f); ok = fclose(f) == 0 && ok; free(data); return ok;
}

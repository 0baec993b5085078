/*
 * Stand-in for the Win32 calls that Mono lacks: gdi32 GetFontResourceInfoW (013 SDL2/DrawSDL.cs
 * GetFontFilePath, query 4 = the font's file path). Mono maps gdi32 to libgdiplus, which has no such
 * entry, so Plugin.SDK.dll.config maps this one entry here. The font is looked up through fontconfig:
 * first by file name, then by family, where Calibri resolves to Carlito (fonts-crosextra-carlito).
 * kernel32 CopyMemory is mapped by Mono itself; the user32 calls of 005 PlayerManager and the
 * kernel32/user32 calls of 001 MILAVIK are at the end.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <fontconfig/fontconfig.h>

#define GFRI_TTFILENAME 4

/* the path of a font file named name (any case), or NULL */
static char *font_by_file(const char *name)
{
	FcPattern *pat = FcPatternCreate();
	FcObjectSet *os = FcObjectSetBuild(FC_FILE, NULL);
	FcFontSet *fs = FcFontList(NULL, pat, os);
	char *path = NULL;
	int i;
	for (i = 0; fs && i < fs->nfont && !path; i++) {
		FcChar8 *file;
		if (FcPatternGetString(fs->fonts[i], FC_FILE, 0, &file) == FcResultMatch) {
			const char *base = strrchr((const char *)file, '/');
			if (strcasecmp(base ? base + 1 : (const char *)file, name) == 0)
				path = strdup((const char *)file);
		}
	}
	if (fs)
		FcFontSetDestroy(fs);
	FcObjectSetDestroy(os);
	FcPatternDestroy(pat);
	return path;
}

/* fontconfig's match for a family and its file; NULL family gives the default font */
static FcPattern *match(const char *family, FcChar8 **file, FcChar8 **name)
{
	FcPattern *pat = family ? FcPatternBuild(NULL, FC_FAMILY, FcTypeString, family, (char *)NULL) : FcPatternCreate();
	FcPattern *m;
	FcResult r;
	FcConfigSubstitute(NULL, pat, FcMatchPattern);
	FcDefaultSubstitute(pat);
	m = FcFontMatch(NULL, pat, &r);
	FcPatternDestroy(pat);
	if (m && (FcPatternGetString(m, FC_FILE, 0, file) != FcResultMatch
			|| FcPatternGetString(m, FC_FAMILY, 0, name) != FcResultMatch)) {
		FcPatternDestroy(m);
		m = NULL;
	}
	return m;
}

/* the path of family's font, or of its alias (Calibri -> Carlito); NULL when only the default font matches */
static char *font_by_family(const char *family)
{
	FcChar8 *file, *name, *dfile, *dname;
	FcPattern *m = match(family, &file, &name), *d;
	char *path = NULL;
	if (!m)
		return NULL;
	if (strcasecmp((const char *)name, family) == 0)
		path = strdup((const char *)file);
	else if ((d = match(NULL, &dfile, &dname))) {
		if (strcmp((const char *)file, (const char *)dfile) != 0)
			path = strdup((const char *)file);
		FcPatternDestroy(d);
	}
	FcPatternDestroy(m);
	return path;
}

/* lpszFilename: a font file name ("Calibri.TTF") or path. The size asked for and written to
 * *cbBuffer is in bytes, the path in UTF-16 with its NUL. */
int GetFontResourceInfoW(const uint16_t *lpszFilename, uint32_t *cbBuffer, uint16_t *lpBuffer, uint32_t dwQueryType)
{
	char name[1024], *path, *dot;
	uint32_t n = 0, need;
	const unsigned char *p;
	if (!lpszFilename || dwQueryType != GFRI_TTFILENAME)
		return 0;
	for (; *lpszFilename && n < sizeof(name) - 4; lpszFilename++) {
		uint16_t ch = *lpszFilename == '\\' ? '/' : *lpszFilename;
		if (ch < 0x80)
			name[n++] = ch;
		else if (ch < 0x800) {
			name[n++] = 0xC0 | (ch >> 6);
			name[n++] = 0x80 | (ch & 0x3F);
		} else {
			name[n++] = 0xE0 | (ch >> 12);
			name[n++] = 0x80 | ((ch >> 6) & 0x3F);
			name[n++] = 0x80 | (ch & 0x3F);
		}
	}
	name[n] = 0;
	if (n == 0 || !FcInit())
		return 0;
	if (strchr(name, '/'))
		path = access(name, R_OK) == 0 ? strdup(name) : NULL;
	else if (!(path = font_by_file(name))) {
		if ((dot = strrchr(name, '.')))
			*dot = 0;
		path = font_by_family(name);
	}
	if (!path)
		return 0;
	/* UTF-8 to UTF-16 (BMP characters) */
	for (n = 0, p = (const unsigned char *)path; *p; n++)
		p += *p < 0x80 ? 1 : *p < 0xE0 ? 2 : 3;
	need = (n + 1) * 2;
	if (*cbBuffer == 0 || *cbBuffer < need || !lpBuffer) {
		int first = *cbBuffer == 0;
		*cbBuffer = need;
		free(path);
		return first;
	}
	for (n = 0, p = (const unsigned char *)path; *p; n++) {
		if (*p < 0x80)
			lpBuffer[n] = *p++;
		else if (*p < 0xE0) {
			lpBuffer[n] = (p[0] & 0x1F) << 6 | (p[1] & 0x3F);
			p += 2;
		} else {
			lpBuffer[n] = (p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F);
			p += 3;
		}
	}
	lpBuffer[n] = 0;
	*cbBuffer = need;
	free(path);
	return 1;
}

/*
 * user32 SetParent and SetWindowPos (005 PlayerManager places GridModule's grid window in its host),
 * mapped by MelbeFen.dll.config. There are no native windows here: each window handle keeps its
 * parent and its place (x, y, width, height), and SetParent answers the previous parent.
 */
#define WINDOWS 64

static struct { intptr_t hwnd, parent; int x, y, cx, cy; } windows[WINDOWS];

static int window_slot(intptr_t hwnd)
{
	int i;
	for (i = 0; i < WINDOWS && windows[i].hwnd && windows[i].hwnd != hwnd; i++)
		;
	if (i == WINDOWS)
		i = WINDOWS - 1;
	windows[i].hwnd = hwnd;
	return i;
}

int SetParent(intptr_t hWndChild, intptr_t hWndParent)
{
	int i = window_slot(hWndChild);
	intptr_t old = windows[i].parent;
	windows[i].parent = hWndParent;
	return (int)old;
}

intptr_t SetWindowPos(intptr_t hWnd, intptr_t hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags)
{
	int i = window_slot(hWnd);
	if (!(uFlags & 0x0002)) {	/* SWP_NOMOVE */
		windows[i].x = X;
		windows[i].y = Y;
	}
	if (!(uFlags & 0x0001)) {	/* SWP_NOSIZE */
		windows[i].cx = cx;
		windows[i].cy = cy;
	}
	return 1;
}

/*
 * kernel32/user32 for 001 MILAVIK (mapped by MILAVIK.dll.config). ConsoleManager's debug console is a
 * window of Windows: here the process keeps its terminal, so the console calls are plain (no console
 * window, hence no system menu; the standard handles are a table the calls read and write).
 * UnmanagedResourceManager's resource calls work on a Windows module (PE file): LoadLibraryA maps its
 * sections at their addresses, the module handle is the mapped image, and the resource calls walk its
 * resource directory (type, name, first language) as Windows does.
 */
#include <stdio.h>

static intptr_t std_handles[3] = { 0, 1, 2 };	/* STD_INPUT_HANDLE (-10), OUTPUT (-11), ERROR (-12) */

void AllocConsole(void) {}
void FreeConsole(void) {}
void *GetConsoleWindow(void) { return NULL; }
void *GetSystemMenu(void *hWnd, int bRevert) { return NULL; }
int DeleteMenu(void *hMenu, int nPosition, int wFlags) { return hMenu != NULL; }
intptr_t GetStdHandle(uint32_t n) { return n - 0xFFFFFFF4u < 3 ? std_handles[0xFFFFFFF6u - n] : -1; }
void SetStdHandle(uint32_t n, intptr_t h) { if (n - 0xFFFFFFF4u < 3) std_handles[0xFFFFFFF6u - n] = h; }

typedef struct { uint32_t Characteristics, TimeDateStamp; uint16_t MajorVersion, MinorVersion, NamedEntries, IdEntries; } ResDir;
typedef struct { uint32_t Name, Offset; } ResEntry;	/* high bit: Name is a string's offset, Offset a sub-directory's */
typedef struct { uint32_t OffsetToData, Size, CodePage, Reserved; } ResData;

#define U16(p) (*(const uint16_t *)(p))
#define U32(p) (*(const uint32_t *)(p))

void *LoadLibraryA(const char *name)
{
	FILE *f = fopen(name, "rb");
	uint8_t *file = NULL, *image = NULL, *opt, *sec;
	long size;
	int i;
	if (!f)
		return NULL;
	fseek(f, 0, SEEK_END);
	size = ftell(f);
	rewind(f);
	if (size > 0x40 && (file = malloc(size)) && fread(file, 1, size, f) == (size_t)size
			&& U16(file) == 0x5A4D && U32(file + 0x3C) < size - 24 && U32(file + U32(file + 0x3C)) == 0x4550) {
		opt = file + U32(file + 0x3C) + 24;
		sec = opt + U16(opt - 4);
		if ((image = calloc(1, U32(opt + 56))))	/* SizeOfImage */
			memcpy(image, file, U32(opt + 60) < size ? U32(opt + 60) : size);	/* SizeOfHeaders */
		for (i = 0; image && i < U16(opt - 18); i++, sec += 40)	/* NumberOfSections */
			memcpy(image + U32(sec + 12), file + U32(sec + 20), U32(sec + 16) < U32(sec + 8) ? U32(sec + 16) : U32(sec + 8));
	}
	free(file);
	fclose(f);
	return image;
}

int FreeLibrary(void *hModule)
{
	free(hModule);
	return 1;
}

/* the resource directory's root (data directory 2), or NULL */
static uint8_t *res_root(uint8_t *base)
{
	uint8_t *opt = base + U32(base + 0x3C) + 24, *dir = opt + (U16(opt) == 0x20B ? 112 : 96) + 2 * 8;
	return U32(dir) ? base + U32(dir) : NULL;
}

static int upper(int c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }

/* the entry of dir named key: an ID (<= 0xFFFF) or a UTF-16 name, compared without case */
static ResEntry *res_find(uint8_t *root, ResDir *dir, const uint16_t *key)
{
	ResEntry *e = (ResEntry *)(dir + 1);
	int i, j;
	for (i = 0; i < dir->NamedEntries + dir->IdEntries; i++, e++) {
		const uint16_t *s = (const uint16_t *)(root + (e->Name & 0x7FFFFFFF));
		if ((uintptr_t)key <= 0xFFFF || !(e->Name & 0x80000000)) {
			if ((uintptr_t)key == e->Name)
				return e;
			continue;
		}
		for (j = 0; j < s[0] && key[j] && upper(key[j]) == upper(s[1 + j]); j++)
			;
		if (j == s[0] && !key[j])
			return e;
	}
	return NULL;
}

typedef int (*EnumResNameProc)(void *hModule, const uint16_t *type, const uint16_t *name, intptr_t lParam);

int EnumResourceNamesW(void *hModule, uint32_t type, EnumResNameProc proc, intptr_t lParam)
{
	uint8_t *root = res_root(hModule);
	ResEntry *t = root ? res_find(root, (ResDir *)root, (const uint16_t *)(uintptr_t)type) : NULL, *e;
	ResDir *dir;
	int i, go = 1;
	if (!t)
		return 0;
	dir = (ResDir *)(root + (t->Offset & 0x7FFFFFFF));
	e = (ResEntry *)(dir + 1);
	for (i = 0; go && i < dir->NamedEntries + dir->IdEntries; i++, e++) {
		const uint16_t *s = (const uint16_t *)(root + (e->Name & 0x7FFFFFFF));
		uint16_t *name = NULL;
		if (e->Name & 0x80000000) {	/* the name without its length, NUL-terminated */
			name = calloc(s[0] + 1, 2);
			memcpy(name, s + 1, s[0] * 2);
		}
		go = proc(hModule, (const uint16_t *)(uintptr_t)type, name ? name : (const uint16_t *)(uintptr_t)e->Name, lParam);
		free(name);
	}
	return go;
}

/* the data entry of the resource's first language */
void *FindResourceW(void *hModule, const uint16_t *name, const uint16_t *type)
{
	uint8_t *root = res_root(hModule);
	ResEntry *e = root ? res_find(root, (ResDir *)root, type) : NULL;
	if (e)
		e = res_find(root, (ResDir *)(root + (e->Offset & 0x7FFFFFFF)), name);
	if (!e)
		return NULL;
	e = (ResEntry *)((ResDir *)(root + (e->Offset & 0x7FFFFFFF)) + 1);
	return root + e->Offset;
}

void *LoadResource(void *hModule, ResData *hResInfo) { return (uint8_t *)hModule + hResInfo->OffsetToData; }
void *LockResource(void *hResData) { return hResData; }
uint32_t SizeofResource(void *hModule, ResData *hResInfo) { return hResInfo->Size; }
intptr_t FreeResource(void *hResData) { return 0; }	/* obsolete in Win32: does nothing */

/*
 * Stand-in for the Win32 call that Mono lacks: gdi32 GetFontResourceInfoW (013 SDL2/DrawSDL.cs
 * GetFontFilePath, query 4 = the font's file path). Mono maps gdi32 to libgdiplus, which has no such
 * entry, so Plugin.SDK.dll.config maps this one entry here. The font is looked up through fontconfig:
 * first by file name, then by family, where Calibri resolves to Carlito (fonts-crosextra-carlito).
 * The kernel32/user32 imports of 001 are reached by no caller, and kernel32 CopyMemory is mapped by
 * Mono itself; the user32 calls of 005 PlayerManager are at the end.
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

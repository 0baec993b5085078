/* RIFF AVI reader shared by the stand-ins for the maker's MRAVI.dll, MRFS.dll and SDFS.dll
 * (see each .c file's top). It lists the chunks of LIST movi in file order with their idx1 key flags,
 * the stream headers (strh/strf), and reads the `key=value|…` text lines (UTC=, msUTC=, …). */
#ifndef RIFFAVI_H
#define RIFFAVI_H

#define _FILE_OFFSET_BITS 64
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FCC(a, b, c, d) ((uint32_t)(a) | ((uint32_t)(b) << 8) | ((uint32_t)(c) << 16) | ((uint32_t)(d) << 24))
#define AVIIF_KEYFRAME 0x10
#define AVI_MAX_STREAMS 32

typedef struct {
	int stream;       /* number from the chunk id "##xx" */
	uint32_t id, size, flags;
	int64_t off;      /* file offset of the data */
} avi_chunk;

typedef struct {
	uint32_t type, handler, scale, rate;
	int width, height;
	int *idx, n, cap; /* the stream's chunks, as indexes into avi_file.c */
} avi_stream;

typedef struct {
	FILE *f;
	avi_stream s[AVI_MAX_STREAMS];
	int ns;
	avi_chunk *c;
	int nc, cap;
} avi_file;

static inline uint32_t rd32(const unsigned char *p) { return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24); }

/* The code passes Windows paths; with MONO_IOMAP the managed side takes '\' as '/', so do the same here. */
static inline void avi_fix_path(char *p) { for (; *p; p++) if (*p == '\\') *p = '/'; }

/* UTF-16 (Mono's LPWStr) to a malloc'd UTF-8 path */
static inline char *avi_utf16_path(const uint16_t *w)
{
	size_t n = 0, i, o = 0;
	char *s;
	if (!w) return NULL;
	while (w[n]) n++;
	s = malloc(n * 3 + 1);
	for (i = 0; i < n; i++) {
		uint32_t c = w[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (c < 0x80) s[o++] = c;
		else if (c < 0x800) { s[o++] = 0xC0 | (c >> 6); s[o++] = 0x80 | (c & 63); }
		else if (c < 0x10000) { s[o++] = 0xE0 | (c >> 12); s[o++] = 0x80 | ((c >> 6) & 63); s[o++] = 0x80 | (c & 63); }
		else { s[o++] = 0xF0 | (c >> 18); s[o++] = 0x80 | ((c >> 12) & 63); s[o++] = 0x80 | ((c >> 6) & 63); s[o++] = 0x80 | (c & 63); }
	}
	s[o] = 0;
	avi_fix_path(s);
	return s;
}

static inline void avi_add(avi_file *a, uint32_t id, uint32_t size, int64_t off)
{
	avi_chunk *k;
	if (a->nc == a->cap) {
		a->cap = a->cap ? a->cap * 2 : 1024;
		a->c = realloc(a->c, a->cap * sizeof(avi_chunk));
	}
	k = &a->c[a->nc++];
	k->id = id;
	k->size = size;
	k->off = off;
	k->flags = 0;
	k->stream = ((id & 0xFF) - '0') * 10 + (((id >> 8) & 0xFF) - '0');
}

/* walks the chunks of a LIST between start and end (file offsets) */
static inline void avi_scan_movi(avi_file *a, int64_t pos, int64_t end)
{
	unsigned char h[12];
	while (pos + 8 <= end && fseeko(a->f, pos, SEEK_SET) == 0 && fread(h, 1, 12, a->f) >= 8) {
		uint32_t id = rd32(h), size = rd32(h + 4);
		if (id == FCC('L', 'I', 'S', 'T'))
			avi_scan_movi(a, pos + 12, pos + 8 + size);
		else if (id != FCC('J', 'U', 'N', 'K'))
			avi_add(a, id, size, pos + 8);
		pos += 8 + size + (size & 1);
	}
}

static inline void avi_read_hdrl(avi_file *a, int64_t pos, int64_t end)
{
	unsigned char h[12], b[64];
	while (pos + 8 <= end && fseeko(a->f, pos, SEEK_SET) == 0 && fread(h, 1, 12, a->f) >= 8) {
		uint32_t id = rd32(h), size = rd32(h + 4);
		if (id == FCC('L', 'I', 'S', 'T'))
			avi_read_hdrl(a, pos + 12, pos + 8 + size);
		else if ((id == FCC('s', 't', 'r', 'h') || id == FCC('s', 't', 'r', 'f')) && a->ns <= AVI_MAX_STREAMS) {
			memset(b, 0, sizeof(b));
			fseeko(a->f, pos + 8, SEEK_SET);
			if (fread(b, 1, size < sizeof(b) ? size : sizeof(b), a->f) == 0) break;
			if (id == FCC('s', 't', 'r', 'h') && a->ns < AVI_MAX_STREAMS) {
				avi_stream *s = &a->s[a->ns++];
				s->type = rd32(b);
				s->handler = rd32(b + 4);
				s->scale = rd32(b + 20);
				s->rate = rd32(b + 24);
			} else if (id == FCC('s', 't', 'r', 'f') && a->ns > 0 && a->s[a->ns - 1].type == FCC('v', 'i', 'd', 's')) {
				a->s[a->ns - 1].width = (int)rd32(b + 4);
				a->s[a->ns - 1].height = (int)rd32(b + 8);
			}
		}
		pos += 8 + size + (size & 1);
	}
}

static inline void avi_free(avi_file *a)
{
	int i;
	if (!a) return;
	if (a->f) fclose(a->f);
	for (i = 0; i < a->ns; i++) free(a->s[i].idx);
	free(a->c);
	free(a);
}

static inline avi_file *avi_open(const char *path)
{
	unsigned char h[12];
	int64_t pos = 12, end, idx1 = -1;
	uint32_t idx1size = 0;
	int g;
	avi_file *a = calloc(1, sizeof(avi_file));
	a->f = fopen(path, "rb");
	if (!a->f || fread(h, 1, 12, a->f) != 12 || rd32(h) != FCC('R', 'I', 'F', 'F') || rd32(h + 8) != FCC('A', 'V', 'I', ' ')) {
		avi_free(a);
		return NULL;
	}
	fseeko(a->f, 0, SEEK_END);
	end = ftello(a->f);
	while (pos + 8 <= end && fseeko(a->f, pos, SEEK_SET) == 0 && fread(h, 1, 12, a->f) >= 8) {
		uint32_t id = rd32(h), size = rd32(h + 4);
		int64_t next = pos + 8 + size + (size & 1);
		if (next > end) next = end;
		if (id == FCC('L', 'I', 'S', 'T') && rd32(h + 8) == FCC('h', 'd', 'r', 'l'))
			avi_read_hdrl(a, pos + 12, next);
		else if (id == FCC('L', 'I', 'S', 'T') && rd32(h + 8) == FCC('m', 'o', 'v', 'i'))
			avi_scan_movi(a, pos + 12, next);
		else if (id == FCC('i', 'd', 'x', '1')) {
			idx1 = pos + 8;
			idx1size = size;
		}
		pos = next;
	}
	/* key flags: the n-th idx1 entry names the n-th chunk of movi */
	if (idx1 >= 0) {
		unsigned char *buf = malloc(idx1size);
		fseeko(a->f, idx1, SEEK_SET);
		if (fread(buf, 1, idx1size, a->f) == idx1size) {
			uint32_t e;
			for (e = 0, g = 0; e + 16 <= idx1size && g < a->nc; e += 16) {
				if (rd32(buf + e) == FCC('r', 'e', 'c', ' ')) continue;
				a->c[g++].flags = rd32(buf + e + 4);
			}
		}
		free(buf);
	}
	for (g = 0; g < a->nc; g++) {
		avi_stream *s;
		if (a->c[g].stream < 0 || a->c[g].stream >= a->ns) continue;
		s = &a->s[a->c[g].stream];
		if (s->n == s->cap) {
			s->cap = s->cap ? s->cap * 2 : 256;
			s->idx = realloc(s->idx, s->cap * sizeof(int));
		}
		s->idx[s->n++] = g;
	}
	return a;
}

/* copies chunk g into buf (at most len bytes); returns the bytes copied */
static inline int avi_read(avi_file *a, int g, void *buf, int len)
{
	int n;
	if (g < 0 || g >= a->nc || len <= 0) return 0;
	n = (int)a->c[g].size < len ? (int)a->c[g].size : len;
	if (fseeko(a->f, a->c[g].off, SEEK_SET) != 0) return 0;
	return (int)fread(buf, 1, n, a->f);
}

/* k-th stream of a type (vids, auds, txts), or -1 */
static inline int avi_find_stream(const avi_file *a, uint32_t type, int k)
{
	int i;
	for (i = 0; i < a->ns; i++)
		if (a->s[i].type == type && k-- == 0) return i;
	return -1;
}

/* count of the stream's chunks before chunk index g */
static inline int avi_count_before(const avi_stream *s, int g)
{
	int lo = 0, hi = s->n;
	while (lo < hi) {
		int m = (lo + hi) / 2;
		if (s->idx[m] < g) lo = m + 1; else hi = m;
	}
	return lo;
}

/* where the frame after this one lies (the chunk count if none) */
static inline int avi_next_frame_at(const avi_file *a, int vstream, int frame)
{
	return frame + 1 < a->s[vstream].n ? a->s[vstream].idx[frame + 1] : a->nc;
}

/* the chunks of a stream written after a video frame up to the frame that follows it: first..last
 * (chunk indexes), or -1 */
static inline int avi_after_video(const avi_file *a, int stream, int vstream, int frame, int *last)
{
	const avi_stream *s;
	int k, first = -1, end;
	*last = -1;
	if (stream < 0 || vstream < 0 || frame < 0 || frame >= a->s[vstream].n) return -1;
	s = &a->s[stream];
	end = avi_next_frame_at(a, vstream, frame);
	for (k = avi_count_before(s, a->s[vstream].idx[frame] + 1); k < s->n && s->idx[k] < end; k++) {
		if (first < 0) first = s->idx[k];
		*last = s->idx[k];
	}
	return first;
}

/* the latest chunk of a stream written before the frame that follows this one (the text of the
 * frame), or -1 */
static inline int avi_latest_by_video(const avi_file *a, int stream, int vstream, int frame)
{
	int k;
	if (stream < 0 || vstream < 0 || frame < 0 || frame >= a->s[vstream].n) return -1;
	k = avi_count_before(&a->s[stream], avi_next_frame_at(a, vstream, frame));
	return k > 0 ? a->s[stream].idx[k - 1] : -1;
}

/* frames per second of a stream, rounded */
static inline int avi_fps(const avi_file *a, int stream)
{
	const avi_stream *s;
	if (stream < 0) return 0;
	s = &a->s[stream];
	return s->scale ? (int)((s->rate + s->scale / 2) / s->scale) : 0;
}

/* value of "key=" in a text line ("UTC=…|msUTC=…|…"), or -1; the key must start a field */
static inline long long avi_text_value(const char *t, const char *key)
{
	size_t kl = strlen(key);
	const char *p;
	for (p = t; (p = strstr(p, key)) != NULL; p++)
		if ((p == t || p[-1] == '|' || p[-1] == '\n' || p[-1] == ' ') && p[kl] == '=')
			return strtoll(p + kl + 1, NULL, 10);
	return -1;
}

/* a chunk as a NUL-terminated malloc'd string, trailing NUL/CR/LF cut */
static inline char *avi_read_text(avi_file *a, int g)
{
	int n = g >= 0 && g < a->nc ? (int)a->c[g].size : 0;
	char *t = malloc(n + 1);
	n = avi_read(a, g, t, n);
	while (n > 0 && (t[n - 1] == 0 || t[n - 1] == '\n' || t[n - 1] == '\r')) n--;
	t[n] = 0;
	return t;
}

/* UTC in microseconds of frame 0 of a video stream, from the first text line that carries UTC=;
 * -1 if no text has it */
static inline long long avi_start_us(avi_file *a, int vstream, int tstream)
{
	int k;
	if (vstream < 0 || tstream < 0) return -1;
	for (k = 0; k < a->s[tstream].n; k++) {
		char *t = avi_read_text(a, a->s[tstream].idx[k]);
		long long utc = avi_text_value(t, "UTC"), ms = avi_text_value(t, "msUTC");
		free(t);
		if (utc >= 0) {
			const avi_stream *v = &a->s[vstream];
			/* the text belongs to the last frame written before it */
			int frame = avi_count_before(v, a->s[tstream].idx[k]) - 1;
			if (frame < 0) frame = 0;
			return utc * 1000000 + (ms > 0 ? ms : 0) * 1000 - (v->rate ? (long long)frame * 1000000 * v->scale / v->rate : 0);
		}
	}
	return -1;
}

/* time of a frame from the stream start, in microseconds */
static inline long long avi_frame_us(const avi_file *a, int vstream, int frame)
{
	const avi_stream *v = &a->s[vstream];
	return v->rate ? (long long)frame * 1000000 * v->scale / v->rate : 0;
}

#endif

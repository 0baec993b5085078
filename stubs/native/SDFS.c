/* Stand-in for the maker's SDFS.dll (the SD-card recorder's .sdf/.sdfs files), wrapped by
 * Plugin.SDK HS_FileSystem/SDFS.cs. A recording file is read as a RIFF AVI whose video streams
 * 00dc, 01dc, … are the channels 0, 1, …, with one audio stream and one text stream (the
 * "UTC=…|msUTC=…|…|EVENT=…" lines). A channel starts at the UTC/msUTC of the first text line and its
 * frames follow at its frame rate; a frame's audio is the audio blocks written after it up to the
 * channel's next frame (the one audio stream serves every channel), its text the latest text block
 * before that next frame. The event code is the OR of the EVENT= values. Only the entry points the C# callers reach are exported. */
#include "riffavi.h"

#define MAX_CH 16
#define TEXT_LINES 60   /* lines handed out by one GetTextDataIncremental */

typedef struct {
	avi_file *a;
	int nv, vs[MAX_CH], as, ts;
	long long start[MAX_CH];  /* UTC of frame 0 in microseconds */
	int cur[MAX_CH], first[MAX_CH];
	int mode, tnext;
} sdfs;

int SD_FS_Initial(sdfs **h)
{
	*h = calloc(1, sizeof(sdfs));
	return 0;
}

int SD_FS_ClosePlay(sdfs **h)
{
	sdfs *s = *h;
	avi_free(s->a);
	memset(s, 0, sizeof(*s));
	return 0;
}

int SD_FS_Destroy(sdfs **h)
{
	SD_FS_ClosePlay(h);
	free(*h);
	*h = NULL;
	return 0;
}

int SD_FS_OpenPlay(sdfs **h, const uint16_t *path)
{
	sdfs *s = *h;
	char *p = avi_utf16_path(path);
	int i;
	SD_FS_ClosePlay(h);
	s->a = p ? avi_open(p) : NULL;
	free(p);
	if (!s->a) return -1;
	while (s->nv < MAX_CH && (s->vs[s->nv] = avi_find_stream(s->a, FCC('v', 'i', 'd', 's'), s->nv)) >= 0) s->nv++;
	s->as = avi_find_stream(s->a, FCC('a', 'u', 'd', 's'), 0);
	s->ts = avi_find_stream(s->a, FCC('t', 'x', 't', 's'), 0);
	if (s->nv == 0) {
		SD_FS_ClosePlay(h);
		return -1;
	}
	for (i = 0; i < s->nv; i++) {
		s->start[i] = avi_start_us(s->a, s->vs[i], s->ts);
		if (s->start[i] < 0) s->start[i] = 0;
		s->cur[i] = -1;
	}
	s->mode = 1;
	return 0;
}

static int is_key(sdfs *s, int ch, int frame) { return s->a->c[s->a->s[s->vs[ch]].idx[frame]].flags & AVIIF_KEYFRAME; }

/* every channel from the key frame at or before UTC (0: the file's start) */
int SD_FS_StartPlay(sdfs **h, uint32_t UTC, int Mode)
{
	sdfs *s = *h;
	long long t = (long long)UTC * 1000000;
	int ch;
	if (!s->a) return -1;
	for (ch = 0; ch < s->nv; ch++) {
		avi_stream *v = &s->a->s[s->vs[ch]];
		int frame = 0;
		if (UTC != 0 && t > s->start[ch] && v->scale) frame = (int)((t - s->start[ch]) * v->rate / (1000000LL * v->scale));
		if (frame >= v->n) frame = v->n - 1;
		while (frame > 0 && !is_key(s, ch, frame)) frame--;
		s->cur[ch] = frame;
		s->first[ch] = 1;
	}
	s->mode = Mode;
	s->tnext = 0;
	return 0;
}

int SD_FS_ChangePlayMode(sdfs **h, int Mode)
{
	if (!(*h)->a) return -1;
	(*h)->mode = Mode;
	return 0;
}

static int cur_chunk(sdfs *s, int ch) { return s->a && ch >= 0 && ch < s->nv && s->cur[ch] >= 0 ? s->a->s[s->vs[ch]].idx[s->cur[ch]] : -1; }

/* FORWARD_I1 (0): key frames only, BACKWARD_X1 (-1): key frames backwards, else every frame;
 * returns the frame's size, -999 past the end */
int SD_FS_GetNextFrame(sdfs **h, int ich)
{
	sdfs *s = *h;
	int f, dir;
	if (!s->a || ich < 0 || ich >= s->nv) return -1;
	if (s->cur[ich] < 0) return -999;
	if (s->first[ich]) s->first[ich] = 0;
	else {
		dir = s->mode < 0 ? -1 : 1;
		for (f = s->cur[ich] + dir; f >= 0 && f < s->a->s[s->vs[ich]].n; f += dir)
			if (s->mode > 0 || is_key(s, ich, f)) break;
		s->cur[ich] = f >= 0 && f < s->a->s[s->vs[ich]].n ? f : -1;
		if (s->cur[ich] < 0) return -999;
	}
	return (int)s->a->c[cur_chunk(s, ich)].size;
}

int SD_FS_GetVideoData(sdfs **h, int ich, unsigned char *Buf, int BufSize)
{
	int g = cur_chunk(*h, ich);
	if (g < 0 || (int)(*h)->a->c[g].size > BufSize) return -1;
	return avi_read((*h)->a, g, Buf, BufSize);
}

/* the audio blocks written after the frame, up to the channel's next frame */
int SD_FS_GetAudioData(sdfs **h, int ich, unsigned char *Buf, int BufSize)
{
	sdfs *s = *h;
	int g = cur_chunk(s, ich), first, last, n = 0;
	if (g < 0) return -1;
	for (first = avi_after_video(s->a, s->as, s->vs[ich], s->cur[ich], &last); first >= 0 && first <= last && n < BufSize; first++)
		if (s->a->c[first].stream == s->as) n += avi_read(s->a, first, Buf + n, BufSize - n);
	return n;
}

/* the latest text block written before the channel's next frame */
int SD_FS_GetTextData(sdfs **h, int ich, unsigned char *Buf, int BufSize)
{
	sdfs *s = *h;
	int g = cur_chunk(s, ich);
	if (g < 0) return -1;
	return avi_read(s->a, avi_latest_by_video(s->a, s->ts, s->vs[ich], s->cur[ich]), Buf, BufSize);
}

static long long frame_time(sdfs *s, int ich)
{
	if (cur_chunk(s, ich) < 0) return -1;
	return s->start[ich] + avi_frame_us(s->a, s->vs[ich], s->cur[ich]);
}

uint32_t SD_FS_GetFrameUTC(sdfs **h, int ich)
{
	long long t = frame_time(*h, ich);
	return t < 0 ? 0 : (uint32_t)(t / 1000000);
}

/* the microseconds within the second */
uint32_t SD_FS_GetFrameUTCus(sdfs **h, int ich)
{
	long long t = frame_time(*h, ich);
	return t < 0 ? 0 : (uint32_t)(t % 1000000);
}

unsigned char SD_FS_IsIFrame(sdfs **h, int ich) { return cur_chunk(*h, ich) >= 0 && is_key(*h, ich, (*h)->cur[ich]) ? 1 : 0; }

uint32_t SD_FS_GetFPS(sdfs **h, int ich) { return (*h)->a && ich >= 0 && ich < (*h)->nv ? (uint32_t)avi_fps((*h)->a, (*h)->vs[ich]) : 0; }

/* seconds of the longest channel */
int SD_FS_GetTotalSec(sdfs **h)
{
	sdfs *s = *h;
	int ch, sec = 0;
	if (!s->a) return -1;
	for (ch = 0; ch < s->nv; ch++) {
		avi_stream *v = &s->a->s[s->vs[ch]];
		int n = v->rate ? (int)(((long long)v->n * v->scale + v->rate - 1) / v->rate) : 0;
		if (n > sec) sec = n;
	}
	return sec;
}

/* the next TEXT_LINES text lines since the last call (or StartPlay), as a UTF-16 string the caller
 * frees with SD_FS_FreeBuffer; -1 when all were given */
int SD_FS_GetTextDataIncremental(sdfs **h, uint16_t **output)
{
	sdfs *s = *h;
	int k, lines = 0;
	size_t o = 0, cap = 1;
	uint16_t *w;
	if (!s->a || s->ts < 0 || s->tnext >= s->a->s[s->ts].n) return -1;
	w = malloc(cap * 2);
	for (k = s->tnext; k < s->a->s[s->ts].n && lines < TEXT_LINES; k++, lines++) {
		char *t = avi_read_text(s->a, s->a->s[s->ts].idx[k]);
		const unsigned char *p = (const unsigned char *)t;
		if (o + strlen(t) + 2 > cap) {
			cap = (o + strlen(t) + 2) * 2;
			w = realloc(w, cap * 2);
		}
		if (o) w[o++] = '\n';
		while (*p) {   /* UTF-8 to UTF-16 (BMP) */
			uint32_t c = *p++;
			if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 63) << 6) | (p[1] & 63); p += 2; }
			else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 63); p++; }
			w[o++] = (uint16_t)c;
		}
		free(t);
	}
	w[o] = 0;
	s->tnext = k;
	*output = w;
	return lines;
}

int SD_FS_FreeBuffer(void **data)
{
	free(*data);
	*data = NULL;
	return 0;
}

/* the event bits of the recording: the OR of its EVENT= values */
int SD_FS_GetEventCode(sdfs **h)
{
	sdfs *s = *h;
	int k, code = 0;
	if (!s->a) return -1;
	for (k = 0; s->ts >= 0 && k < s->a->s[s->ts].n; k++) {
		char *t = avi_read_text(s->a, s->a->s[s->ts].idx[k]);
		long long e = avi_text_value(t, "EVENT");
		if (e > 0) code |= (int)e;
		free(t);
	}
	return code;
}

/* Stand-in for the maker's MRAVI.dll (its AVI reader/writer), wrapped by Plugin.SDK
 * HS_FileSystem/MRAVI.cs. It reads and writes RIFF AVI files: one video stream (00dc, fourcc H264 or
 * HEVC), audio (01wb, 8 kHz mono 8-bit A-law), text (02tx, the "UTC=…|msUTC=…|GX=…" lines) and an
 * idx1 index. The reader walks the video blocks; audio and text blocks are found "by video": the audio
 * blocks written after a video block up to the next one, and the latest text block before the next one.
 * Only the entry points the C# callers reach are exported. */
#include "riffavi.h"

typedef struct {
	uint32_t id, flags, off, size;
} wr_index;

typedef struct {
	/* reader */
	avi_file *a;
	int vs, as, ts;          /* stream numbers, -1 if absent */
	int v;                   /* current frame (index into the video stream), v == n at the end */
	int a0, a1, t;           /* audio chunks and text chunk of the current frame, -1 if none */
	/* writer */
	FILE *w;
	uint32_t fourcc;
	int channels, bits, samples;
	int width, height, audio, text;
	float fps;
	int tscale, trate;
	int frames, maxv, naudio, maxa, ntext, maxt;
	uint32_t abytes;
	wr_index *ix;
	int nix, cap;
} mravi;

#define MOVI_AT 4096   /* the headers are written in front of LIST movi when the writer closes */

static int cur_video(mravi *m) { return m->a && m->vs >= 0 && m->v >= 0 && m->v < m->a->s[m->vs].n ? m->a->s[m->vs].idx[m->v] : -1; }

int MR_AVI_Init(mravi **h)
{
	*h = calloc(1, sizeof(mravi));
	(*h)->vs = (*h)->as = (*h)->ts = (*h)->a0 = (*h)->a1 = (*h)->t = -1;
	(*h)->channels = 1;
	(*h)->bits = 8;
	(*h)->samples = 8000;
	(*h)->tscale = (*h)->trate = 1;
	(*h)->fourcc = FCC('H', '2', '6', '4');
	return 0;
}

int MR_AVI_Close(mravi **h)
{
	mravi *m = *h;
	avi_free(m->a);
	m->a = NULL;
	m->vs = m->as = m->ts = m->a0 = m->a1 = m->t = -1;
	m->v = 0;
	return 0;
}

int MR_AVI_CloseWriter(mravi **h);

int MR_AVI_Destroy(mravi **h)
{
	MR_AVI_Close(h);
	MR_AVI_CloseWriter(h);
	free(*h);
	*h = NULL;
	return 0;
}

int MR_AVI_Read(mravi **h, const uint16_t *file)
{
	mravi *m = *h;
	char *path = avi_utf16_path(file);
	MR_AVI_Close(h);
	m->a = path ? avi_open(path) : NULL;
	free(path);
	if (!m->a) return -1;
	m->vs = avi_find_stream(m->a, FCC('v', 'i', 'd', 's'), 0);
	m->as = avi_find_stream(m->a, FCC('a', 'u', 'd', 's'), 0);
	m->ts = avi_find_stream(m->a, FCC('t', 'x', 't', 's'), 0);
	if (m->vs < 0) {
		MR_AVI_Close(h);
		return -1;
	}
	return 0;
}

int MR_AVI_GetFPS(mravi **h) { return (*h)->a ? avi_fps((*h)->a, (*h)->vs) : -1; }

int MR_AVI_isKeyFrame(mravi **h)
{
	int g = cur_video(*h);
	return g >= 0 && ((*h)->a->c[g].flags & AVIIF_KEYFRAME) ? 1 : 0;
}

int MR_AVI_GetFrameId(mravi **h) { return (*h)->a ? (*h)->v : -1; }

/* seconds of video: frames / fps, rounded up */
int MR_AVI_GetAviLengthTime(mravi **h)
{
	mravi *m = *h;
	avi_stream *s;
	if (!m->a) return -1;
	s = &m->a->s[m->vs];
	return s->rate ? (int)(((long long)s->n * s->scale + s->rate - 1) / s->rate) : 0;
}

static int goto_frame(mravi *m, int frame)
{
	if (!m->a || frame < 0 || frame >= m->a->s[m->vs].n) return -1;
	m->v = frame;
	return 0;
}

int MR_AVI_GotoFirstVideoBlock(mravi **h) { return goto_frame(*h, 0); }

/* past the last block the position stays at the end, where the block size is 0 */
int MR_AVI_GotoNextVideoBlock(mravi **h)
{
	mravi *m = *h;
	if (!m->a) return -1;
	if (m->v < m->a->s[m->vs].n) m->v++;
	return m->v < m->a->s[m->vs].n ? 0 : -1;
}

/* the frame that starts second sec of the file (sec * fps) */
int MR_AVI_GotoXSecVideoBlock(mravi **h, int sec)
{
	mravi *m = *h;
	avi_stream *s;
	if (!m->a || sec < 0) return -1;
	s = &m->a->s[m->vs];
	return goto_frame(m, s->scale ? (int)((long long)sec * s->rate / s->scale) : 0);
}

/* the key frame before the current one */
int MR_AVI_GotoPreKeyVideoBlock(mravi **h)
{
	mravi *m = *h;
	int f;
	if (!m->a) return -1;
	for (f = m->v - 1; f >= 0; f--)
		if (m->a->c[m->a->s[m->vs].idx[f]].flags & AVIIF_KEYFRAME) return goto_frame(m, f);
	return -1;
}

int MR_AVI_GotoAudioBlockByVideo(mravi **h)
{
	mravi *m = *h;
	m->a0 = cur_video(m) >= 0 ? avi_after_video(m->a, m->as, m->vs, m->v, &m->a1) : -1;
	return m->a0 >= 0 ? 0 : -1;
}

int MR_AVI_GotoTextBlockByVideo(mravi **h)
{
	mravi *m = *h;
	m->t = cur_video(m) >= 0 ? avi_latest_by_video(m->a, m->ts, m->vs, m->v) : -1;
	return m->t >= 0 ? 0 : -1;
}

int MR_AVI_GetCurrVideoBlockSize(mravi **h)
{
	int g = cur_video(*h);
	return g >= 0 ? (int)(*h)->a->c[g].size : 0;
}

int MR_AVI_GetCurrAudioBlockSize(mravi **h) { return (*h)->a0 >= 0 ? (int)(*h)->a->c[(*h)->a0].size : 0; }

int MR_AVI_GetCurrTextBlockSize(mravi **h) { return (*h)->t >= 0 ? (int)(*h)->a->c[(*h)->t].size : 0; }

/* all audio blocks after the current video block, one after another */
int MR_AVI_GetCurrAudioContinuousBlockSize(mravi **h)
{
	mravi *m = *h;
	int g, n = 0;
	if (m->a0 < 0) return 0;
	for (g = m->a0; g <= m->a1; g++)
		if (m->a->c[g].stream == m->as) n += m->a->c[g].size;
	return n;
}

int MR_AVI_GetCurrVideoBlock(mravi **h, unsigned char *buf, int len) { return cur_video(*h) >= 0 ? avi_read((*h)->a, cur_video(*h), buf, len) : -1; }

int MR_AVI_GetCurrAudioBlock(mravi **h, unsigned char *buf, int len) { return (*h)->a0 >= 0 ? avi_read((*h)->a, (*h)->a0, buf, len) : -1; }

int MR_AVI_GetCurrTextBlock(mravi **h, unsigned char *buf, int len) { return (*h)->t >= 0 ? avi_read((*h)->a, (*h)->t, buf, len) : -1; }

int MR_AVI_GetCurrAudioContinuousBlock(mravi **h, unsigned char *buf, int len)
{
	mravi *m = *h;
	int g, n = 0;
	if (m->a0 < 0) return -1;
	for (g = m->a0; g <= m->a1 && n < len; g++)
		if (m->a->c[g].stream == m->as) n += avi_read(m->a, g, buf + n, len - n);
	return n;
}

int MR_AVI_GetTextScaleRate(mravi **h, int *scale, int *rate)
{
	mravi *m = *h;
	if (!m->a || m->ts < 0) return -1;
	*scale = (int)m->a->s[m->ts].scale;
	*rate = (int)m->a->s[m->ts].rate;
	return 0;
}

/* ---- writer ---- */

int MR_AVI_SetFourccWriter(mravi **h, const char *fourcc)
{
	if (!fourcc || strlen(fourcc) != 4) return -1;
	(*h)->fourcc = FCC(fourcc[0], fourcc[1], fourcc[2], fourcc[3]);
	return 0;
}

int MR_AVI_SetAudioInfoWriter(mravi **h, int channels, int bits, int samplesPerSecond)
{
	(*h)->channels = channels;
	(*h)->bits = bits;
	(*h)->samples = samplesPerSecond;
	return 0;
}

int MR_AVI_SetTextScaleRateWriter(mravi **h, int scale, int rate)
{
	if (scale <= 0 || rate <= 0) return -1;
	(*h)->tscale = scale;
	(*h)->trate = rate;
	return 0;
}

int MR_AVI_OpenWriter(mravi **h, const char *fileName, int width, int height, float fps, int isNeedAudio, int isNeedText)
{
	mravi *m = *h;
	char *path;
	static const unsigned char movi[12] = { 'L', 'I', 'S', 'T', 0, 0, 0, 0, 'm', 'o', 'v', 'i' };
	if (m->w || !fileName || fps <= 0) return -1;
	path = strdup(fileName);
	avi_fix_path(path);
	m->w = fopen(path, "w+b");
	free(path);
	if (!m->w) return -1;
	m->width = width;
	m->height = height;
	m->fps = fps;
	m->audio = isNeedAudio != 0;
	m->text = isNeedText != 0;
	m->frames = m->maxv = m->naudio = m->maxa = m->ntext = m->maxt = m->nix = 0;
	m->abytes = 0;
	fseeko(m->w, MOVI_AT, SEEK_SET);
	fwrite(movi, 1, 12, m->w);
	return 0;
}

static void put32(unsigned char **p, uint32_t v) { (*p)[0] = v; (*p)[1] = v >> 8; (*p)[2] = v >> 16; (*p)[3] = v >> 24; *p += 4; }
static void put16(unsigned char **p, uint32_t v) { (*p)[0] = v; (*p)[1] = v >> 8; *p += 2; }

static int add_chunk(mravi *m, uint32_t id, const unsigned char *buf, int len, uint32_t flags)
{
	unsigned char hd[8], *p = hd;
	static const unsigned char pad = 0;
	int64_t at;
	if (!m->w || len < 0 || (len > 0 && !buf)) return -1;
	at = ftello(m->w);
	put32(&p, id);
	put32(&p, len);
	if (fwrite(hd, 1, 8, m->w) != 8 || fwrite(buf, 1, len, m->w) != (size_t)len) return -1;
	if (len & 1) fwrite(&pad, 1, 1, m->w);
	if (m->nix == m->cap) {
		m->cap = m->cap ? m->cap * 2 : 1024;
		m->ix = realloc(m->ix, m->cap * sizeof(wr_index));
	}
	/* idx1 offsets count from the "movi" fourcc */
	m->ix[m->nix++] = (wr_index){ id, flags, (uint32_t)(at - (MOVI_AT + 8)), (uint32_t)len };
	return 0;
}

int MR_AVI_AddFrameWriter2(mravi **h, const unsigned char *buf, int len, int key)
{
	mravi *m = *h;
	if (add_chunk(m, FCC('0', '0', 'd', 'c'), buf, len, key ? AVIIF_KEYFRAME : 0) != 0) return -1;
	m->frames++;
	if (len > m->maxv) m->maxv = len;
	return 0;
}

int MR_AVI_AddAudioWriter(mravi **h, const unsigned char *buf, int len)
{
	mravi *m = *h;
	if (!m->audio || add_chunk(m, FCC('0', '1', 'w', 'b'), buf, len, AVIIF_KEYFRAME) != 0) return -1;
	m->naudio++;
	m->abytes += len;
	if (len > m->maxa) m->maxa = len;
	return 0;
}

int MR_AVI_AddTextWriter(mravi **h, const unsigned char *buf, int len)
{
	mravi *m = *h;
	uint32_t id = m->audio ? FCC('0', '2', 't', 'x') : FCC('0', '1', 't', 'x');
	if (!m->text || add_chunk(m, id, buf, len, AVIIF_KEYFRAME) != 0) return -1;
	m->ntext++;
	if (len > m->maxt) m->maxt = len;
	return 0;
}

static unsigned char *put_strh(unsigned char *p, uint32_t type, uint32_t handler, uint32_t scale, uint32_t rate, uint32_t length, uint32_t bufsize, uint32_t sample, int w, int hgt)
{
	put32(&p, FCC('s', 't', 'r', 'h'));
	put32(&p, 56);
	put32(&p, type);
	put32(&p, handler);
	put32(&p, 0);          /* flags */
	put32(&p, 0);          /* priority, language */
	put32(&p, 0);          /* initial frames */
	put32(&p, scale);
	put32(&p, rate);
	put32(&p, 0);          /* start */
	put32(&p, length);
	put32(&p, bufsize);
	put32(&p, 0xFFFFFFFF); /* quality */
	put32(&p, sample);
	put16(&p, 0);
	put16(&p, 0);
	put16(&p, w);
	put16(&p, hgt);
	return p;
}

/* writes idx1, then the headers in front of LIST movi, the rest of the header room as JUNK */
int MR_AVI_CloseWriter(mravi **h)
{
	mravi *m = *h;
	unsigned char hdr[MOVI_AT], *p = hdr, *hdrl, *strl;
	uint32_t usec, scale = 1000, rate, streams;
	int64_t end;
	int i;
	if (!m->w) return -1;
	end = ftello(m->w);
	/* size of LIST movi */
	fseeko(m->w, MOVI_AT + 4, SEEK_SET);
	p = hdr;
	put32(&p, (uint32_t)(end - (MOVI_AT + 8)));
	fwrite(hdr, 1, 4, m->w);
	fseeko(m->w, end, SEEK_SET);
	p = hdr;
	put32(&p, FCC('i', 'd', 'x', '1'));
	put32(&p, m->nix * 16);
	fwrite(hdr, 1, 8, m->w);
	for (i = 0; i < m->nix; i++) {
		p = hdr;
		put32(&p, m->ix[i].id);
		put32(&p, m->ix[i].flags);
		put32(&p, m->ix[i].off);
		put32(&p, m->ix[i].size);
		fwrite(hdr, 1, 16, m->w);
	}
	end = ftello(m->w);

	rate = (uint32_t)(m->fps * 1000 + 0.5f);
	usec = (uint32_t)(1000000.0 / m->fps + 0.5);
	streams = 1 + m->audio + m->text;
	memset(hdr, 0, sizeof(hdr));
	p = hdr;
	put32(&p, FCC('R', 'I', 'F', 'F'));
	put32(&p, (uint32_t)(end - 8));
	put32(&p, FCC('A', 'V', 'I', ' '));
	hdrl = p;
	put32(&p, FCC('L', 'I', 'S', 'T'));
	put32(&p, 0);
	put32(&p, FCC('h', 'd', 'r', 'l'));
	put32(&p, FCC('a', 'v', 'i', 'h'));
	put32(&p, 56);
	put32(&p, usec);
	put32(&p, 0);          /* max bytes per sec */
	put32(&p, 0);          /* padding */
	put32(&p, 0x10);       /* AVIF_HASINDEX */
	put32(&p, m->frames);
	put32(&p, 0);
	put32(&p, streams);
	put32(&p, m->maxv);
	put32(&p, m->width);
	put32(&p, m->height);
	p += 16;
	/* video */
	strl = p;
	put32(&p, FCC('L', 'I', 'S', 'T'));
	put32(&p, 0);
	put32(&p, FCC('s', 't', 'r', 'l'));
	p = put_strh(p, FCC('v', 'i', 'd', 's'), m->fourcc, scale, rate, m->frames, m->maxv, 0, m->width, m->height);
	put32(&p, FCC('s', 't', 'r', 'f'));
	put32(&p, 40);
	put32(&p, 40);
	put32(&p, m->width);
	put32(&p, m->height);
	put16(&p, 1);
	put16(&p, 24);
	put32(&p, m->fourcc);
	put32(&p, m->width * m->height * 3);
	p += 16;
	{ unsigned char *q = strl + 4; put32(&q, (uint32_t)(p - strl - 8)); }
	if (m->audio) {
		uint32_t align = m->channels * m->bits / 8;
		strl = p;
		put32(&p, FCC('L', 'I', 'S', 'T'));
		put32(&p, 0);
		put32(&p, FCC('s', 't', 'r', 'l'));
		p = put_strh(p, FCC('a', 'u', 'd', 's'), 0, align ? align : 1, m->samples * (align ? align : 1), align ? m->abytes / align : m->abytes, m->maxa, align, 0, 0);
		put32(&p, FCC('s', 't', 'r', 'f'));
		put32(&p, 18);
		put16(&p, m->bits == 8 ? 6 : 1); /* WAVE_FORMAT_ALAW for 8-bit, else PCM */
		put16(&p, m->channels);
		put32(&p, m->samples);
		put32(&p, m->samples * align);
		put16(&p, align);
		put16(&p, m->bits);
		put16(&p, 0);
		{ unsigned char *q = strl + 4; put32(&q, (uint32_t)(p - strl - 8)); }
	}
	if (m->text) {
		strl = p;
		put32(&p, FCC('L', 'I', 'S', 'T'));
		put32(&p, 0);
		put32(&p, FCC('s', 't', 'r', 'l'));
		p = put_strh(p, FCC('t', 'x', 't', 's'), 0, m->tscale, m->trate, m->ntext, m->maxt, 0, 0, 0);
		{ unsigned char *q = strl + 4; put32(&q, (uint32_t)(p - strl - 8)); }
	}
	{ unsigned char *q = hdrl + 4; put32(&q, (uint32_t)(p - hdrl - 8)); }
	put32(&p, FCC('J', 'U', 'N', 'K'));
	put32(&p, (uint32_t)(hdr + MOVI_AT - p - 4));
	fseeko(m->w, 0, SEEK_SET);
	i = fwrite(hdr, 1, MOVI_AT, m->w) == MOVI_AT ? 0 : -1;
	if (fclose(m->w) != 0) i = -1;
	m->w = NULL;
	free(m->ix);
	m->ix = NULL;
	m->nix = m->cap = 0;
	return i;
}

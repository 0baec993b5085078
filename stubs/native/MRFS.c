/* Stand-in for the maker's MRFS.dll (the DVR's own disk file system: a device), wrapped by
 * Plugin.SDK HS_FileSystem/MRFS.cs. The "disk" is the folder named by the environment variable
 * MRFS_DISK (searched with its sub-folders), holding per-channel recordings in MRAVI's format named
 * "[DATE(y-m-d)TIME(h-m-s)]CHnn.avi" (UTC, nn from 01). A recording starts at the UTC/msUTC of its
 * first text line (else at the time in its name) and its frames follow at its frame rate. The hour list,
 * the seconds of an hour that hold video, the per-channel play (start at a UTC, next frame across the
 * channel's files, I-frame flag, UTC and ms, FPS) and the text by UTC come from those files. Initial fails when the folder is missing, as the
 * DLL does with no disk. Only the entry points the C# callers reach are exported. */
#include "riffavi.h"
#include <dirent.h>
#include <sys/stat.h>
#include <time.h>
#include <strings.h>

#define MAX_CH 12

typedef struct {
	char *path;
	int ch;
	long long start, end;    /* UTC in microseconds */
	int nt;                  /* text lines with UTC=, loaded on first use; -1 before */
	long long *tt;
	char **tl;
} disk_file;

typedef struct {
	int open, file, cur, first, mode;
	avi_file *a;
	int vs, as;
} play_ch;

typedef struct {
	disk_file *f;
	int nf, cap;
	play_ch p[MAX_CH];
	char *hours, *all, *secs;
} mrfs;

static void add_file(mrfs *m, const char *path, const char *name)
{
	int y, mo, d, hh, mi, ss, ch, n = 0;
	struct tm tm = { 0 };
	avi_file *a;
	disk_file *f;
	int vs, ts;
	long long start;
	if (sscanf(name, "[DATE(%d-%d-%d)TIME(%d-%d-%d)]CH%d%n", &y, &mo, &d, &hh, &mi, &ss, &ch, &n) != 7 || strcasecmp(name + n, ".avi") != 0 || ch < 1 || ch > MAX_CH)
		return;
	if (!(a = avi_open(path))) return;
	vs = avi_find_stream(a, FCC('v', 'i', 'd', 's'), 0);
	ts = avi_find_stream(a, FCC('t', 'x', 't', 's'), 0);
	if (vs < 0 || a->s[vs].n == 0) {
		avi_free(a);
		return;
	}
	tm.tm_year = y - 1900;
	tm.tm_mon = mo - 1;
	tm.tm_mday = d;
	tm.tm_hour = hh;
	tm.tm_min = mi;
	tm.tm_sec = ss;
	start = avi_start_us(a, vs, ts);
	if (start < 0) start = (long long)timegm(&tm) * 1000000;
	if (m->nf == m->cap) {
		m->cap = m->cap ? m->cap * 2 : 64;
		m->f = realloc(m->f, m->cap * sizeof(disk_file));
	}
	f = &m->f[m->nf++];
	memset(f, 0, sizeof(*f));
	f->path = strdup(path);
	f->ch = ch - 1;
	f->start = start;
	f->end = start + avi_frame_us(a, vs, a->s[vs].n);
	f->nt = -1;
	avi_free(a);
}

static void scan(mrfs *m, const char *dir)
{
	DIR *d = opendir(dir);
	struct dirent *e;
	struct stat st;
	if (!d) return;
	while ((e = readdir(d)) != NULL) {
		char *p;
		if (e->d_name[0] == '.') continue;
		p = malloc(strlen(dir) + strlen(e->d_name) + 2);
		sprintf(p, "%s/%s", dir, e->d_name);
		if (stat(p, &st) == 0 && S_ISDIR(st.st_mode)) scan(m, p);
		else add_file(m, p, e->d_name);
		free(p);
	}
	closedir(d);
}

static int by_channel_time(const void *x, const void *y)
{
	const disk_file *a = x, *b = y;
	if (a->ch != b->ch) return a->ch - b->ch;
	return a->start < b->start ? -1 : a->start > b->start;
}

int MR_FS_Initial(mrfs **h)
{
	const char *disk = getenv("MRFS_DISK");
	struct stat st;
	mrfs *m;
	*h = NULL;
	if (!disk || stat(disk, &st) != 0 || !S_ISDIR(st.st_mode)) return -1;
	m = calloc(1, sizeof(mrfs));
	scan(m, disk);
	qsort(m->f, m->nf, sizeof(disk_file), by_channel_time);
	*h = m;
	return 0;
}

int MR_FS_Check(mrfs **h) { return *h ? 0 : -1; }

static play_ch *play(mrfs *m, int handle) { return handle >= 0 && handle < MAX_CH && m->p[handle].open ? &m->p[handle] : NULL; }

int MR_FS_Close(mrfs **h, int handle)
{
	play_ch *p = play(*h, handle);
	if (!p) return -1;
	avi_free(p->a);
	memset(p, 0, sizeof(*p));
	return 0;
}

int MR_FS_CloseAll(mrfs **h)
{
	int i;
	for (i = 0; i < MAX_CH; i++) MR_FS_Close(h, i);
	return 0;
}

int MR_FS_Destroy(mrfs **h)
{
	mrfs *m = *h;
	int i, k;
	MR_FS_CloseAll(h);
	for (i = 0; i < m->nf; i++) {
		for (k = 0; k < m->f[i].nt; k++) free(m->f[i].tl[k]);
		free(m->f[i].tl);
		free(m->f[i].tt);
		free(m->f[i].path);
	}
	free(m->f);
	free(m->hours);
	free(m->all);
	free(m->secs);
	free(m);
	*h = NULL;
	return 0;
}

/* the play handle of a channel is its number; the DVR has MAX_CH channels, StartPlay fails on one
 * without recordings */
int MR_FS_Open(mrfs **h, int channel)
{
	mrfs *m = *h;
	if (channel < 0 || channel >= MAX_CH) return -1;
	MR_FS_Close(h, channel);
	m->p[channel].open = 1;
	m->p[channel].file = -1;
	m->p[channel].cur = -1;
	m->p[channel].mode = 1;
	return channel;
}

static int open_file(mrfs *m, play_ch *p, int file)
{
	avi_free(p->a);
	p->a = avi_open(m->f[file].path);
	p->file = file;
	p->cur = -1;
	if (!p->a) return -1;
	p->vs = avi_find_stream(p->a, FCC('v', 'i', 'd', 's'), 0);
	p->as = avi_find_stream(p->a, FCC('a', 'u', 'd', 's'), 0);
	return 0;
}

static int is_key(play_ch *p, int frame) { return p->a->c[p->a->s[p->vs].idx[frame]].flags & AVIIF_KEYFRAME; }

/* plays from the key frame at or before utc (or the first recording after it); returns its UTC */
int MR_FS_StartPlay(mrfs **h, int handle, uint32_t utc, int mode)
{
	mrfs *m = *h;
	play_ch *p = play(m, handle);
	long long t = (long long)utc * 1000000;
	avi_stream *s;
	int i, frame = 0;
	if (!p) return -1;
	for (i = 0; i < m->nf; i++)
		if (m->f[i].ch == handle && m->f[i].end > t) break;
	if (i == m->nf || open_file(m, p, i) != 0) return -1;
	s = &p->a->s[p->vs];
	if (t > m->f[i].start && s->scale) frame = (int)((t - m->f[i].start) * s->rate / (1000000LL * s->scale));
	if (frame >= s->n) frame = s->n - 1;
	while (frame > 0 && !is_key(p, frame)) frame--;
	p->cur = frame;
	p->first = 1;
	p->mode = mode;
	return (int)((m->f[i].start + avi_frame_us(p->a, p->vs, frame)) / 1000000);
}

int MR_FS_ChangePlayMode(mrfs **h, int handle, int mode)
{
	if (handle < 0 || handle >= MAX_CH) return -1;
	(*h)->p[handle].mode = mode;
	return 0;
}

/* mode 0: key frames only, below 0: key frames backwards, else every frame; goes on into the
 * channel's next (or previous) recording */
int MR_FS_GetNextFrame(mrfs **h, int handle)
{
	mrfs *m = *h;
	play_ch *p = play(m, handle);
	int f, dir;
	if (!p || !p->a || p->cur < 0) return -1;
	if (p->first) {
		p->first = 0;
		return 0;
	}
	dir = p->mode < 0 ? -1 : 1;
	for (f = p->cur + dir;; f += dir) {
		if (f < 0 || f >= p->a->s[p->vs].n) {
			int next = p->file + dir;
			if (next < 0 || next >= m->nf || m->f[next].ch != handle || open_file(m, p, next) != 0) {
				p->cur = -1;
				return -1;
			}
			f = dir > 0 ? 0 : p->a->s[p->vs].n - 1;
		}
		if (p->mode > 0 || is_key(p, f)) break;
	}
	p->cur = f;
	return 0;
}

static int cur_chunk(mrfs *m, int handle, play_ch **pp)
{
	play_ch *p = play(m, handle);
	*pp = p;
	return p && p->a && p->cur >= 0 ? p->a->s[p->vs].idx[p->cur] : -1;
}

int MR_FS_GetVideoData(mrfs **h, int handle, unsigned char *buf, int size)
{
	play_ch *p;
	int g = cur_chunk(*h, handle, &p);
	if (g < 0 || (int)p->a->c[g].size > size) return -1;
	return avi_read(p->a, g, buf, size);
}

/* the audio blocks written after the frame */
int MR_FS_GetAudioData(mrfs **h, int handle, unsigned char *buf, int size)
{
	play_ch *p;
	int g = cur_chunk(*h, handle, &p), first, last, n = 0;
	if (g < 0) return -1;
	for (first = avi_after_video(p->a, p->as, p->vs, p->cur, &last); first >= 0 && first <= last && n < size; first++)
		if (p->a->c[first].stream == p->as) n += avi_read(p->a, first, buf + n, size - n);
	return n;
}

static long long frame_time(mrfs *m, int handle)
{
	play_ch *p;
	if (cur_chunk(m, handle, &p) < 0) return -1;
	return m->f[p->file].start + avi_frame_us(p->a, p->vs, p->cur);
}

uint32_t MR_FS_GetFrameUTC(mrfs **h, int handle)
{
	long long t = frame_time(*h, handle);
	return t < 0 ? 0 : (uint32_t)(t / 1000000);
}

uint32_t MR_FS_GetFrameUTCms(mrfs **h, int handle)
{
	long long t = frame_time(*h, handle);
	return t < 0 ? 0xFFFFFFFF : (uint32_t)(t / 1000 % 1000);
}

unsigned char MR_FS_IsIFrame(mrfs **h, int handle)
{
	play_ch *p;
	return cur_chunk(*h, handle, &p) >= 0 && is_key(p, p->cur) ? 1 : 0;
}

uint32_t MR_FS_GetFPS(mrfs **h, int handle)
{
	play_ch *p = play(*h, handle);
	return p && p->a ? (uint32_t)avi_fps(p->a, p->vs) : 0;
}

static int cmp_ll(const void *x, const void *y)
{
	long long a = *(const long long *)x, b = *(const long long *)y;
	return a < b ? -1 : a > b;
}

/* the starts of the hours that hold recordings, one a line */
char *MR_FS_GetHourList(mrfs **h)
{
	mrfs *m = *h;
	long long *hours = NULL, t;
	int n = 0, i, k, o = 0;
	for (i = 0; i < m->nf; i++)
		for (t = m->f[i].start / 3600000000LL; t <= (m->f[i].end - 1) / 3600000000LL; t++) {
			hours = realloc(hours, (n + 1) * sizeof(long long));
			hours[n++] = t * 3600;
		}
	qsort(hours, n, sizeof(long long), cmp_ll);
	free(m->hours);
	m->hours = malloc(n * 12 + 1);
	m->hours[0] = 0;
	for (i = 0; i < n; i = k) {
		o += sprintf(m->hours + o, o ? "\n%lld" : "%lld", hours[i]);
		for (k = i + 1; k < n && hours[k] == hours[i]; k++);
	}
	free(hours);
	return m->hours;
}

/* one character a second for the hour from utc: '1' where a recording of any channel has the
 * second, else '0' */
char *MR_FS_GetSecList(mrfs **h, uint32_t utc)
{
	mrfs *m = *h;
	long long t = (long long)utc * 1000000;
	int i, s;
	free(m->secs);
	m->secs = malloc(3601);
	memset(m->secs, '0', 3600);
	m->secs[3600] = 0;
	for (i = 0; i < m->nf; i++)
		for (s = 0; s < 3600; s++)
			if (m->f[i].start < t + (s + 1) * 1000000LL && m->f[i].end > t + s * 1000000LL)
				m->secs[s] = '1';
	return m->secs;
}

static void load_text(disk_file *f)
{
	avi_file *a;
	int ts, k;
	f->nt = 0;
	if (!(a = avi_open(f->path))) return;
	ts = avi_find_stream(a, FCC('t', 'x', 't', 's'), 0);
	for (k = 0; ts >= 0 && k < a->s[ts].n; k++) {
		char *t = avi_read_text(a, a->s[ts].idx[k]);
		long long utc = avi_text_value(t, "UTC"), ms = avi_text_value(t, "msUTC");
		if (utc < 0) {
			free(t);
			continue;
		}
		f->tt = realloc(f->tt, (f->nt + 1) * sizeof(long long));
		f->tl = realloc(f->tl, (f->nt + 1) * sizeof(char *));
		f->tt[f->nt] = utc * 1000000 + (ms > 0 ? ms : 0) * 1000;
		f->tl[f->nt++] = t;
	}
	avi_free(a);
}

/* the latest text line at or before utc.ms, from the first channel recording then */
int MR_FS_GetTextData2(mrfs **h, uint32_t utc, int msTime, unsigned char *buf, int size)
{
	mrfs *m = *h;
	long long t = (long long)utc * 1000000 + (long long)msTime * 1000;
	int i, k, n;
	for (i = 0; i < m->nf; i++) {
		disk_file *f = &m->f[i];
		if (f->start > t || f->end <= t) continue;
		if (f->nt < 0) load_text(f);
		for (k = f->nt - 1; k >= 0 && f->tt[k] > t; k--);
		if (k < 0 || size <= 0) continue;
		n = (int)strlen(f->tl[k]);
		if (n > size - 1) n = size - 1;
		memcpy(buf, f->tl[k], n);
		buf[n] = 0;
		return n;
	}
	return -1;
}

/* every text line of [utc, utc + count) seconds, one a line (UTF-8), from the first channel that has
 * any; FillArray only asks the DLL to keep them for GetTextData2, which this one reads from the files */
char *MR_FS_GetAllTextData2(mrfs **h, uint32_t utc, int count, int FillArray)
{
	mrfs *m = *h;
	long long t0 = (long long)utc * 1000000, t1 = t0 + (long long)count * 1000000;
	size_t o = 0, cap = 1;
	int ch, i, k;
	free(m->all);
	m->all = malloc(cap);
	m->all[0] = 0;
	for (ch = 0; ch < MAX_CH && o == 0; ch++)
		for (i = 0; i < m->nf; i++) {
			disk_file *f = &m->f[i];
			if (f->ch != ch || f->end <= t0 || f->start >= t1) continue;
			if (f->nt < 0) load_text(f);
			for (k = 0; k < f->nt; k++) {
				size_t n = strlen(f->tl[k]);
				if (f->tt[k] < t0 || f->tt[k] >= t1) continue;
				if (o + n + 2 > cap) {
					cap = (o + n + 2) * 2;
					m->all = realloc(m->all, cap);
				}
				o += sprintf(m->all + o, o ? "\n%s" : "%s", f->tl[k]);
			}
		}
	return m->all;
}

/* Stand-in for StreamPlayer.dll, the DVR maker's live-stream client that draws a split video window
 * (wrapper: 005 MelbeFen GarvoZo/DvrLivePlay.cs). There is no relay server and no video here: the
 * window keeps its relay address, split mode, page, size and mute state, and each of its 64 tiles the
 * stream it was told to play (DVR, gateway, port, camera, timeout, title, uid) until it is stopped.
 * A snapshot is a blank (black) BMP of the window's size; the current text lists the tiles of the page
 * that play (0) or not (1). Each call that carries data is printed (garvozo.h). */
#include "garvozo.h"

#define TILES 64

typedef struct {
	int playing, port, camera, timeout;
	char ip[64], gateway[64], title[128], uid[64];
} tile;

typedef struct {
	void *container, *form;
	char rsip[64];
	int rsport, mode, page, width, height, mute;
	tile t[TILES];
	uint16_t text[1024];
} wall;

/* the C# ProgressCallback (StdCall, which is the one convention on x86-64) */
typedef void (*progress_cb)(const uint16_t *value);
static progress_cb progress;	/* kept; the stand-in has no stream data to send through it */

void SetCallBack(progress_cb f)
{
	progress = f;
}

void CreateVideoWindow(wall **handle, void *hform, const char *RSIP, int RSPort, void *fhnd)
{
	wall *w = calloc(1, sizeof(wall));
	w->container = hform;
	w->form = fhnd;
	snprintf(w->rsip, sizeof(w->rsip), "%s", RSIP ? RSIP : "");
	w->rsport = RSPort;
	w->mode = 1;
	*handle = w;
	SAY("[StreamPlayer] window for relay %s:%d", w->rsip, RSPort);
}

void InitVideoWindow(wall **handle, int isplitmode)
{
	(*handle)->mode = isplitmode;
	(*handle)->page = 0;
	SAY("[StreamPlayer] split %d", isplitmode);
}

void ChangeModeAndPage(wall **handle, int Mode, int Page)
{
	(*handle)->mode = Mode;
	(*handle)->page = Page;
	SAY("[StreamPlayer] split %d page %d", Mode, Page);
}

void ResizeVideoWindow(wall **handle, int width, int height)
{
	(*handle)->width = width;
	(*handle)->height = height;
}

void Play(wall **handle, const char *IP, const char *GateWayIP, int Port, int CameraID, int DisplayCH, int Timeout,
		const uint16_t *chtitle, const char *uid)
{
	tile *t;
	if (DisplayCH < 0 || DisplayCH >= TILES) {
		SAY("[StreamPlayer] no tile %d", DisplayCH);
		return;
	}
	t = &(*handle)->t[DisplayCH];
	t->playing = 1;
	snprintf(t->ip, sizeof(t->ip), "%s", IP ? IP : "");
	snprintf(t->gateway, sizeof(t->gateway), "%s", GateWayIP ? GateWayIP : "");
	snprintf(t->uid, sizeof(t->uid), "%s", uid ? uid : "");
	w2u(chtitle, t->title, sizeof(t->title));
	t->port = Port;
	t->camera = CameraID;
	t->timeout = Timeout;
	SAY("[StreamPlayer] tile %d plays %s:%d (gateway %s) camera %d, %d ms, \"%s\", uid %s", DisplayCH, t->ip, Port,
			t->gateway, CameraID, Timeout, t->title, t->uid);
}

/* stops the tiles that play the stream of uid (and camera, unless camera < 0) */
static void stop(wall *w, const char *uid, int camera, const char *how)
{
	int i, n = 0;
	for (i = 0; i < TILES; i++)
		if (w->t[i].playing && (!uid || strcmp(w->t[i].uid, uid) == 0) && (camera < 0 || w->t[i].camera == camera)) {
			w->t[i].playing = 0;
			n++;
		}
	SAY("[StreamPlayer] %s: %d tile(s) stopped", how, n);
}

void StopByOneChannel(wall **handle, const char *RID, int physicalCHID)
{
	stop(*handle, RID ? RID : "", physicalCHID, "stop one channel");
}

/* the tile under the mouse: no mouse reaches the stand-in, so none is */
void StopByMouse(wall **handle)
{
	SAY("[StreamPlayer] stop by mouse: no tile under the mouse");
}

void StopByRID(wall **handle, const char *RID)
{
	stop(*handle, RID ? RID : "", -1, "stop by RID");
}

void Stop_All(wall **handle)
{
	stop(*handle, NULL, -1, "stop all");
}

intptr_t Mute(wall **handle, int IsMute)
{
	(*handle)->mute = IsMute != 0;
	SAY("[StreamPlayer] IsMute %d", (*handle)->mute);
	return (*handle)->mute;
}

/* direct 0 = up, 1 = down; the wall holds TILES tiles; answers the page shown */
intptr_t PageUpDown(wall **handle, int direct)
{
	wall *w = *handle;
	int pages = w->mode > 0 ? (TILES + w->mode - 1) / w->mode : 1;
	if (direct == 0 && w->page > 0)
		w->page--;
	else if (direct == 1 && w->page < pages - 1)
		w->page++;
	SAY("[StreamPlayer] page %d of %d", w->page, pages);
	return w->page;
}

void SnapShot(wall **handle, const uint16_t *path)
{
	wall *w = *handle;
	char name[1024];
	int row = (w->width * 3 + 3) & ~3;
	uint32_t size = 54 + row * w->height;
	unsigned char h[54] = { 'B', 'M' }, *pixels = calloc(1, (size_t)row * w->height + 1);
	FILE *f = fopen(w2u(path, name, sizeof(name)), "wb");
	memcpy(h + 2, &size, 4);
	h[10] = 54;
	h[14] = 40;
	memcpy(h + 18, &w->width, 4);
	memcpy(h + 22, &w->height, 4);
	h[26] = 1;
	h[28] = 24;
	if (f) {
		fwrite(h, 1, 54, f);
		fwrite(pixels, 1, (size_t)row * w->height, f);
		fclose(f);
	}
	free(pixels);
	SAY("[StreamPlayer] snapshot %dx%d %s %s", w->width, w->height, f ? "written to" : "cannot write", name);
}

/* ch 0: the tiles of the page that play ("tile: title"), 1: those that do not */
intptr_t GetCurrentText(wall **handle, int ch)
{
	wall *w = *handle;
	char s[1024] = "", one[160];
	int i;
	for (i = w->page * w->mode; i < (w->page + 1) * w->mode && i < TILES; i++)
		if (w->t[i].playing == (ch == 0)) {
			snprintf(one, sizeof(one), ch == 0 ? "%s%d: %s" : "%s%d", *s ? ", " : "", i, w->t[i].title);
			strncat(s, one, sizeof(s) - strlen(s) - 1);
		}
	return (intptr_t)u2w(s, w->text, sizeof(w->text) / 2);
}

void PaintVideoWindow(wall **handle)
{
}

int DestroydVideoWindow(wall **handle)
{
	free(*handle);
	*handle = NULL;
	SAY("[StreamPlayer] window destroyed");
	return 0;
}

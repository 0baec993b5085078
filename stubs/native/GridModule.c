/* Stand-in for GridModule.dll, the DVR maker's grid player: a window of video tiles that plays live
 * and recorded streams from DVRs (wrapper: 005 MelbeFen GarvoZo/PlayerManager.cs, StdCall). There
 * are no DVRs and no video here: the grid keeps its mode (PlayerManager.enumCH: 0..5 = 1, 4, 8, 16, 32,
 * 64 tiles), its colours and, for each of its 64 tiles, the stream it was told to play (live, or
 * playback from a time) and its title, until it is stopped. No mouse reaches it, so the first tile
 * stays selected. Each call that carries data is printed (garvozo.h). */
#include "garvozo.h"

#define TILES 64

typedef struct {
	int state, dev, port, camera, section, timeout;	/* state 0 idle, 1 live, 2 playback */
	unsigned int timestamp;
	char ip[64], title[128], uid[64];
} tile;

typedef struct {
	int mode, selected;
	char colour[3][2][32];	/* title, border, frame: text/selected and background/unselected */
	tile t[TILES];
	uint16_t text[256];
} grid;

static const int tiles_of_mode[] = { 1, 4, 8, 16, 32, 64 };

void *svLib_Init2(grid **handle)
{
	*handle = calloc(1, sizeof(grid));
	SAY("[GridModule] grid opened");
	return *handle;
}

void svLib_Close2(grid **handle)
{
	if (!*handle) {
		SAY("[GridModule] close: no grid open");
		return;
	}
	free(*handle);
	*handle = NULL;
	SAY("[GridModule] grid closed");
}

static tile *start(grid *g, int state, const uint16_t *IP, int Port, int DevIndex, int CameraID, int DisplayCH,
		int Timeout, const uint16_t *chtitle, const uint16_t *uid)
{
	tile *t;
	if (DisplayCH < 0 || DisplayCH >= TILES)
		return NULL;
	t = &g->t[DisplayCH];
	t->state = state;
	w2u(IP, t->ip, sizeof(t->ip));
	w2u(chtitle, t->title, sizeof(t->title));
	w2u(uid, t->uid, sizeof(t->uid));
	t->port = Port;
	t->dev = DevIndex;
	t->camera = CameraID;
	t->timeout = Timeout;
	return t;
}

void svLib_Create_Play2(grid **handle, const uint16_t *IP, int Port, int DevIndex, int CameraID, int DisplayCH,
		int Timeout, const uint16_t *chtitle, const uint16_t *uid)
{
	tile *t = start(*handle, 1, IP, Port, DevIndex, CameraID, DisplayCH, Timeout, chtitle, uid);
	if (t)
		SAY("[GridModule] tile %d live %s:%d device %d camera %d, %d ms, \"%s\", uid %s", DisplayCH, t->ip, Port,
				DevIndex, CameraID, Timeout, t->title, t->uid);
}

int svLib_CreatePlayBack_Play2(grid **handle, const uint16_t *IP, int Port, int DevIndex, int CameraID, int DisplayCH,
		int SectionID, unsigned int timestamp, int Timeout, const uint16_t *chtitle, const uint16_t *uid)
{
	tile *t = start(*handle, 2, IP, Port, DevIndex, CameraID, DisplayCH, Timeout, chtitle, uid);
	if (!t)
		return 0;
	t->section = SectionID;
	t->timestamp = timestamp;
	SAY("[GridModule] tile %d playback %s:%d device %d camera %d section %d from %u, %d ms, \"%s\", uid %s", DisplayCH,
			t->ip, Port, DevIndex, CameraID, SectionID, timestamp, Timeout, t->title, t->uid);
	return 1;
}

void svLib_Stop2(grid **handle, int DevIndex, int CH)
{
	if (CH >= 0 && CH < TILES && (*handle)->t[CH].dev == DevIndex)
		(*handle)->t[CH].state = 0;
	SAY("[GridModule] tile %d stopped", CH);
}

void svLib_Stop_All2(grid **handle, int DevIndex)
{
	int i;
	for (i = 0; i < TILES; i++)
		if ((*handle)->t[i].dev == DevIndex)
			(*handle)->t[i].state = 0;
	SAY("[GridModule] device %d stopped", DevIndex);
}

void svLib_ChangeMode2(grid **handle, int iMode)
{
	(*handle)->mode = iMode;
	SAY("[GridModule] mode %d", iMode);
}

void svLib_Resize2(grid **handle)
{
	SAY("[GridModule] tiles laid out again");
}

/* "title: live|playback ip:port camera n", or the title alone on an idle tile */
intptr_t svLib_GetCurrentText2(grid **handle, int DisplayCH)
{
	grid *g = *handle;
	char s[256] = "";
	tile *t = DisplayCH >= 0 && DisplayCH < TILES ? &g->t[DisplayCH] : NULL;
	if (t && t->state)
		snprintf(s, sizeof(s), "%s: %s %s:%d camera %d", t->title, t->state == 1 ? "live" : "playback", t->ip, t->port,
				t->camera);
	else if (t)
		snprintf(s, sizeof(s), "%s", t->title);
	return (intptr_t)u2w(s, g->text, sizeof(g->text) / 2);
}

int svLib_SetTitle(grid **handle, int DisplayCH, const uint16_t *content)
{
	if (DisplayCH < 0 || DisplayCH >= TILES)
		return 0;
	w2u(content, (*handle)->t[DisplayCH].title, sizeof((*handle)->t[DisplayCH].title));
	return 1;
}

static void colours(grid *g, int which, const char *a, const char *b, const char *name)
{
	snprintf(g->colour[which][0], sizeof(g->colour[which][0]), "%s", a ? a : "");
	snprintf(g->colour[which][1], sizeof(g->colour[which][1]), "%s", b ? b : "");
	SAY("[GridModule] %s colours %s / %s", name, g->colour[which][0], g->colour[which][1]);
}

void svLib_SetTitleColor2(grid **handle, const char *text, const char *background)
{
	colours(*handle, 0, text, background, "title");
}

void svLib_SetBorderColor2(grid **handle, const char *text, const char *background)
{
	colours(*handle, 1, text, background, "border");
}

void svLib_SetFrameColor2(grid **handle, const char *selected, const char *unselected)
{
	colours(*handle, 2, selected, unselected, "frame");
}

int svLib_GetSelectedChannel2(grid **handle)
{
	return (*handle)->selected;
}

/* the number of tiles the mode shows */
int svLib_GetDisplayCH(grid **handle)
{
	int m = (*handle)->mode;
	return m >= 0 && m < 6 ? tiles_of_mode[m] : 0;
}

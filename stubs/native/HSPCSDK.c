/* Stand-in for HSPCSDK.dll, the DVR maker's OLE drag-and-drop of text between windows (declarations:
 * 005 MelbeFen GarvoZo/OLEDragdrop.cs, Cdecl). There is no OLE and no mouse here: a drag source keeps
 * its text; a drop target keeps its window and text function; a drag started from a source drops at
 * once on the newest target that has both, at point (0, 0) with no key held, and the target's text
 * function gets the source's text. Each call that carries data is printed (garvozo.h). */
#include "garvozo.h"

typedef struct { int x, y; } point;
typedef void (*process_text)(void *target, const char *text, uint32_t keys, point pt);

typedef struct { char *text; } source;
typedef struct target { void *window; process_text func; struct target *older; } target;

static target *targets;	/* newest first */

source *HSDK_DragDropSourceInit(void)
{
	return calloc(1, sizeof(source));
}

void HSDK_DragDropSourceSetText(source *ds, const char *Text)
{
	free(ds->text);
	ds->text = strdup(Text ? Text : "");
	SAY("[HSPCSDK] source text \"%s\"", ds->text);
}

void HSDK_DragDropSourceStartDrag(source *ds)
{
	target *t = targets;
	point pt = { 0, 0 };
	while (t && !(t->window && t->func))
		t = t->older;
	SAY("[HSPCSDK] drag of \"%s\" dropped on %s", ds->text ? ds->text : "", t ? "a target" : "no target");
	if (t)
		t->func(t->window, ds->text ? ds->text : "", 0, pt);
}

void HSDK_DragDropSourceDestroy(source *ds)
{
	free(ds->text);
	free(ds);
}

target *HSDK_DragDropTargetInit(void)
{
	target *t = calloc(1, sizeof(target));
	t->older = targets;
	targets = t;
	return t;
}

void HSDK_DragDropTargetSetTarget(target *dt, void *targetHandle)
{
	dt->window = targetHandle;
}

void HSDK_DragDropTargetSetTextFunc(target *dt, process_text func)
{
	dt->func = func;
}

void HSDK_DragDropTargetDestroy(target *dt)
{
	target **p = &targets;
	while (*p && *p != dt)
		p = &(*p)->older;
	if (*p)
		*p = dt->older;
	free(dt);
}

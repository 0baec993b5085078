/* Stand-in for VideoDownload.dll, the DVR maker's downloader of recordings from DVRs (wrapper: 005
 * MelbeFen GarvoZo/DvrVideoDownload.cs, Cdecl). There are no DVRs here and no file is fetched: the
 * manager keeps its form, thread count, connection timeout and download folder, and gives each entry
 * put into its queue to its threads in turn (threads 1..count); each queued entry is reported on the
 * output with its thread, and stopping a thread drops its entries. */
#include "garvozo.h"

typedef struct {
	void *form;
	int threads, timeout, n, cap, turn;
	char path[1024];
	struct entry { int thread; char *what; } *q;
} manager;

void CreateVideoDownloadMgr(manager **handle, void *hform, int maxthread)
{
	*handle = calloc(1, sizeof(manager));
	(*handle)->form = hform;
	(*handle)->threads = maxthread > 0 ? maxthread : 1;
	SAY("[VideoDownload] manager with %d thread(s)", maxthread);
}

void SetConnectionTimeout(manager **handle, int time)
{
	(*handle)->timeout = time;
	SAY("[VideoDownload] timeout %d ms", time);
}

void SetDownloadPath(manager **handle, const char *path)
{
	snprintf((*handle)->path, sizeof((*handle)->path), "%s", path ? path : "");
	SAY("[VideoDownload] folder %s", (*handle)->path);
}

void PutToDownloadQueue(manager **handle, const char *downloadstring)
{
	manager *m = *handle;
	if (m->n == m->cap) {
		m->cap = m->cap ? m->cap * 2 : 16;
		m->q = realloc(m->q, m->cap * sizeof(*m->q));
	}
	m->q[m->n].thread = m->turn++ % m->threads + 1;
	m->q[m->n].what = strdup(downloadstring ? downloadstring : "");
	SAY("[VideoDownload] queued \"%s\" on thread %d, into %s", m->q[m->n].what, m->q[m->n].thread, m->path);
	m->n++;
}

void StopDownload(manager **handle, int threadid)
{
	manager *m = *handle;
	int i, kept = 0;
	for (i = 0; i < m->n; i++)
		if (m->q[i].thread == threadid)
			free(m->q[i].what);
		else
			m->q[kept++] = m->q[i];
	SAY("[VideoDownload] thread %d stopped, %d entr%s dropped", threadid, m->n - kept, m->n - kept == 1 ? "y" : "ies");
	m->n = kept;
}

void Destroy(manager **handle)
{
	manager *m = *handle;
	int i;
	SAY("[VideoDownload] manager destroyed with %d entr%s queued", m->n, m->n == 1 ? "y" : "ies");
	for (i = 0; i < m->n; i++)
		free(m->q[i].what);
	free(m->q);
	free(m);
	*handle = NULL;
}

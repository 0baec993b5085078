/*
 * Stand-in for MRRTSP.dll, the maker's RTSP puller (wrapper: 013 HS_RTSP/MRRTSP.cs). OpenRTSP opens
 * the URL it is given with Debian's libavformat (rtspsource.h; a port above 0 replaces the URL's)
 * and a thread hands each video frame (Annex B) to the frame callback: the frame is the callback's,
 * released with MR_RTSP_FreeFrame; its time is RTCP's wall clock where the server sent one, else the
 * time the first frame came, plus the stream's time stamps. The status callback hears PLAY, the
 * errors, STOPPING and STOP. SendGetParameterCmd sends GET_PARAMETER to the server, and with
 * isAutoSend again each time-out interval while frames come.
 */
#include <pthread.h>
#include <stdint.h>
#include <libavutil/avstring.h>
#include "rtspsource.h"

/* MRRTSP.RTSP_STATUS */
enum { ERR_OPEN_RTSP = -100, ERR_DESCRIBE, ERR_SETUP, ERR_PLAY, ERR_FRAME_MEM_REALLOC, ERR_GET_FRAME, ERR_TIMEOUT_STOP,
	RTSP_PLAY = 0, RTSP_STOPPING, RTSP_STOP };

typedef struct {
	RtspSource src;
	int (*onFrame)(uint8_t **data, unsigned size, int isIFrame, unsigned sec, unsigned ms);
	int (*onStatus)(int status);
	pthread_t thread;
	int running;
	volatile int autoSend;
} MRRTSP;

static void status(MRRTSP *s, int st)
{
	if (s->onStatus)
		s->onStatus(st);
}

static void *reader(void *arg)
{
	MRRTSP *s = arg;
	AVPacket *pkt = av_packet_alloc();
	AVStream *st = s->src.ic->streams[s->src.video];
	int64_t first = AV_NOPTS_VALUE, base = 0, sent = av_gettime_relative(), t;
	int ret;
	while ((ret = rtsp_read(&s->src, pkt)) >= 0) {
		uint8_t *frame = malloc(pkt->size);
		int64_t pts = pkt->pts != AV_NOPTS_VALUE ? pkt->pts : pkt->dts;
		if (first == AV_NOPTS_VALUE) {
			first = pts;
			base = s->src.ic->start_time_realtime != AV_NOPTS_VALUE ? s->src.ic->start_time_realtime : av_gettime();
		}
		t = base + av_rescale_q(pts - first, st->time_base, AV_TIME_BASE_Q);
		memcpy(frame, pkt->data, pkt->size);
		if (s->onFrame)
			s->onFrame(&frame, pkt->size, (pkt->flags & AV_PKT_FLAG_KEY) != 0, t / 1000000, t / 1000 % 1000);
		else
			free(frame);
		if (s->autoSend && av_gettime_relative() - sent >= s->src.timeout * 1000LL) {
			rtsp_request(s->src.url, "GET_PARAMETER", "");
			sent = av_gettime_relative();
		}
	}
	/* CloseRTSP reports its own end */
	if (!s->src.interrupted)
		status(s, ret == AVERROR_EXIT ? ERR_TIMEOUT_STOP : ret == AVERROR_EOF ? RTSP_STOP : ERR_GET_FRAME);
	av_packet_free(&pkt);
	return NULL;
}

int MR_RTSP_Init(MRRTSP **h)
{
	*h = calloc(1, sizeof(MRRTSP));
	return *h ? 0 : -1;
}

int MR_RTSP_OpenRTSP2(MRRTSP **h, const char *rtspURL, int port, int timeout)
{
	MRRTSP *s = *h;
	char url[2048], proto[16], auth[256], host[256], path[1024];
	int p;
	if (!s || !rtspURL || s->running)
		return -1;
	av_strlcpy(url, rtspURL, sizeof(url));
	if (port > 0) {
		av_url_split(proto, sizeof(proto), auth, sizeof(auth), host, sizeof(host), &p, path, sizeof(path), rtspURL);
		snprintf(url, sizeof(url), "%s://%s%s%s:%d%s", proto, auth, *auth ? "@" : "", host, port, path);
	}
	if (rtsp_open(&s->src, url, timeout) < 0) {
		status(s, ERR_OPEN_RTSP);
		return -1;
	}
	status(s, RTSP_PLAY);
	s->running = pthread_create(&s->thread, NULL, reader, s) == 0;
	return s->running ? 0 : -1;
}

int MR_RTSP_OpenRTSP(MRRTSP **h, const char *rtspURL, int port)
{
	return MR_RTSP_OpenRTSP2(h, rtspURL, port, RTSP_TIMEOUT);
}

int MR_RTSP_SetCallbackRTSP(MRRTSP **h, int (*fn)(uint8_t **, unsigned, int, unsigned, unsigned))
{
	if (!*h)
		return -1;
	(*h)->onFrame = fn;
	return 0;
}

int MR_RTSP_SetCallbackRTSPStatus(MRRTSP **h, int (*fn)(int))
{
	if (!*h)
		return -1;
	(*h)->onStatus = fn;
	return 0;
}

int MR_RTSP_SendGetParameterCmd(MRRTSP **h, int isAutoSend)
{
	MRRTSP *s = *h;
	if (!s || !s->running)
		return -1;
	s->autoSend = isAutoSend;
	return rtsp_request(s->src.url, "GET_PARAMETER", "") == 200 ? 0 : -1;
}

void MR_RTSP_FreeFrame(uint8_t **frame)
{
	free(*frame);
	*frame = NULL;
}

int MR_RTSP_CloseRTSP(MRRTSP **h)
{
	MRRTSP *s = *h;
	if (!s || !s->running)
		return -1;
	status(s, RTSP_STOPPING);
	s->src.interrupted = 1;
	pthread_join(s->thread, NULL);
	avformat_close_input(&s->src.ic);
	s->running = 0;
	s->autoSend = 0;
	status(s, RTSP_STOP);
	return 0;
}

int MR_RTSP_Destroy(MRRTSP **h)
{
	if (!*h)
		return -1;
	MR_RTSP_CloseRTSP(h);
	free(*h);
	*h = NULL;
	return 0;
}

/* RTSP source shared by the stand-ins for the maker's MRFFmpeg.dll and MRRTSP.dll (see each .c
 * file's top): the URL is opened with libavformat under a time-out that an interrupt flag can cut
 * short, its video frames are read one by one, and a request the client sends of its own
 * (GET_PARAMETER, SET_PARAMETER) goes to the server on a connection of its own. */
#ifndef RTSPSOURCE_H
#define RTSPSOURCE_H

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <netdb.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <libavformat/avformat.h>
#include <libavutil/time.h>

#define RTSP_TIMEOUT 5000	/* ms, where the caller gives none */

typedef struct {
	AVFormatContext *ic;
	int video;			/* the video stream's index */
	char url[2048];
	int timeout;		/* ms, for the open and for each frame */
	int64_t deadline;	/* av_gettime_relative() of the time-out; 0: none */
	volatile int interrupted;
} RtspSource;

static int rtsp_interrupt(void *opaque)
{
	RtspSource *r = opaque;
	return r->interrupted || (r->deadline && av_gettime_relative() > r->deadline);
}

/* opens the URL and finds its video stream (named by the SDP; the frames' parser finds the rest,
 * so no frames are read ahead); returns 0 or a negative AVERROR (AVERROR_EXIT: timed out) */
static int rtsp_open(RtspSource *r, const char *url, int timeout)
{
	int ret;
	snprintf(r->url, sizeof(r->url), "%s", url);
	r->timeout = timeout > 0 ? timeout : RTSP_TIMEOUT;
	r->interrupted = 0;
	r->ic = avformat_alloc_context();
	r->ic->interrupt_callback.callback = rtsp_interrupt;
	r->ic->interrupt_callback.opaque = r;
	r->deadline = av_gettime_relative() + r->timeout * 1000LL;
	ret = avformat_open_input(&r->ic, url, NULL, NULL);
	if (ret == 0)
		ret = r->video = av_find_best_stream(r->ic, AVMEDIA_TYPE_VIDEO, -1, -1, NULL, 0);
	r->deadline = 0;
	if (ret < 0) {
		avformat_close_input(&r->ic);
		return ret;
	}
	return 0;
}

/* the video stream's next frame; returns 0 or a negative AVERROR */
static int rtsp_read(RtspSource *r, AVPacket *pkt)
{
	int ret;
	if (r->interrupted)
		return AVERROR_EXIT;
	do {
		av_packet_unref(pkt);
		r->deadline = av_gettime_relative() + r->timeout * 1000LL;
		ret = av_read_frame(r->ic, pkt);
	} while (ret >= 0 && pkt->stream_index != r->video);
	r->deadline = 0;
	return ret;
}

/* sends one RTSP request with a text/parameters body to the URL's server; returns the reply's status code or -1 */
static int rtsp_request(const char *url, const char *method, const char *body)
{
	char host[256], path[1024], port[16], msg[2048], reply[64];
	struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *ai;
	struct timeval tv = { 5, 0 };
	int p, fd, n, code = -1;
	av_url_split(NULL, 0, NULL, 0, host, sizeof(host), &p, path, sizeof(path), url);
	snprintf(port, sizeof(port), "%d", p < 0 ? 554 : p);
	if (getaddrinfo(host, port, &hints, &ai) != 0)
		return -1;
	n = snprintf(msg, sizeof(msg), "%s %s RTSP/1.0\r\nCSeq: 1\r\nContent-Type: text/parameters\r\nContent-Length: %d\r\n\r\n%s",
			method, url, (int)strlen(body), body);
	fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
	if (fd >= 0) {
		setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof(tv));
		if (connect(fd, ai->ai_addr, ai->ai_addrlen) == 0 && send(fd, msg, n, 0) == n
				&& (n = recv(fd, reply, sizeof(reply) - 1, 0)) > 9) {
			reply[n] = 0;
			if (strncmp(reply, "RTSP/1.0 ", 9) == 0)
				code = atoi(reply + 9);
		}
		close(fd);
	}
	freeaddrinfo(ai);
	return code;
}

#endif

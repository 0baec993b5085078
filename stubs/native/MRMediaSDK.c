/*
 * Stand-in for MRMediaSDK.dll, the maker's stream decoder (wrapper: 013 HS_MediaSDK/MRMediaSDK.cs),
 * through Debian's libavcodec. FillBuffer appends H.264/HEVC bytes (Annex B) to a buffer of
 * maxBufferSize; DecodeFrame cuts the next frame out of it with libavcodec's parser (what is left at
 * the buffer's end counts as a whole frame) and decodes it into YUV420P (I420, DrawSDL's default),
 * returning the picture's byte count. With autoAllocMemory the picture is the SDK's, valid until the
 * next DecodeFrame or Close (the SDK has no call to free it). No hardware decoder: bUseHWLib decodes
 * in software too.
 */
#include <stdlib.h>
#include <string.h>
#include "avdecode.h"

typedef struct {
	uint8_t *buf;		/* maxBufferSize bytes and libavcodec's padding */
	int max, size, pos;	/* filled up to size, decoded up to pos */
	int open;
	AVCodecParserContext *parser;
	AVCodecContext *ctx;	/* opened at the first frame, for its codec */
	AVFrame *frame;
	struct SwsContext *sws;
	uint8_t *out;		/* autoAllocMemory's picture */
} MediaSDK;

int MR_MediaSDK_Init(MediaSDK **h, int maxBufferSize)
{
	MediaSDK *s = calloc(1, sizeof(MediaSDK));
	*h = s;
	if (!s || maxBufferSize <= 0 || !(s->buf = av_mallocz(maxBufferSize + AV_INPUT_BUFFER_PADDING_SIZE)))
		return -1;
	s->max = maxBufferSize;
	return 0;
}

int MR_MediaSDK_Open(MediaSDK **h, int bUseHWLib)
{
	MediaSDK *s = *h;
	if (!s || s->open)
		return -1;
	s->frame = av_frame_alloc();
	s->open = 1;
	return 0;
}

int MR_MediaSDK_Close(MediaSDK **h)
{
	MediaSDK *s = *h;
	if (!s || !s->open)
		return -1;
	av_parser_close(s->parser);
	s->parser = NULL;
	avcodec_free_context(&s->ctx);
	av_frame_free(&s->frame);
	sws_freeContext(s->sws);
	s->sws = NULL;
	free(s->out);
	s->out = NULL;
	s->size = s->pos = 0;
	s->open = 0;
	return 0;
}

int MR_MediaSDK_Destroy(MediaSDK **h)
{
	if (!*h)
		return -1;
	MR_MediaSDK_Close(h);
	av_free((*h)->buf);
	free(*h);
	*h = NULL;
	return 0;
}

/* -1 when the data does not fit in what is left of the buffer */
int MR_MediaSDK_FillBuffer(MediaSDK **h, const uint8_t *data, int size)
{
	MediaSDK *s = *h;
	if (!s || !data || size < 0)
		return -1;
	memmove(s->buf, s->buf + s->pos, s->size - s->pos);
	s->size -= s->pos;
	s->pos = 0;
	if (s->size + size > s->max)
		return -1;
	memcpy(s->buf + s->size, data, size);
	s->size += size;
	memset(s->buf + s->size, 0, AV_INPUT_BUFFER_PADDING_SIZE);
	return 0;
}

int MR_MediaSDK_ClearBuffers(MediaSDK **h)
{
	MediaSDK *s = *h;
	if (!s)
		return -1;
	s->size = s->pos = 0;
	if (s->ctx) {
		av_parser_close(s->parser);
		s->parser = av_parser_init(s->ctx->codec_id);
		avcodec_flush_buffers(s->ctx);
	}
	return 0;
}

/* returns the picture's byte count, 0 when the buffer holds no frame, -1 on an error */
int MR_MediaSDK_DecodeFrame(MediaSDK **h, uint8_t **output, int *width, int *height, int autoAllocMemory)
{
	MediaSDK *s = *h;
	uint8_t *frame = NULL;
	int size = 0, len;
	AVFrame *f;
	if (!s || !s->open)
		return -1;
	if (!s->ctx) {
		if (s->pos == s->size)
			return 0;
		if (!(s->ctx = open_video(probe_codec(s->buf + s->pos))) || !(s->parser = av_parser_init(s->ctx->codec_id)))
			return -1;
	}
	while (!size && s->pos < s->size)
		s->pos += av_parser_parse2(s->parser, s->ctx, &frame, &size, s->buf + s->pos, s->size - s->pos,
				AV_NOPTS_VALUE, AV_NOPTS_VALUE, 0);
	if (!size)
		av_parser_parse2(s->parser, s->ctx, &frame, &size, NULL, 0, AV_NOPTS_VALUE, AV_NOPTS_VALUE, 0);
	if (!size)
		return 0;
	f = s->frame;
	if (decode(s->ctx, frame, size, f, 0) < 0)
		return -1;
	len = av_image_get_buffer_size(AV_PIX_FMT_YUV420P, f->width, f->height, 1);
	if (autoAllocMemory) {
		free(s->out);
		*output = s->out = malloc(len);
	}
	if (!*output || convert(&s->sws, f->data, f->linesize, f->width, f->height, f->format,
			*output, f->width, f->height, AV_PIX_FMT_YUV420P) < 0)
		return -1;
	*width = f->width;
	*height = f->height;
	return len;
}

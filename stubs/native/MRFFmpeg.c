/*
 * Stand-in for MRFFmpeg.dll, the maker's decoder and D3D renderer (wrapper: 013 HS_FFmpeg/MRFFmpeg.cs).
 * Decoding is handed to Debian's libavcodec (H.264, HEVC, G.711 A-law) and colour conversion to
 * libswscale. The "...ShowHW" renderer decodes and draws nothing (no D3D here); its snapshot writes
 * the last decoded picture as a JPEG. Only the entry points that some caller reaches are exported.
 */
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <stdint.h>
#include <libavcodec/avcodec.h>
#include <libswscale/swscale.h>
#include <libavutil/imgutils.h>

/* MRFFmpeg.PIXEL_FMT_COLOR */
enum { PIXEL_ERROR = -1, PIXEL_RGB565LE, PIXEL_RGB24, PIXEL_YUV420P, PIXEL_R8G8B8, PIXEL_RGB888, PIXEL_ARGB888 };
/* MRFFmpeg.AV_CODEC_FMT */
enum { CODEC_NONE = -1, CODEC_H264, CODEC_H265 };
/* MRFFmpeg.FRAME_TYPE */
enum { MR_FT_UNKNOWN = -1, MR_FT_FRAME_I, MR_FT_FRAME_P };

/* MRFFmpeg.FrameStruct */
typedef struct {
	int length;
	int width;
	int height;
	int type;
	uint8_t *data;
} FrameStruct;

typedef struct {
	AVCodecContext *video;
	int codec;			/* CODEC_NONE: taken from the first frame */
	int color;			/* output PIXEL_FMT_COLOR */
	AVFrame *last;		/* last decoded picture */
	struct SwsContext *sws;
	AVCodecContext *audio;
} MRFFmpeg;

/* PIXEL_R8G8B8 gives B,G,R bytes and PIXEL_ARGB888 B,G,R,A bytes (the callers' BGR24/BGRA) */
static enum AVPixelFormat pix_fmt(int color)
{
	switch (color) {
	case PIXEL_RGB565LE: return AV_PIX_FMT_RGB565LE;
	case PIXEL_RGB24: return AV_PIX_FMT_RGB24;
	case PIXEL_YUV420P: return AV_PIX_FMT_YUV420P;
	case PIXEL_R8G8B8: return AV_PIX_FMT_BGR24;
	case PIXEL_RGB888: return AV_PIX_FMT_RGB24;
	case PIXEL_ARGB888: return AV_PIX_FMT_BGRA;
	}
	return AV_PIX_FMT_NONE;
}

/* the first NAL header after the Annex B start code tells H.264 from HEVC */
static int probe_codec(const uint8_t *p)
{
	int zeros = 0;
	while (*p == 0) {
		zeros++;
		p++;
	}
	if (zeros < 2 || *p != 1)
		return CODEC_NONE;
	p++;
	if (p[1] == 0x01 && (p[0] & 0x81) == 0) {
		switch (p[0] >> 1) {
		case 19: case 20: case 21: case 32: case 33: case 34: case 35: case 39:
			return CODEC_H265;
		}
	}
	if ((p[0] & 0x80) == 0 && (p[0] & 0x1F) >= 1 && (p[0] & 0x1F) <= 12)
		return CODEC_H264;
	return CODEC_NONE;
}

static AVCodecContext *open_video(int codec)
{
	const AVCodec *c = avcodec_find_decoder(codec == CODEC_H265 ? AV_CODEC_ID_HEVC : AV_CODEC_ID_H264);
	AVCodecContext *ctx = c ? avcodec_alloc_context3(c) : NULL;
	if (!ctx)
		return NULL;
	/* one frame in, one picture out */
	ctx->thread_count = 1;
	ctx->flags |= AV_CODEC_FLAG_LOW_DELAY;
	if (avcodec_open2(ctx, c, NULL) < 0)
		avcodec_free_context(&ctx);
	return ctx;
}

/* decodes one frame; the picture goes to *out (a new reference). A stream that reorders frames
 * holds its pictures back: drain ends the stream so a lone key frame comes out at once. */
static int decode(AVCodecContext *ctx, const uint8_t *data, int size, AVFrame *out, int drain)
{
	AVPacket *pkt = av_packet_alloc();
	int ret;
	pkt->data = (uint8_t *)data;
	pkt->size = size;
	ret = avcodec_send_packet(ctx, pkt);
	av_packet_free(&pkt);
	if (ret < 0 && ret != AVERROR(EAGAIN))
		return -1;
	ret = avcodec_receive_frame(ctx, out);
	if (ret == AVERROR(EAGAIN) && drain && avcodec_send_packet(ctx, NULL) == 0)
		ret = avcodec_receive_frame(ctx, out);
	return ret < 0 ? -1 : 0;
}

/* converts a picture into a packed buffer (align 1) of the given format and size */
static int convert(struct SwsContext **sws, uint8_t *const src[], const int srcStride[], int sw, int sh, enum AVPixelFormat sf,
		uint8_t *dst, int dw, int dh, enum AVPixelFormat df)
{
	uint8_t *d[4];
	int ds[4];
	*sws = sws_getCachedContext(*sws, sw, sh, sf, dw, dh, df, SWS_BILINEAR, NULL, NULL, NULL);
	if (!*sws || av_image_fill_arrays(d, ds, dst, df, dw, dh, 1) < 0)
		return -1;
	sws_scale(*sws, (const uint8_t *const *)src, srcStride, 0, sh, d, ds);
	return 0;
}

static int decode_video(MRFFmpeg *s, const uint8_t *data, int size)
{
	AVFrame *f;
	if (!s->video) {
		/* opened without a codec: the first frame names it */
		s->video = open_video(s->codec == CODEC_NONE ? probe_codec(data) : s->codec);
		if (!s->video)
			return -1;
	}
	f = av_frame_alloc();
	if (decode(s->video, data, size, f, 0) < 0) {
		av_frame_free(&f);
		return -1;
	}
	av_frame_free(&s->last);
	s->last = f;
	return 0;
}

static int open_decoder(MRFFmpeg *s, int color, int codec, int now)
{
	if (!s || pix_fmt(color) == AV_PIX_FMT_NONE)
		return -1;
	s->color = color;
	s->codec = codec;
	if (now) {
		s->video = open_video(codec);
		if (!s->video)
			return -1;
	}
	return 0;
}

int MR_FFmpeg_Init(MRFFmpeg **h)
{
	*h = calloc(1, sizeof(MRFFmpeg));
	if (!*h)
		return -1;
	(*h)->codec = CODEC_NONE;
	(*h)->color = PIXEL_ERROR;
	return 0;
}

int MR_FFmpeg_CloseDecoder(MRFFmpeg **h)
{
	MRFFmpeg *s = *h;
	if (!s)
		return -1;
	avcodec_free_context(&s->video);
	avcodec_free_context(&s->audio);
	av_frame_free(&s->last);
	sws_freeContext(s->sws);
	s->sws = NULL;
	return 0;
}

int MR_FFmpeg_Destroy(MRFFmpeg **h)
{
	MR_FFmpeg_CloseDecoder(h);
	free(*h);
	*h = NULL;
	return 0;
}

int MR_FFmpeg_OpenDecoder(MRFFmpeg **h, int outputColor)
{
	return open_decoder(*h, outputColor, CODEC_NONE, 0);
}

int MR_FFmpeg_OpenDecoder2(MRFFmpeg **h, int outputColor, int avCodecFormat)
{
	return open_decoder(*h, outputColor, avCodecFormat, 1);
}

/* the renderer decodes and draws nothing; its pictures stay YUV420P, the decoder's own format */
int MR_FFmpeg_OpenDecoderAndShowHW(MRFFmpeg **h, int srcWidth, int srcHeigh, void *hwnd)
{
	return open_decoder(*h, PIXEL_YUV420P, CODEC_NONE, 0);
}

int MR_FFmpeg_OpenDecoderAndShowHW2(MRFFmpeg **h, int srcWidth, int srcHeigh, void *hwnd, int avCodecFormat)
{
	return open_decoder(*h, PIXEL_YUV420P, avCodecFormat, 1);
}

/* decodes into output->data (the caller's buffer, or a new one freed by MR_FFmpeg_FreeBuffer) */
int MR_FFmpeg_DecodeFrame2(MRFFmpeg **h, const uint8_t *data, int size, FrameStruct *output, int autoAllocMemory)
{
	MRFFmpeg *s = *h;
	AVFrame *f;
	int len;
	if (!s || s->color == PIXEL_ERROR || decode_video(s, data, size) < 0)
		return -1;
	f = s->last;
	len = av_image_get_buffer_size(pix_fmt(s->color), f->width, f->height, 1);
	if (autoAllocMemory)
		output->data = malloc(len);
	if (!output->data || convert(&s->sws, f->data, f->linesize, f->width, f->height, f->format,
			output->data, f->width, f->height, pix_fmt(s->color)) < 0)
		return -1;
	output->length = len;
	output->width = f->width;
	output->height = f->height;
	output->type = f->key_frame ? MR_FT_FRAME_I : MR_FT_FRAME_P;
	return 0;
}

int MR_FFmpeg_DecodeFrameAndShowHW2(MRFFmpeg **h, const uint8_t *data, int size)
{
	return *h ? decode_video(*h, data, size) : -1;
}

int MR_FFmpeg_DecodeFrameAndShowHW5(MRFFmpeg **h, const uint8_t *data, int size, int *width, int *height)
{
	if (MR_FFmpeg_DecodeFrameAndShowHW2(h, data, size) < 0)
		return -1;
	*width = (*h)->last->width;
	*height = (*h)->last->height;
	return 0;
}

/* nothing is drawn, so there is nothing to redraw */
int MR_FFmpeg_DecodeFrameAndShowUpdateFrameHW(MRFFmpeg **h)
{
	return *h ? 0 : -1;
}

/* writes the last decoded picture as a JPEG to snapshotPath (UTF-16, '\' or '/') */
int MR_FFmpeg_DecodeFrameAndShowSnapshotHW(MRFFmpeg **h, const uint16_t *snapshotPath)
{
	MRFFmpeg *s = *h;
	const AVCodec *c = avcodec_find_encoder(AV_CODEC_ID_MJPEG);
	AVCodecContext *enc;
	AVFrame *j;
	AVPacket *pkt;
	char path[4096];
	size_t n = 0;
	FILE *fp;
	int ret = -1;
	if (!s || !s->last || !c)
		return -1;
	/* UTF-16 to UTF-8 (BMP characters) */
	for (; *snapshotPath && n < sizeof(path) - 4; snapshotPath++) {
		uint16_t ch = *snapshotPath == '\\' ? '/' : *snapshotPath;
		if (ch < 0x80)
			path[n++] = ch;
		else if (ch < 0x800) {
			path[n++] = 0xC0 | (ch >> 6);
			path[n++] = 0x80 | (ch & 0x3F);
		} else {
			path[n++] = 0xE0 | (ch >> 12);
			path[n++] = 0x80 | ((ch >> 6) & 0x3F);
			path[n++] = 0x80 | (ch & 0x3F);
		}
	}
	path[n] = 0;
	enc = avcodec_alloc_context3(c);
	enc->width = s->last->width;
	enc->height = s->last->height;
	enc->pix_fmt = AV_PIX_FMT_YUVJ420P;
	enc->time_base = (AVRational){ 1, 25 };
	j = av_frame_alloc();
	j->width = enc->width;
	j->height = enc->height;
	j->format = enc->pix_fmt;
	pkt = av_packet_alloc();
	if (avcodec_open2(enc, c, NULL) == 0 && av_frame_get_buffer(j, 0) == 0) {
		struct SwsContext *sws = sws_getContext(j->width, j->height, s->last->format, j->width, j->height, j->format,
				SWS_BILINEAR, NULL, NULL, NULL);
		sws_scale(sws, (const uint8_t *const *)s->last->data, s->last->linesize, 0, j->height, j->data, j->linesize);
		sws_freeContext(sws);
		if (avcodec_send_frame(enc, j) == 0 && avcodec_receive_packet(enc, pkt) == 0 && (fp = fopen(path, "wb"))) {
			if (fwrite(pkt->data, 1, pkt->size, fp) == (size_t)pkt->size)
				ret = 0;
			fclose(fp);
		}
	}
	av_packet_free(&pkt);
	av_frame_free(&j);
	avcodec_free_context(&enc);
	return ret;
}

/* G.711 A-law (8 kHz mono, 8-bit) to 16-bit PCM; returns the PCM byte count */
int MR_FFmpeg_DecodeAudio(MRFFmpeg **h, const uint8_t *data, int size, uint8_t **output, int autoAllocMemory)
{
	MRFFmpeg *s = *h;
	AVFrame *f;
	int len = -1;
	if (!s)
		return -1;
	if (!s->audio) {
		const AVCodec *c = avcodec_find_decoder(AV_CODEC_ID_PCM_ALAW);
		s->audio = avcodec_alloc_context3(c);
		s->audio->sample_rate = 8000;
		av_channel_layout_default(&s->audio->ch_layout, 1);
		if (avcodec_open2(s->audio, c, NULL) < 0) {
			avcodec_free_context(&s->audio);
			return -1;
		}
	}
	f = av_frame_alloc();
	if (decode(s->audio, data, size, f, 0) == 0) {
		len = f->nb_samples * 2;
		if (autoAllocMemory)
			*output = malloc(len);
		if (*output)
			memcpy(*output, f->data[0], len);
		else
			len = -1;
	}
	av_frame_free(&f);
	return len;
}

int MR_FFmpeg_FreeAudioBuffer(uint8_t **output)
{
	free(*output);
	*output = NULL;
	return 0;
}

int MR_FFmpeg_FreeBuffer(uint8_t **output)
{
	free(*output);
	*output = NULL;
	return 0;
}

int MR_FFmpeg_GetOutputColor(MRFFmpeg **h)
{
	return *h ? (*h)->color : PIXEL_ERROR;
}

/* converts a packed (align 1) picture into a new buffer; returns its byte count */
int MR_FFmpeg_ColorConvertAndScaleSize(uint8_t *data, int srcWidth, int srcHeight, int srcForamt, uint8_t **output,
		int dstWidth, int dstHeight, int dstForamt)
{
	enum AVPixelFormat sf = pix_fmt(srcForamt), df = pix_fmt(dstForamt);
	struct SwsContext *sws = NULL;
	uint8_t *src[4];
	int ss[4], len, ret;
	if (!data || sf == AV_PIX_FMT_NONE || df == AV_PIX_FMT_NONE
			|| av_image_fill_arrays(src, ss, data, sf, srcWidth, srcHeight, 1) < 0)
		return -1;
	len = av_image_get_buffer_size(df, dstWidth, dstHeight, 1);
	if (len <= 0 || !(*output = malloc(len)))
		return -1;
	ret = convert(&sws, src, ss, srcWidth, srcHeight, sf, *output, dstWidth, dstHeight, df);
	sws_freeContext(sws);
	if (ret < 0) {
		MR_FFmpeg_FreeBuffer(output);
		return -1;
	}
	return len;
}

/* swaps the first and third byte of every 3-byte pixel in place */
int MR_FFmpeg_BGR2RGB(uint8_t **output, int length)
{
	uint8_t *p = *output, t;
	int i;
	if (!p)
		return -1;
	for (i = 0; i + 2 < length; i += 3) {
		t = p[i];
		p[i] = p[i + 2];
		p[i + 2] = t;
	}
	return 0;
}

/* width and height from a key frame, decoded once */
int MR_FFmpeg_GetVideoWidthHeight2(const uint8_t *data, int size, int *width, int *height, int avCodecFormat)
{
	AVCodecContext *ctx = open_video(avCodecFormat);
	AVFrame *f = av_frame_alloc();
	int ret = -1;
	if (ctx && decode(ctx, data, size, f, 1) == 0) {
		*width = f->width;
		*height = f->height;
		ret = 0;
	}
	av_frame_free(&f);
	avcodec_free_context(&ctx);
	return ret;
}

int MR_FFmpeg_GetVideoCodec(const uint8_t *IFrame)
{
	return IFrame ? probe_codec(IFrame) : CODEC_NONE;
}

void MR_FFmpeg_FlushBuffers(MRFFmpeg **h)
{
	if (*h && (*h)->video)
		avcodec_flush_buffers((*h)->video);
}

/*
 * Stand-in for MRFFmpeg.dll, the maker's decoder and D3D renderer (wrapper: 013 HS_FFmpeg/MRFFmpeg.cs).
 * Decoding is handed to Debian's libavcodec (H.264, HEVC, G.711 A-law) and colour conversion to
 * libswscale. The hardware decoder ("...HW") decodes in software as its twins do; the "...ShowHW"
 * renderer decodes and draws nothing (no D3D here); its snapshot writes the last decoded picture as
 * a JPEG. The encoder hands pictures to libavcodec's H.264 encoder
 * (libx264) and gives Annex B frames back. The RTSP client opens the URL it is given with
 * libavformat (rtspsource.h) and decodes its video frames; SendRTSPCommand sends the command to the
 * server as an RTSP SET_PARAMETER request ("command: <n>", "value: <n>"). Only the entry points
 * that some caller or the SDK's example (Plugin.SDK/example) reaches are exported.
 */
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <stdint.h>
#include <libavutil/opt.h>
#include "avdecode.h"
#include "rtspsource.h"

/* MRFFmpeg.PIXEL_FMT_COLOR */
enum { PIXEL_ERROR = -1, PIXEL_RGB565LE, PIXEL_RGB24, PIXEL_YUV420P, PIXEL_R8G8B8, PIXEL_RGB888, PIXEL_ARGB888 };
/* MRFFmpeg.RTSP_STATUS */
enum { ERR_OPEN_STREAM = -100, ERR_CODEC_NOT_FOUND, ERR_OPEN_CODEC, ERR_READ_FRAME, ERR_DECODE_FRAME, ERR_TIMEOUT,
	ERR_CLOSE_RTSP, RTSP_PLAY = 0, RTSP_STOP };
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
	AVCodecContext *enc;	/* encoder */
	int encColor;		/* the caller's pictures */
	AVFrame *pic;
	AVPacket *encoded;	/* the last encoded frame, the caller's until the next encoder call */
	RtspSource rtsp;
	AVPacket *raw;		/* the last RTSP frame, the caller's until the next read */
	void (*status)(int);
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
	av_log_set_level(AV_LOG_ERROR);	/* libav's errors, not its (libx264's) reports */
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

int MR_FFmpeg_CloseEncoder(MRFFmpeg **h);
int MR_FFmpeg_CloseRTSP(MRFFmpeg **h);

int MR_FFmpeg_Destroy(MRFFmpeg **h)
{
	if (!*h)
		return -1;
	MR_FFmpeg_CloseDecoder(h);
	MR_FFmpeg_CloseEncoder(h);
	MR_FFmpeg_CloseRTSP(h);
	av_packet_free(&(*h)->raw);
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

/* no GPU here: the size is the stream's, the decoding is libavcodec's */
int MR_FFmpeg_OpenDecoderHW(MRFFmpeg **h, int srcWidth, int srcHeigh, int outputColor)
{
	return open_decoder(*h, outputColor, CODEC_NONE, 0);
}

int MR_FFmpeg_OpenDecoderHW2(MRFFmpeg **h, int srcWidth, int srcHeigh, int outputColor, int avCodecFormat)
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
static int decode_into(MRFFmpeg *s, const uint8_t *data, int size, FrameStruct *output, int autoAllocMemory)
{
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

int MR_FFmpeg_DecodeFrame2(MRFFmpeg **h, const uint8_t *data, int size, FrameStruct *output, int autoAllocMemory)
{
	return decode_into(*h, data, size, output, autoAllocMemory);
}

/* as DecodeFrame2, the picture's byte count returned */
int MR_FFmpeg_DecodeFrame(MRFFmpeg **h, const uint8_t *data, int size, uint8_t **output, int *width, int *height,
		int autoAllocMemory)
{
	FrameStruct f = { .data = *output };
	if (decode_into(*h, data, size, &f, autoAllocMemory) < 0)
		return -1;
	*output = f.data;
	*width = f.width;
	*height = f.height;
	return f.length;
}

int MR_FFmpeg_DecodeFrameHW2(MRFFmpeg **h, const uint8_t *data, int size, FrameStruct *output, int autoAllocMemory)
{
	return decode_into(*h, data, size, output, autoAllocMemory);
}

int MR_FFmpeg_DecodeFrameHW(MRFFmpeg **h, const uint8_t *data, int size, uint8_t **output, int *width, int *height,
		int autoAllocMemory)
{
	return MR_FFmpeg_DecodeFrame(h, data, size, output, width, height, autoAllocMemory);
}

int MR_FFmpeg_SetOutputColor(MRFFmpeg **h, int outputColor)
{
	if (!*h || pix_fmt(outputColor) == AV_PIX_FMT_NONE)
		return -1;
	(*h)->color = outputColor;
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

/* as DecodeFrame, the picture's colour given back too */
int MR_FFmpeg_DecodeFrameAndShowHW4(MRFFmpeg **h, const uint8_t *data, int size, uint8_t **output, int *width,
		int *height, int *format, int autoAllocMemory)
{
	int ret = MR_FFmpeg_DecodeFrame(h, data, size, output, width, height, autoAllocMemory);
	*format = *h ? (*h)->color : PIXEL_ERROR;
	return ret;
}

/* decodes, then writes the picture as DecodeFrameAndShowSnapshotHW does */
int MR_FFmpeg_DecodeFrameAndShowHW3(MRFFmpeg **h, const uint8_t *data, int size, const uint16_t *snapshotPath,
		int *isSuccess)
{
	int ret = MR_FFmpeg_DecodeFrameAndShowHW2(h, data, size);
	*isSuccess = ret >= 0 && snapshotPath && MR_FFmpeg_DecodeFrameAndShowSnapshotHW(h, snapshotPath) == 0;
	return ret;
}

int MR_FFmpeg_DecodeFrameAndShowHW(MRFFmpeg **h, const uint8_t *data, int size, uint8_t **output, int *width,
		int *height, int *format, int autoAllocMemory, const uint16_t *snapshotPath, int *isSuccess)
{
	int ret = MR_FFmpeg_DecodeFrameAndShowHW4(h, data, size, output, width, height, format, autoAllocMemory);
	*isSuccess = ret >= 0 && snapshotPath && MR_FFmpeg_DecodeFrameAndShowSnapshotHW(h, snapshotPath) == 0;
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

/* the same, the codec taken from the frame */
int MR_FFmpeg_GetVideoWidthHeight(const uint8_t *data, int size, int *width, int *height)
{
	return MR_FFmpeg_GetVideoWidthHeight2(data, size, width, height, probe_codec(data));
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

/* H.264 through libx264: the caller's pictures in sourceColor, Annex B frames out (SPS/PPS before
 * each key frame), a key frame every second, no B-frames */
int MR_FFmpeg_OpenEncoder2(MRFFmpeg **h, int width, int height, int fps, int sourceColor)
{
	MRFFmpeg *s = *h;
	const AVCodec *c = avcodec_find_encoder(AV_CODEC_ID_H264);
	if (!s || !c || s->enc || pix_fmt(sourceColor) == AV_PIX_FMT_NONE || fps <= 0)
		return -1;
	s->enc = avcodec_alloc_context3(c);
	s->enc->width = width;
	s->enc->height = height;
	s->enc->time_base = (AVRational){ 1, fps };
	s->enc->framerate = (AVRational){ fps, 1 };
	s->enc->gop_size = fps;
	s->enc->max_b_frames = 0;
	s->enc->pix_fmt = AV_PIX_FMT_YUV420P;
	s->enc->thread_count = 1;
	av_opt_set(s->enc->priv_data, "preset", "veryfast", 0);
	s->encColor = sourceColor;
	s->pic = av_frame_alloc();
	s->pic->width = width;
	s->pic->height = height;
	s->pic->format = AV_PIX_FMT_YUV420P;
	s->pic->pts = -1;	/* EncodeFrame counts from 0 */
	s->encoded = av_packet_alloc();
	if (avcodec_open2(s->enc, c, NULL) < 0 || av_frame_get_buffer(s->pic, 0) < 0) {
		MR_FFmpeg_CloseEncoder(h);
		return -1;
	}
	return 0;
}

int MR_FFmpeg_OpenEncoder(MRFFmpeg **h, int width, int height, int fps)
{
	return MR_FFmpeg_OpenEncoder2(h, width, height, fps, PIXEL_YUV420P);
}

/* gives the encoder a picture (NULL: the end) and takes its next frame; returns the frame's size,
 * 0 while the encoder still holds its frames back */
static int encode(MRFFmpeg *s, AVFrame *pic, uint8_t **encoded_frame)
{
	int ret = avcodec_send_frame(s->enc, pic);
	if (ret < 0 && pic)
		return -1;
	av_packet_unref(s->encoded);
	ret = avcodec_receive_packet(s->enc, s->encoded);
	if (ret == AVERROR(EAGAIN) || ret == AVERROR_EOF)
		return 0;
	if (ret < 0)
		return -1;
	*encoded_frame = s->encoded->data;
	return s->encoded->size;
}

int MR_FFmpeg_EncodeFrame(MRFFmpeg **h, uint8_t *inputdata, int inputsize, uint8_t **encoded_frame)
{
	MRFFmpeg *s = *h;
	enum AVPixelFormat sf;
	uint8_t *src[4];
	int ss[4];
	if (!s || !s->enc || !inputdata)
		return -1;
	sf = pix_fmt(s->encColor);
	if (inputsize < av_image_get_buffer_size(sf, s->enc->width, s->enc->height, 1)
			|| av_frame_make_writable(s->pic) < 0
			|| av_image_fill_arrays(src, ss, inputdata, sf, s->enc->width, s->enc->height, 1) < 0)
		return -1;
	s->sws = sws_getCachedContext(s->sws, s->enc->width, s->enc->height, sf, s->enc->width, s->enc->height,
			AV_PIX_FMT_YUV420P, SWS_BILINEAR, NULL, NULL, NULL);
	sws_scale(s->sws, (const uint8_t *const *)src, ss, 0, s->enc->height, s->pic->data, s->pic->linesize);
	s->pic->pts++;
	return encode(s, s->pic, encoded_frame);
}

/* the frames the encoder held back, one a call; 0 when none is left */
int MR_FFmpeg_EncodeDelayFrame(MRFFmpeg **h, uint8_t **encoded_frame)
{
	if (!*h || !(*h)->enc)
		return -1;
	return encode(*h, NULL, encoded_frame);
}

int MR_FFmpeg_CloseEncoder(MRFFmpeg **h)
{
	MRFFmpeg *s = *h;
	if (!s || !s->enc)
		return -1;
	avcodec_free_context(&s->enc);
	av_frame_free(&s->pic);
	av_packet_free(&s->encoded);
	return 0;
}

static void rtsp_status(MRFFmpeg *s, int status)
{
	if (s->status)
		s->status(status);
}

/* opens the stream; its frames are decoded into outputColor */
int MR_FFmpeg_OpenRTSP3(MRFFmpeg **h, const char *rtspURL, int timeout, int outputColor)
{
	MRFFmpeg *s = *h;
	int ret;
	enum AVCodecID id;
	if (!s || !rtspURL || s->rtsp.ic || pix_fmt(outputColor) == AV_PIX_FMT_NONE)
		return -1;
	if ((ret = rtsp_open(&s->rtsp, rtspURL, timeout)) < 0) {
		rtsp_status(s, ret == AVERROR_EXIT ? ERR_TIMEOUT : ERR_OPEN_STREAM);
		return -1;
	}
	id = s->rtsp.ic->streams[s->rtsp.video]->codecpar->codec_id;
	if (id != AV_CODEC_ID_H264 && id != AV_CODEC_ID_HEVC) {
		avformat_close_input(&s->rtsp.ic);
		rtsp_status(s, ERR_CODEC_NOT_FOUND);
		return -1;
	}
	/* the decoder opens at the stream's first frame */
	avcodec_free_context(&s->video);
	s->codec = id == AV_CODEC_ID_HEVC ? CODEC_H265 : CODEC_H264;
	s->color = outputColor;
	if (!s->raw)
		s->raw = av_packet_alloc();
	rtsp_status(s, RTSP_PLAY);
	return 0;
}

/* without a colour the stream keeps the one set before (SetOutputColor, OpenDecoder), else YUV420P */
int MR_FFmpeg_OpenRTSP(MRFFmpeg **h, const char *rtspURL, int timeout)
{
	return MR_FFmpeg_OpenRTSP3(h, rtspURL, timeout, *h && (*h)->color != PIXEL_ERROR ? (*h)->color : PIXEL_YUV420P);
}

int MR_FFmpeg_OpenRTSP2(MRFFmpeg **h, const char *rtspURL, int outputColor)
{
	return MR_FFmpeg_OpenRTSP3(h, rtspURL, RTSP_TIMEOUT, outputColor);
}

/* the stream's next video frame, or -1 (an interrupted read reports no status) */
static int read_rtsp(MRFFmpeg *s)
{
	int ret;
	if (!s || !s->rtsp.ic)
		return -1;
	if ((ret = rtsp_read(&s->rtsp, s->raw)) < 0) {
		if (!s->rtsp.interrupted)
			rtsp_status(s, ret == AVERROR_EXIT ? ERR_TIMEOUT : ret == AVERROR_EOF ? RTSP_STOP : ERR_READ_FRAME);
		return -1;
	}
	return 0;
}

/* the frame as it came (Annex B), valid until the next read; returns its size */
int MR_FFmpeg_GetRawFrameRTSP(MRFFmpeg **h, uint8_t **output, int *type)
{
	MRFFmpeg *s = *h;
	if (read_rtsp(s) < 0)
		return -1;
	*output = s->raw->data;
	*type = s->raw->flags & AV_PKT_FLAG_KEY ? MR_FT_FRAME_I : MR_FT_FRAME_P;
	return s->raw->size;
}

int MR_FFmpeg_GetDecodeFrameRTSP2(MRFFmpeg **h, FrameStruct *output, int autoAllocMemory)
{
	MRFFmpeg *s = *h;
	if (read_rtsp(s) < 0)
		return -1;
	if (decode_into(s, s->raw->data, s->raw->size, output, autoAllocMemory) < 0) {
		rtsp_status(s, ERR_DECODE_FRAME);
		return -1;
	}
	return 0;
}

/* as GetDecodeFrameRTSP2, the picture's byte count returned */
int MR_FFmpeg_GetDecodeFrameRTSP(MRFFmpeg **h, uint8_t **output, int *width, int *height, int *type, int autoAllocMemory)
{
	FrameStruct f = { .data = *output };
	if (MR_FFmpeg_GetDecodeFrameRTSP2(h, &f, autoAllocMemory) < 0)
		return -1;
	*output = f.data;
	*width = f.width;
	*height = f.height;
	*type = f.type;
	return f.length;
}

int MR_FFmpeg_SendRTSPCommand(MRFFmpeg **h, int cmd, int value)
{
	char body[64];
	if (!*h || !(*h)->rtsp.ic)
		return -1;
	snprintf(body, sizeof(body), "command: %d\r\nvalue: %d\r\n", cmd, value);
	return rtsp_request((*h)->rtsp.url, "SET_PARAMETER", body) == 200 ? 0 : -1;
}

int MR_FFmpeg_SetCallbackRTSPStatus(MRFFmpeg **h, void (*fn)(int))
{
	if (!*h)
		return -1;
	(*h)->status = fn;
	return 0;
}

/* ends a read that waits, and every read after it, until the stream is closed */
int MR_FFmpeg_InterruptRTSP(MRFFmpeg **h)
{
	if (!*h || !(*h)->rtsp.ic)
		return -1;
	(*h)->rtsp.interrupted = 1;
	return 0;
}

int MR_FFmpeg_CloseRTSP(MRFFmpeg **h)
{
	MRFFmpeg *s = *h;
	if (!s || !s->rtsp.ic)
		return -1;
	avformat_close_input(&s->rtsp.ic);
	rtsp_status(s, RTSP_STOP);
	return 0;
}

/* libavcodec helpers shared by the stand-ins for the maker's MRFFmpeg.dll and MRMediaSDK.dll
 * (see each .c file's top): codec probe, decoder, one frame's decode, picture conversion. */
#ifndef AVDECODE_H
#define AVDECODE_H

#include <stdint.h>
#include <libavcodec/avcodec.h>
#include <libswscale/swscale.h>
#include <libavutil/imgutils.h>

/* MRFFmpeg.AV_CODEC_FMT */
enum { CODEC_NONE = -1, CODEC_H264, CODEC_H265 };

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

#endif

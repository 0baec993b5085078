/* Shared by the stand-ins for the DVR maker's DLLs behind 005 MelbeFen GarvoZo (StreamPlayer,
 * GridModule, DrivingInfo, VideoDownload, HSPCSDK; see each .c file's top): SAY prints one line of
 * what a stand-in was given, at once (stdout is shared with the C# side), and the C# LPWStr strings
 * (UTF-16) turn into UTF-8 and back (BMP characters). */
#ifndef GARVOZO_H
#define GARVOZO_H

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SAY(...) (printf(__VA_ARGS__), putchar('\n'), fflush(stdout))

static inline char *w2u(const uint16_t *w, char *out, size_t n)
{
	size_t i = 0;
	for (; w && *w && i + 4 < n; w++) {
		if (*w < 0x80)
			out[i++] = *w;
		else if (*w < 0x800) {
			out[i++] = 0xC0 | (*w >> 6);
			out[i++] = 0x80 | (*w & 0x3F);
		} else {
			out[i++] = 0xE0 | (*w >> 12);
			out[i++] = 0x80 | ((*w >> 6) & 0x3F);
			out[i++] = 0x80 | (*w & 0x3F);
		}
	}
	out[i] = 0;
	return out;
}

static inline uint16_t *u2w(const char *s, uint16_t *out, size_t n)
{
	const unsigned char *p = (const unsigned char *)s;
	size_t i = 0;
	while (*p && i + 1 < n) {
		if (*p < 0x80)
			out[i++] = *p++;
		else if (*p < 0xE0) {
			out[i++] = (p[0] & 0x1F) << 6 | (p[1] & 0x3F);
			p += 2;
		} else {
			out[i++] = (p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F);
			p += 3;
		}
	}
	out[i] = 0;
	return out;
}

#endif

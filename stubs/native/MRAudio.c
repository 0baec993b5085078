/*
 * Stand-in for MRAudio.dll, the maker's sound-device player (wrapper: 013 HS_Audio/MRAudio.cs).
 * There is no sound device here: a player accepts its format (WAVE format tag, channels, rate,
 * bits) and the data it is fed, and counts the bytes it received. Only the entry points that
 * some caller reaches are exported.
 */
#include <stdlib.h>

typedef struct {
	unsigned short formatTag;
	unsigned short channels;
	unsigned short samplesPerSec;
	unsigned short bitsPerSample;
	long long received;		/* bytes fed through MR_Audio_FillData */
} MRAudio;

int MR_Audio_Init(MRAudio **h, unsigned short FormatTag, unsigned short Channels, unsigned short SamplesPerSec,
		unsigned short BitsPerSample)
{
	*h = calloc(1, sizeof(MRAudio));
	if (!*h)
		return -1;
	(*h)->formatTag = FormatTag;
	(*h)->channels = Channels;
	(*h)->samplesPerSec = SamplesPerSec;
	(*h)->bitsPerSample = BitsPerSample;
	return 0;
}

int MR_Audio_FillData(MRAudio **h, const void *data, int size)
{
	if (!*h)
		return -1;
	(*h)->received += size;
	return 0;
}

int MR_Audio_Destroy(MRAudio **h)
{
	free(*h);
	*h = NULL;
	return 0;
}

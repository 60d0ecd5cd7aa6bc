/* Stand-in on Linux for the Windows DLL winmm.dll: only sndPlaySound, which TimerForm calls.
   There is no sound device here: it checks that it was given a RIFF/WAVE and says on
   standard error what it would play. Failures return 0 with errno set. */
#include <errno.h>
#include <stdio.h>
#include <string.h>

#define SND_ASYNC 0x0001
#define SND_MEMORY 0x0004
#define SND_LOOP 0x0008

int sndPlaySound(const void *sound, unsigned int flags) {
	unsigned char head[12] = { 0 };
	unsigned long size;
	if(sound == NULL) {
		fprintf(stderr, "winmm stand-in: sound stopped\n");
		return 1;
	}
	if(flags & SND_MEMORY) {
		memcpy(head, sound, sizeof head);
		size = (head[4] | head[5] << 8 | head[6] << 16 | (unsigned long) head[7] << 24) + 8;
	} else {
		FILE *file = fopen((const char *) sound, "rb");
		if(file == NULL) {
			return 0;
		}
		fread(head, 1, sizeof head, file);
		fseek(file, 0, SEEK_END);
		size = ftell(file);
		fclose(file);
	}
	if(memcmp(head, "RIFF", 4) != 0 || memcmp(head + 8, "WAVE", 4) != 0) {
		errno = EINVAL;
		return 0;
	}
	fprintf(stderr, "winmm stand-in: playing %s, %lu bytes (async %d, loop %d)\n",
		(flags & SND_MEMORY) ? "wave from memory" : (const char *) sound, size,
		(flags & SND_ASYNC) != 0, (flags & SND_LOOP) != 0);
	return 1;
}

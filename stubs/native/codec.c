/* Stand-in for the native library codec (the video and audio encoder, ui/src AVIMaker.cs and OGGMaker.cs).
   Plain stand-in: no encoder here. Every start, encode and decode returns -1, which the callers log and report as a failure. */
#include <stdint.h>

int av_vim_init_encoder(int width, int height, int bit_rate, void *filename, void *filenameAudio) { return -1; }
int av_vim_encode(void *in_buffer) { return -1; }
void av_vim_close_file(void) { }

int av_vim_encodeA(intptr_t samples_buf, int lenght) { return -1; }
int av_vim_initA(intptr_t filenameA) { return -1; }
void av_vim_closeA(void) { }
int av_vim_AudioDecodeFileToFile(intptr_t inFilename, intptr_t outFilename) { return -1; }

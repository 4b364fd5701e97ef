/* Stand-in for the native library "lzmalib" that vim/src/ralveto/LZMA.cs calls: LZMA2 compress and
 * uncompress between two open file descriptors, done by liblzma.
 * File layout: one byte of LZMA2 properties (the dictionary size), then the raw LZMA2 stream with its end marker.
 * Return codes are those of LZMA.cs's LzmaResult. liblzma's raw LZMA2 encoder runs on one thread, so the
 * threads argument is accepted and not used. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>
#include <lzma.h>

#define LZ_OK 0
#define LZ_ERROR_DATA 1
#define LZ_ERROR_MEM 2
#define LZ_ERROR_UNSUPPORTED 4
#define LZ_ERROR_PARAM 5
#define LZ_ERROR_INPUT_EOF 6
#define LZ_ERROR_READ 8
#define LZ_ERROR_WRITE 9
#define LZ_ERROR_PROGRESS 10
#define LZ_ERROR_FAIL 11

#define BUF_SIZE (1 << 16)

/* a non-zero return asks to stop */
typedef int (*CompressProgress)(uint64_t inSize, uint64_t outSize);

static ssize_t read_some(int fd, uint8_t *buf, size_t size)
{
	for (;;) {
		ssize_t n = read(fd, buf, size);
		if (n >= 0 || errno != EINTR)
			return n;
	}
}

static int write_all(int fd, const uint8_t *buf, size_t size)
{
	while (size > 0) {
		ssize_t n = write(fd, buf, size);
		if (n < 0) {
			if (errno == EINTR)
				continue;
			return -1;
		}
		buf += n;
		size -= (size_t)n;
	}
	return 0;
}

static int map_ret(lzma_ret ret)
{
	switch (ret) {
	case LZMA_OK:
	case LZMA_STREAM_END:
		return LZ_OK;
	case LZMA_MEM_ERROR:
	case LZMA_MEMLIMIT_ERROR:
		return LZ_ERROR_MEM;
	case LZMA_FORMAT_ERROR:
	case LZMA_DATA_ERROR:
		return LZ_ERROR_DATA;
	case LZMA_OPTIONS_ERROR:
		return LZ_ERROR_UNSUPPORTED;
	case LZMA_PROG_ERROR:
		return LZ_ERROR_PARAM;
	default:
		return LZ_ERROR_FAIL;
	}
}

/* Feeds infd through the coder strm into outfd until the coder reports the stream end. */
static int run(lzma_stream *strm, int infd, int outfd, int encoding, CompressProgress progress)
{
	uint8_t inbuf[BUF_SIZE], outbuf[BUF_SIZE];
	lzma_action action = LZMA_RUN;
	strm->next_out = outbuf;
	strm->avail_out = sizeof(outbuf);
	for (;;) {
		if (strm->avail_in == 0 && action == LZMA_RUN) {
			ssize_t n = read_some(infd, inbuf, sizeof(inbuf));
			if (n < 0)
				return LZ_ERROR_READ;
			strm->next_in = inbuf;
			strm->avail_in = (size_t)n;
			if (n == 0)
				action = LZMA_FINISH;
		}
		lzma_ret ret = lzma_code(strm, action);
		if (strm->avail_out == 0 || ret == LZMA_STREAM_END) {
			if (write_all(outfd, outbuf, sizeof(outbuf) - strm->avail_out) != 0)
				return LZ_ERROR_WRITE;
			strm->next_out = outbuf;
			strm->avail_out = sizeof(outbuf);
			if (progress != NULL && progress(strm->total_in, strm->total_out) != 0)
				return LZ_ERROR_PROGRESS;
		}
		if (ret == LZMA_STREAM_END)
			return LZ_OK;
		if (ret == LZMA_BUF_ERROR && !encoding)
			return LZ_ERROR_INPUT_EOF; /* the input ended before the end marker */
		if (ret != LZMA_OK)
			return map_ret(ret);
	}
}

int Lzma2FileCompress(intptr_t inHandle, intptr_t outHandle, int threads, CompressProgress progress)
{
	lzma_options_lzma opt;
	lzma_filter filters[2];
	lzma_stream strm = LZMA_STREAM_INIT;
	uint8_t props;
	uint32_t props_size = 0;
	(void)threads;
	if (lzma_lzma_preset(&opt, LZMA_PRESET_DEFAULT))
		return LZ_ERROR_PARAM;
	filters[0].id = LZMA_FILTER_LZMA2;
	filters[0].options = &opt;
	filters[1].id = LZMA_VLI_UNKNOWN;
	filters[1].options = NULL;
	if (lzma_properties_size(&props_size, &filters[0]) != LZMA_OK || props_size != 1
			|| lzma_properties_encode(&filters[0], &props) != LZMA_OK)
		return LZ_ERROR_PARAM;
	if (write_all((int)outHandle, &props, 1) != 0)
		return LZ_ERROR_WRITE;
	lzma_ret ret = lzma_raw_encoder(&strm, filters);
	if (ret != LZMA_OK)
		return map_ret(ret);
	int res = run(&strm, (int)inHandle, (int)outHandle, 1, progress);
	lzma_end(&strm);
	return res;
}

int Lzma2FileUncompress(intptr_t inHandle, intptr_t outHandle, CompressProgress progress)
{
	lzma_filter filters[2];
	lzma_stream strm = LZMA_STREAM_INIT;
	uint8_t props;
	ssize_t n = read_some((int)inHandle, &props, 1);
	if (n < 0)
		return LZ_ERROR_READ;
	if (n == 0)
		return LZ_ERROR_INPUT_EOF;
	filters[0].id = LZMA_FILTER_LZMA2;
	filters[0].options = NULL;
	filters[1].id = LZMA_VLI_UNKNOWN;
	filters[1].options = NULL;
	lzma_ret ret = lzma_properties_decode(&filters[0], NULL, &props, 1);
	if (ret != LZMA_OK)
		return map_ret(ret) == LZ_ERROR_UNSUPPORTED ? LZ_ERROR_DATA : map_ret(ret);
	ret = lzma_raw_decoder(&strm, filters);
	free(filters[0].options);
	if (ret != LZMA_OK)
		return map_ret(ret);
	int res = run(&strm, (int)inHandle, (int)outHandle, 0, progress);
	lzma_end(&strm);
	return res;
}

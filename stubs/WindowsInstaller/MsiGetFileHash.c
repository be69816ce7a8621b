/* Stand-in for msi.dll's MsiGetFileHash: built into libMsi.so, which Mono binds to [DllImport("Msi.dll")].
 * Fills the MSIFILEHASHINFO structure (a size field, then four 32-bit parts) with the MD5 of the file.
 * Returns 0 on success, 2 (file not found) when the file can't be opened, 87 (invalid parameter) otherwise. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct { uint32_t state[4]; uint64_t length; unsigned char buffer[64]; size_t used; } md5_context;

static const uint32_t K[64] = {
	0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee, 0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
	0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be, 0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
	0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa, 0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
	0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed, 0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
	0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c, 0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
	0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05, 0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
	0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039, 0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
	0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1, 0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391 };
static const unsigned char R[64] = {
	7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
	4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21 };

static void md5_block(md5_context *ctx, const unsigned char *block)
{
	uint32_t w[16], a = ctx->state[0], b = ctx->state[1], c = ctx->state[2], d = ctx->state[3];
	for (int i = 0; i < 16; i++)
		w[i] = block[i * 4] | (block[i * 4 + 1] << 8) | (block[i * 4 + 2] << 16) | ((uint32_t)block[i * 4 + 3] << 24);
	for (int i = 0; i < 64; i++) {
		uint32_t f; int g;
		if (i < 16) { f = (b & c) | (~b & d); g = i; }
		else if (i < 32) { f = (d & b) | (~d & c); g = (5 * i + 1) % 16; }
		else if (i < 48) { f = b ^ c ^ d; g = (3 * i + 5) % 16; }
		else { f = c ^ (b | ~d); g = (7 * i) % 16; }
		f += a + K[i] + w[g];
		a = d; d = c; c = b;
		b += (f << R[i]) | (f >> (32 - R[i]));
	}
	ctx->state[0] += a; ctx->state[1] += b; ctx->state[2] += c; ctx->state[3] += d;
}

static void md5_update(md5_context *ctx, const unsigned char *data, size_t size)
{
	ctx->length += size;
	while (size > 0) {
		size_t take = 64 - ctx->used < size ? 64 - ctx->used : size;
		memcpy(ctx->buffer + ctx->used, data, take);
		ctx->used += take; data += take; size -= take;
		if (ctx->used == 64) { md5_block(ctx, ctx->buffer); ctx->used = 0; }
	}
}

static void md5_final(md5_context *ctx, uint32_t digest[4])
{
	uint64_t bits = ctx->length * 8;
	unsigned char pad = 0x80, zero = 0, size[8];
	md5_update(ctx, &pad, 1);
	while (ctx->used != 56) md5_update(ctx, &zero, 1);
	for (int i = 0; i < 8; i++) size[i] = (unsigned char)(bits >> (8 * i));
	md5_update(ctx, size, 8);
	/* the digest's bytes, read as four little-endian 32-bit parts */
	memcpy(digest, ctx->state, 16);
}

/* Mono hands CharSet.Unicode strings over as UTF-16; the file system wants UTF-8. */
static void utf16_to_utf8(const uint16_t *source, char *target, size_t capacity)
{
	size_t n = 0;
	for (; *source && n + 4 < capacity; source++) {
		uint32_t c = *source;
		if (c >= 0xD800 && c < 0xDC00 && source[1] >= 0xDC00 && source[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++source - 0xDC00);
		if (c < 0x80) target[n++] = (char)c;
		else if (c < 0x800) { target[n++] = 0xC0 | (c >> 6); target[n++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { target[n++] = 0xE0 | (c >> 12); target[n++] = 0x80 | ((c >> 6) & 0x3F); target[n++] = 0x80 | (c & 0x3F); }
		else { target[n++] = 0xF0 | (c >> 18); target[n++] = 0x80 | ((c >> 12) & 0x3F); target[n++] = 0x80 | ((c >> 6) & 0x3F); target[n++] = 0x80 | (c & 0x3F); }
	}
	target[n] = 0;
}

uint32_t MsiGetFileHashW(const uint16_t *filePath, uint32_t options, uint32_t *hashInfo)
{
	char path[4096];
	unsigned char chunk[65536];
	md5_context ctx = { { 0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476 }, 0, { 0 }, 0 };
	if (filePath == NULL || hashInfo == NULL || options != 0 || hashInfo[0] != 20)
		return 87;
	utf16_to_utf8(filePath, path, sizeof path);
	FILE *file = fopen(path, "rb");
	if (file == NULL)
		return 2;
	size_t read;
	while ((read = fread(chunk, 1, sizeof chunk, file)) > 0)
		md5_update(&ctx, chunk, read);
	fclose(file);
	md5_final(&ctx, hashInfo + 1);
	return 0;
}

/* Stand-in for Windows DPAPI on Linux, where crypt32.dll and kernel32.dll do not exist: the same
   three exports that SeltetixDpapi imports, built into the app's output folder under those names.
   It copies the blob and gives no protection; it is never built for Windows. */
#include <stdlib.h>
#include <string.h>

typedef struct { int cbData; unsigned char *pbData; } DATA_BLOB;

static int copy_blob(const DATA_BLOB *in, DATA_BLOB *out)
{
    if (!in || !out || in->cbData < 0) return 0;
    out->pbData = malloc(in->cbData > 0 ? (size_t)in->cbData : 1);
    if (!out->pbData) return 0;
    if (in->cbData > 0) memcpy(out->pbData, in->pbData, (size_t)in->cbData);
    out->cbData = in->cbData;
    return 1;
}

int CryptProtectData(DATA_BLOB *in, const void *description, void *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *out)
{
    return copy_blob(in, out);
}

int CryptUnprotectData(DATA_BLOB *in, void **description, void *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *out)
{
    if (description) *description = NULL;
    return copy_blob(in, out);
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

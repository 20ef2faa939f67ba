/*
 * Stand-in for the native unity_ar library: only daldarel_md5_signature, which writes the MD5
 * of a byte buffer as 32 lower-case hex characters, computed with OpenSSL libcrypto (EVP).
 */
#include <openssl/evp.h>

/* Writes exactly 32 hex characters into sig (no terminating NUL); returns 0, or -1 on failure. */
int daldarel_md5_signature(const unsigned char *data, int sz, unsigned char *sig)
{
    static const char hex[] = "0123456789abcdef";
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int len = 0;
    unsigned int i;

    if (!EVP_Digest(data, (size_t)sz, md, &len, EVP_md5(), NULL))
    {
        return -1;
    }
    for (i = 0; i < len; i++)
    {
        sig[2 * i] = (unsigned char)hex[md[i] >> 4];
        sig[2 * i + 1] = (unsigned char)hex[md[i] & 0x0f];
    }
    return 0;
}

/*
 * Stand-in for Windows' bcrypt.dll, which Mono on Linux lacks: only the calls that jose-jwt's
 * AES-GCM makes, doing AES-GCM alone, with OpenSSL.
 */
#include <stdint.h>
#include <string.h>
#include <openssl/evp.h>

typedef struct
{
    int size;
    unsigned char bytes[32];
} KEY;

// The leading members of BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO.
typedef struct
{
    int cbSize;
    int dwInfoVersion;
    unsigned char *pbNonce;
    int cbNonce;
    unsigned char *pbAuthData;
    int cbAuthData;
    unsigned char *pbTag;
    int cbTag;
} AUTHENTICATED_CIPHER_MODE_INFO;

static int aes;

unsigned int BCryptOpenAlgorithmProvider(void **algorithm, const uint16_t *algId, const uint16_t *implementation, unsigned int flags)
{
    *algorithm = &aes;
    return 0;
}

unsigned int BCryptCloseAlgorithmProvider(void *algorithm, unsigned int flags)
{
    return 0;
}

unsigned int BCryptSetProperty(void *algorithm, const uint16_t *name, const unsigned char *value, int size, int flags)
{
    return 0;
}

// Answers "AuthTagLength" (GCM's tags take 12 to 16 bytes, in steps of 1) and "ObjectLength".
unsigned int BCryptGetProperty(void *algorithm, const uint16_t *name, unsigned char *output, int size, int *result, unsigned int flags)
{
    int objectLength = sizeof(KEY), tagLengths[3] = { 12, 16, 1 };
    int authTagLength = name[0] == 'A';

    *result = authTagLength ? sizeof(tagLengths) : sizeof(objectLength);

    if (output != NULL)
        memcpy(output, authTagLength ? (void *)tagLengths : (void *)&objectLength, *result);

    return 0;
}

// The blob's key follows a magic, a version and its length. The handle is the caller's key object.
unsigned int BCryptImportKey(void *algorithm, void *importKey, const uint16_t *blobType, KEY **key, KEY *keyObject, int keyObjectSize, const unsigned char *blob, int blobSize, unsigned int flags)
{
    keyObject->size = blobSize - 12;
    memcpy(keyObject->bytes, blob + 12, keyObject->size);
    *key = keyObject;
    return 0;
}

unsigned int BCryptDestroyKey(KEY *key)
{
    return 0;
}

static unsigned int Crypt(KEY *key, const unsigned char *input, int inputSize, AUTHENTICATED_CIPHER_MODE_INFO *info, unsigned char *output, int *result, int encrypt)
{
    const EVP_CIPHER *cipher = key->size == 16 ? EVP_aes_128_gcm() : key->size == 24 ? EVP_aes_192_gcm() : EVP_aes_256_gcm();
    EVP_CIPHER_CTX *context;
    int length;
    unsigned int status = 0xC0000001;

    *result = inputSize;

    if (output == NULL)
        return 0;

    context = EVP_CIPHER_CTX_new();

    if (EVP_CipherInit_ex(context, cipher, NULL, NULL, NULL, encrypt)
        && EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_SET_IVLEN, info->cbNonce, NULL)
        && EVP_CipherInit_ex(context, NULL, NULL, key->bytes, info->pbNonce, encrypt)
        && EVP_CipherUpdate(context, NULL, &length, info->pbAuthData, info->cbAuthData)
        && EVP_CipherUpdate(context, output, &length, input, inputSize)
        && (encrypt || EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_SET_TAG, info->cbTag, info->pbTag)))
    {
        if (!EVP_CipherFinal_ex(context, output + length, &length))
            status = 0xC000A002; // the tag does not match
        else if (!encrypt || EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_GET_TAG, info->cbTag, info->pbTag))
            status = 0;
    }

    EVP_CIPHER_CTX_free(context);
    return status;
}

unsigned int BCryptEncrypt(KEY *key, const unsigned char *input, int inputSize, AUTHENTICATED_CIPHER_MODE_INFO *info, unsigned char *iv, int ivSize, unsigned char *output, int outputSize, int *result, unsigned int flags)
{
    return Crypt(key, input, inputSize, info, output, result, 1);
}

unsigned int BCryptDecrypt(KEY *key, const unsigned char *input, int inputSize, AUTHENTICATED_CIPHER_MODE_INFO *info, unsigned char *iv, int ivSize, unsigned char *output, int outputSize, int *result, unsigned int flags)
{
    return Crypt(key, input, inputSize, info, output, result, 0);
}

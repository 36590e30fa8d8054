/*
 * Заглушка (stand-in) нативных библиотек производителя, которых нет в наличии:
 * SOLVIZACrypt32v2.dll (HASH*), BHMCMF.dll (CMF*), BHMCERTAPI.dll и CERTAPI.dll (CERTAPI*).
 * Одна библиотека для Linux/Mono; реальную работу выполняет libcrypto (OpenSSL):
 * SHA-256 вместо хэша, RSA PKCS#1 v1.5 / SHA-256 вместо ЭЦП, разбор и проверка X.509 и СОС.
 * Реализованы только точки входа, которые вызывает код проекта; коды возврата - значения
 * перечислений CALDANIX.CMF30_RESULT и BHCertAPINET.CERTAPI_RESULT.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/x509.h>
#include <openssl/x509v3.h>
#include <openssl/rsa.h>
#include <openssl/rand.h>
#include <openssl/bn.h>

/* CMF30_RESULT */
enum {
    CMF_OK = 0, CMF_ERROR = 1, CMF_NULL_PARAMETER = 2, CMF_PARAMETER_INCORRECT = 3, CMF_NOT_INITIALIZE = 4,
    CMF_PTYPE_INCORRECT = 5, CMF_PARAMS_NOT_FOUND = 6, CMF_MEMORY_ERROR = 17, CMF_FILE_OPEN_ERROR = 21,
    CMF_FILE_WRITE_ERROR = 23, CMF_CONT_STRUCTURE_ERROR = 33, CMF_HASH_INITIALIZE = 42,
    CMF_HASH_NOT_INITIALIZE = 43, CMF_EDS_KEY_NOT_FOUND = 46, CMF_EDS_INITIALIZE = 48,
    CMF_EDS_NOT_INITIALIZE = 49, CMF_EDS_NOT_FOUND = 50, CMF_EDS_MAKE_SIGN_ERROR = 53,
    CMF_EDS_SIGN_INCORRECT = 54, CMF_PFOK_KEYS_NOT_FOUND = 59, CMF_PFOK_GENERAL_KEY_ERROR = 61,
    CMF_GOST_INITIALIZE = 63, CMF_GOST_NOT_INITIALIZE = 64, CMF_GOST_CHTABLE_NOT_FOUND = 66,
    CMF_GOST_IV_NOT_FOUND = 67, CMF_GOST_KEY_NOT_FOUND = 68, CMF_GOST_BAD_PARAMS = 71,
    CMF_TOKEN_FORMAT_INCORRECT = 78
};
/* CERTAPI_RESULT */
enum {
    CERTAPI_OK = 0, CERTAPI_ERROR = 1, CERTAPI_NULL_PARAMETER = 2, CERTAPI_PARAMETER_INCORRECT = 3,
    CERTAPI_PARAMS_NOT_FOUND = 6, CERTAPI_INVALID_DATA_IN_DER = 20, CERTAPI_FILE_OPEN_ERROR = 21,
    CERTAPI_EDS_SIGN_INCORRECT = 54, CERTAPI_CERTIFICATE_NOT_FOUND = 84
};
/* ParametersType */
enum { PTYPE_HASH = 4, PTYPE_EDS = 7, PTYPE_PKEY_V = 29, PTYPE_PKEY_KEY = 30, PTYPE_GOST_IV = 35 };
enum { EDS_CHECK = 0, EDS_MAKE = 1 };
enum { GOST_MODE_FGAMMING = 2 };
enum { GOST_ENCRYPT = 0 };
enum { PKEY_ONE_SIDE_A = 3, PKEY_ONE_SIDE_B = 4 };

#define MAX_HANDLES 256
#define MAX_PARAMS 64

typedef struct { uint8_t *data; uint32_t len; } param_t;

typedef struct {
    EVP_PKEY *priv;            /* закрытый ключ из контейнера */
    EVP_PKEY *pub;             /* открытый ключ из сертификата */
    char *password;            /* пароль контейнера */
    param_t params[MAX_PARAMS];
    int eds_mode;              /* -1 нет операции, иначе EDS_CHECK / EDS_MAKE */
    EVP_MD_CTX *eds;
    EVP_MD_CTX *hash;
    int gost_open, gost_dir, gost_pos;
    uint32_t gost_key[8];
    uint8_t gost_sbox[8][16], gost_iv[8], gost_gamma[8];
    uint8_t *token;
} cmf_ctx;

typedef struct { char **serials; uint32_t count; } cert_list;

static cmf_ctx *cmf_table[MAX_HANDLES];
static cert_list *list_table[MAX_HANDLES];
static int certapi_table[MAX_HANDLES];
static char *work_path;
static char last_error[512];

static cmf_ctx *cmf_get(uintptr_t h)
{
    return (h == 0 || h > MAX_HANDLES) ? NULL : cmf_table[h - 1];
}

static void set_param(cmf_ctx *c, int type, const uint8_t *data, uint32_t len)
{
    free(c->params[type].data);
    c->params[type].data = malloc(len ? len : 1);
    memcpy(c->params[type].data, data, len);
    c->params[type].len = len;
}

static param_t *get_param(cmf_ctx *c, int type)
{
    return (type > 0 && type < MAX_PARAMS && c->params[type].data) ? &c->params[type] : NULL;
}

/* Целое без знака из 4 байт, младший байт первым */
static uint32_t le32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* Пути приходят в виде Windows: обратная косая черта заменяется на прямую */
static char *norm_path(const char *p, size_t n)
{
    char *s = malloc(n + 1);
    for (size_t i = 0; i < n; i++)
        s[i] = p[i] == '\\' ? '/' : p[i];
    s[n] = 0;
    return s;
}

/* ======================= SOLVIZACrypt32v2: HASH* ======================= */

static EVP_MD_CTX *global_hash;

void HASHInit(const uint8_t *h)
{
    if (!global_hash)
        global_hash = EVP_MD_CTX_new();
    EVP_DigestInit_ex(global_hash, EVP_sha256(), NULL);
    EVP_DigestUpdate(global_hash, h, 32);
}

int HASHAddBlock(uint32_t size, const uint8_t *block)
{
    return global_hash && EVP_DigestUpdate(global_hash, block, size) == 1;
}

void HASHDone(uint16_t L, uint8_t *result, uint8_t resultSize)
{
    uint8_t md[32];
    unsigned int n = 0;
    (void)resultSize;
    if (!global_hash)
        return;
    EVP_DigestFinal_ex(global_hash, md, &n);
    memcpy(result, md, L / 8 < 32 ? L / 8 : 32);
}

/* ======================= BHMCMF: CMF* ======================= */

int CMFInitialize(uintptr_t *context)
{
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!cmf_table[i]) {
            cmf_table[i] = calloc(1, sizeof(cmf_ctx));
            cmf_table[i]->eds_mode = -1;
            *context = (uintptr_t)(i + 1);
            return CMF_OK;
        }
    }
    *context = 0;
    return CMF_MEMORY_ERROR;
}

int CMFUnInitialize(uintptr_t *context)
{
    cmf_ctx *c = cmf_get(*context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    EVP_PKEY_free(c->priv);
    EVP_PKEY_free(c->pub);
    free(c->password);
    for (int i = 0; i < MAX_PARAMS; i++)
        free(c->params[i].data);
    EVP_MD_CTX_free(c->eds);
    EVP_MD_CTX_free(c->hash);
    free(c->token);
    free(c);
    cmf_table[*context - 1] = NULL;
    *context = 0;
    return CMF_OK;
}

int CMFContainerImportFromFile(uintptr_t context, const char *fileName, const char *pass, uint32_t passLen)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (!fileName || !pass)
        return CMF_NULL_PARAMETER;
    char *path = norm_path(fileName, strlen(fileName));
    BIO *bio = BIO_new_file(path, "r");
    free(path);
    if (!bio)
        return CMF_FILE_OPEN_ERROR;
    char *password = strndup(pass, passLen);
    EVP_PKEY *key = PEM_read_bio_PrivateKey(bio, NULL, NULL, password);
    BIO_free(bio);
    if (!key) {
        free(password);
        return CMF_CONT_STRUCTURE_ERROR;
    }
    EVP_PKEY_free(c->priv);
    free(c->password);
    c->priv = key;
    c->password = password;
    return CMF_OK;
}

int CMFContainerExportToFile(uintptr_t context, const char *fileName)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (!c->priv)
        return CMF_PARAMS_NOT_FOUND;
    char *path = norm_path(fileName, strlen(fileName));
    BIO *bio = BIO_new_file(path, "w");
    free(path);
    if (!bio)
        return CMF_FILE_WRITE_ERROR;
    int ok = PEM_write_bio_PKCS8PrivateKey(bio, c->priv, EVP_aes_256_cbc(), c->password,
                                           (int)strlen(c->password), NULL, NULL);
    BIO_free(bio);
    return ok ? CMF_OK : CMF_FILE_WRITE_ERROR;
}

int CMFSetPublicParameter(uintptr_t context, int pType, const uint8_t *parameter, uint32_t paramSize)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (pType <= 0 || pType >= MAX_PARAMS)
        return CMF_PTYPE_INCORRECT;
    if (!parameter)
        return CMF_NULL_PARAMETER;
    set_param(c, pType, parameter, paramSize);
    return CMF_OK;
}

int CMFGetPublicParameter(uintptr_t context, int pType, uint8_t *parameter, uint32_t *paramSize)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    param_t *p = get_param(c, pType);
    if (!p)
        return CMF_PARAMS_NOT_FOUND;
    if (parameter)
        memcpy(parameter, p->data, p->len);
    *paramSize = p->len;
    return CMF_OK;
}

int CMFEdsInit(uintptr_t context, int reqMakeSign)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (c->eds_mode != -1)
        return CMF_EDS_INITIALIZE;
    EVP_PKEY *key = reqMakeSign == EDS_MAKE ? c->priv : c->pub;
    if (!key)
        return CMF_EDS_KEY_NOT_FOUND;
    if (reqMakeSign != EDS_MAKE && !get_param(c, PTYPE_EDS))
        return CMF_EDS_NOT_FOUND;
    if (!c->eds)
        c->eds = EVP_MD_CTX_new();
    if (EVP_DigestInit_ex(c->eds, EVP_sha256(), NULL) != 1)
        return CMF_ERROR;
    c->eds_mode = reqMakeSign == EDS_MAKE ? EDS_MAKE : EDS_CHECK;
    return CMF_OK;
}

int CMFEdsAddBlock(uintptr_t context, const uint8_t *data, uint32_t dataSize)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (c->eds_mode == -1)
        return CMF_EDS_NOT_INITIALIZE;
    EVP_DigestUpdate(c->eds, data, dataSize);
    return CMF_OK;
}

/* RSA PKCS#1 v1.5 над готовым хэшем SHA-256 */
static int rsa_sign_digest(EVP_PKEY *key, const uint8_t *md, uint8_t **sig, size_t *siglen)
{
    EVP_PKEY_CTX *pc = EVP_PKEY_CTX_new(key, NULL);
    int ok = pc && EVP_PKEY_sign_init(pc) == 1 && EVP_PKEY_CTX_set_signature_md(pc, EVP_sha256()) == 1
             && EVP_PKEY_sign(pc, NULL, siglen, md, 32) == 1;
    if (ok) {
        *sig = malloc(*siglen);
        ok = EVP_PKEY_sign(pc, *sig, siglen, md, 32) == 1;
    }
    EVP_PKEY_CTX_free(pc);
    return ok;
}

static int rsa_verify_digest(EVP_PKEY *key, const uint8_t *md, const uint8_t *sig, size_t siglen)
{
    EVP_PKEY_CTX *pc = EVP_PKEY_CTX_new(key, NULL);
    int ok = pc && EVP_PKEY_verify_init(pc) == 1 && EVP_PKEY_CTX_set_signature_md(pc, EVP_sha256()) == 1
             && EVP_PKEY_verify(pc, sig, siglen, md, 32) == 1;
    EVP_PKEY_CTX_free(pc);
    return ok;
}

int CMFEdsDone(uintptr_t context)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (c->eds_mode == -1)
        return CMF_EDS_NOT_INITIALIZE;
    uint8_t md[32];
    unsigned int n = 0;
    EVP_DigestFinal_ex(c->eds, md, &n);
    int mode = c->eds_mode;
    c->eds_mode = -1;
    if (mode == EDS_MAKE) {
        uint8_t *sig = NULL;
        size_t siglen = 0;
        if (!rsa_sign_digest(c->priv, md, &sig, &siglen)) {
            free(sig);
            return CMF_EDS_MAKE_SIGN_ERROR;
        }
        set_param(c, PTYPE_EDS, sig, (uint32_t)siglen);
        free(sig);
        return CMF_OK;
    }
    param_t *p = get_param(c, PTYPE_EDS);
    if (!p)
        return CMF_EDS_NOT_FOUND;
    return rsa_verify_digest(c->pub, md, p->data, p->len) ? CMF_OK : CMF_EDS_SIGN_INCORRECT;
}

int CMFHashInit(uintptr_t context)
{
    static const uint8_t start[32] = { 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA,
                                       0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA };
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (c->hash)
        return CMF_HASH_INITIALIZE;
    c->hash = EVP_MD_CTX_new();
    EVP_DigestInit_ex(c->hash, EVP_sha256(), NULL);
    EVP_DigestUpdate(c->hash, start, 32);
    return CMF_OK;
}

int CMFHashAddBlock(uintptr_t context, const uint8_t *data, uint32_t dataSize)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (!c->hash)
        return CMF_HASH_NOT_INITIALIZE;
    EVP_DigestUpdate(c->hash, data, dataSize);
    return CMF_OK;
}

int CMFHashDone(uintptr_t context)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (!c->hash)
        return CMF_HASH_NOT_INITIALIZE;
    uint8_t md[32];
    unsigned int n = 0;
    EVP_DigestFinal_ex(c->hash, md, &n);
    EVP_MD_CTX_free(c->hash);
    c->hash = NULL;
    set_param(c, PTYPE_HASH, md, 32);
    return CMF_OK;
}

int CMFGenRandomData(uintptr_t context, uint32_t countBlocks, uint8_t *data)
{
    if (!cmf_get(context))
        return CMF_NOT_INITIALIZE;
    return RAND_bytes(data, (int)countBlocks * 32) == 1 ? CMF_OK : CMF_ERROR;
}

/* Блок параметров - случайные 256 бит (описание не хранится) */
int CMFGenParameter(uintptr_t context, int pType, const uint8_t *description, uint32_t descrSize)
{
    uint8_t value[32];
    (void)description; (void)descrSize;
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (pType <= 0 || pType >= MAX_PARAMS)
        return CMF_PTYPE_INCORRECT;
    RAND_bytes(value, 32);
    set_param(c, pType, value, 32);
    return CMF_OK;
}

/* Разовый ключ: сторона A - случайный ключ, зашифрованный RSA-OAEP открытым ключом получателя (PTYPE_PKEY_V);
   сторона B - расшифрование PTYPE_PKEY_V закрытым ключом контейнера */
int CMFPKeyGenerate(uintptr_t context, int aType, uint32_t keySize)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (keySize != 256 || (aType != PKEY_ONE_SIDE_A && aType != PKEY_ONE_SIDE_B))
        return CMF_PARAMETER_INCORRECT;
    param_t *v = get_param(c, PTYPE_PKEY_V);
    EVP_PKEY *key = aType == PKEY_ONE_SIDE_A ? c->pub : c->priv;
    if (!key || (aType == PKEY_ONE_SIDE_B && !v))
        return CMF_PFOK_KEYS_NOT_FOUND;
    uint8_t secret[32], *out = NULL;
    size_t outlen = 0;
    EVP_PKEY_CTX *pc = EVP_PKEY_CTX_new(key, NULL);
    int ok;
    if (aType == PKEY_ONE_SIDE_A) {
        RAND_bytes(secret, 32);
        ok = pc && EVP_PKEY_encrypt_init(pc) == 1 && EVP_PKEY_CTX_set_rsa_padding(pc, RSA_PKCS1_OAEP_PADDING) == 1
             && EVP_PKEY_encrypt(pc, NULL, &outlen, secret, 32) == 1;
        if (ok) {
            out = malloc(outlen);
            ok = EVP_PKEY_encrypt(pc, out, &outlen, secret, 32) == 1;
        }
        if (ok) {
            set_param(c, PTYPE_PKEY_KEY, secret, 32);
            set_param(c, PTYPE_PKEY_V, out, (uint32_t)outlen);
        }
    } else {
        ok = pc && EVP_PKEY_decrypt_init(pc) == 1 && EVP_PKEY_CTX_set_rsa_padding(pc, RSA_PKCS1_OAEP_PADDING) == 1
             && EVP_PKEY_decrypt(pc, NULL, &outlen, v->data, v->len) == 1;
        if (ok) {
            out = malloc(outlen);
            ok = EVP_PKEY_decrypt(pc, out, &outlen, v->data, v->len) == 1 && outlen == 32;
        }
        if (ok)
            set_param(c, PTYPE_PKEY_KEY, out, 32);
    }
    free(out);
    EVP_PKEY_CTX_free(pc);
    return ok ? CMF_OK : CMF_PFOK_GENERAL_KEY_ERROR;
}

int CMFSetCHTable(uintptr_t context, int pType, const uint8_t *chtable, const uint8_t *description, uint32_t descrSize)
{
    (void)description; (void)descrSize;
    return CMFSetPublicParameter(context, pType, chtable, 128);
}

/* ГОСТ 28147-89: 32 раунда, таблица замен 8 x 16 (младшие 4 бита байта) */
static uint32_t gost_f(cmf_ctx *c, uint32_t x)
{
    uint32_t y = 0;
    for (int i = 0; i < 8; i++)
        y |= (uint32_t)(c->gost_sbox[i][(x >> (4 * i)) & 0x0F] & 0x0F) << (4 * i);
    return (y << 11) | (y >> 21);
}

static void gost_encrypt_block(cmf_ctx *c, const uint8_t in[8], uint8_t out[8])
{
    uint32_t n1 = le32(in);
    uint32_t n2 = le32(in + 4);
    for (int i = 0; i < 32; i++) {
        uint32_t k = c->gost_key[i < 24 ? i % 8 : 31 - i];
        uint32_t t = n2 ^ gost_f(c, n1 + k);
        n2 = n1;
        n1 = t;
    }
    for (int i = 0; i < 4; i++) {
        out[i] = (uint8_t)(n2 >> (8 * i));
        out[4 + i] = (uint8_t)(n1 >> (8 * i));
    }
}

int CMFGOSTInit(uintptr_t context, int cMode, int direction, int pTypeCHTable, int pTypeKey)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (c->gost_open)
        return CMF_GOST_INITIALIZE;
    if (cMode != GOST_MODE_FGAMMING)
        return CMF_GOST_BAD_PARAMS;
    param_t *table = get_param(c, pTypeCHTable), *key = get_param(c, pTypeKey), *iv = get_param(c, PTYPE_GOST_IV);
    if (!table || table->len != 128)
        return CMF_GOST_CHTABLE_NOT_FOUND;
    if (!key || key->len != 32)
        return CMF_GOST_KEY_NOT_FOUND;
    if (!iv || iv->len != 8)
        return CMF_GOST_IV_NOT_FOUND;
    for (int i = 0; i < 128; i++)
        c->gost_sbox[i / 16][i % 16] = table->data[i];
    for (int i = 0; i < 8; i++)
        c->gost_key[i] = le32(key->data + 4 * i);
    memcpy(c->gost_iv, iv->data, 8);
    c->gost_pos = 8;
    c->gost_dir = direction;
    c->gost_open = 1;
    return CMF_OK;
}

/* Гаммирование с обратной связью (CFB), на месте, любой длины */
int CMFGOSTAddBlock(uintptr_t context, uint8_t *data, uint32_t dataSize)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (!c->gost_open)
        return CMF_GOST_NOT_INITIALIZE;
    for (uint32_t i = 0; i < dataSize; i++) {
        if (c->gost_pos == 8) {
            gost_encrypt_block(c, c->gost_iv, c->gost_gamma);
            c->gost_pos = 0;
        }
        uint8_t in = data[i];
        data[i] = in ^ c->gost_gamma[c->gost_pos];
        c->gost_iv[c->gost_pos++] = c->gost_dir == GOST_ENCRYPT ? data[i] : in;
    }
    return CMF_OK;
}

int CMFGOSTDone(uintptr_t context)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (!c->gost_open)
        return CMF_GOST_NOT_INITIALIZE;
    c->gost_open = 0;
    return CMF_OK;
}

/* Посылки аутентификации. Посылка со случайными данными: [3][длина R][R][4][длина текста][текст]
   (формат, который читает BHMCMF.DecodeRandToken). Посылка 2: поля [тег][длина][данные]:
   1 - Ra, 2 - Rb, 3 - Id, 4 - неподписываемый текст, 5 - подписываемый текст, 6 - подпись Ra|Rb|Id|текст 5 */
static uint8_t *put_field(uint8_t *p, uint32_t tag, const uint8_t *data, uint32_t len)
{
    for (int i = 0; i < 4; i++) {
        p[i] = (uint8_t)(tag >> (8 * i));
        p[4 + i] = (uint8_t)(len >> (8 * i));
    }
    memcpy(p + 8, data, len);
    return p + 8 + len;
}

static int find_field(const uint8_t *token, uint32_t size, uint32_t tag, const uint8_t **data, uint32_t *len)
{
    uint32_t pos = 0;
    while (token && pos + 8 <= size) {
        uint32_t t = le32(token + pos);
        uint32_t l = le32(token + pos + 4);
        if (l > size - pos - 8)
            return 0;
        if (t == tag) {
            *data = token + pos + 8;
            *len = l;
            return 1;
        }
        pos += 8 + l;
    }
    return 0;
}

static uint8_t *new_token(cmf_ctx *c, size_t size)
{
    free(c->token);
    c->token = malloc(size);
    return c->token;
}

int CMFAuthTokenRandCreate(uintptr_t context, const uint8_t *Ra, uint32_t RaSize, const uint8_t *Text, uint32_t TextSize,
                           uint8_t **token, uint32_t *tokenSize)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    *tokenSize = 16 + RaSize + TextSize;
    *token = new_token(c, *tokenSize);
    put_field(put_field(*token, 3, Ra, RaSize), 4, Text, TextSize);
    return CMF_OK;
}

static void token2_digest(const uint8_t *token, uint32_t size, uint8_t md[32])
{
    EVP_MD_CTX *m = EVP_MD_CTX_new();
    unsigned int n = 0;
    EVP_DigestInit_ex(m, EVP_sha256(), NULL);
    for (uint32_t tag = 1; tag <= 5; tag += (tag == 3 ? 2 : 1)) {
        const uint8_t *d = NULL;
        uint32_t l = 0;
        if (find_field(token, size, tag, &d, &l))
            EVP_DigestUpdate(m, d, l);
    }
    EVP_DigestFinal_ex(m, md, &n);
    EVP_MD_CTX_free(m);
}

int CMFAuthToken2Create(uintptr_t context, const uint8_t *Ra, uint32_t RaSize, const uint8_t *Rb, uint32_t RbSize,
                        const uint8_t *id, uint32_t idSize, const uint8_t *text2, uint32_t text2Size,
                        const uint8_t *text3, uint32_t text3Size, uint8_t **token, uint32_t *tokenSize)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    if (!c->priv)
        return CMF_EDS_KEY_NOT_FOUND;
    uint32_t body = 40 + RaSize + RbSize + idSize + text2Size + text3Size;
    uint8_t *t = malloc(body), md[32], *sig = NULL;
    uint8_t *p = put_field(put_field(put_field(t, 1, Ra, RaSize), 2, Rb, RbSize), 3, id, idSize);
    put_field(put_field(p, 4, text2, text2Size), 5, text3, text3Size);
    token2_digest(t, body, md);
    size_t siglen = 0;
    if (!rsa_sign_digest(c->priv, md, &sig, &siglen)) {
        free(t);
        free(sig);
        return CMF_EDS_MAKE_SIGN_ERROR;
    }
    *tokenSize = body + 8 + (uint32_t)siglen;
    *token = new_token(c, *tokenSize);
    memcpy(*token, t, body);
    put_field(*token + body, 6, sig, (uint32_t)siglen);
    free(t);
    free(sig);
    return CMF_OK;
}

int CMFAuthToken2Check(uintptr_t context, const uint8_t *Rb, uint32_t RbSize, const uint8_t *id, uint32_t idSize,
                       const uint8_t *token, uint32_t tokenSize)
{
    cmf_ctx *c = cmf_get(context);
    if (!c)
        return CMF_NOT_INITIALIZE;
    const uint8_t *rb, *tid, *sig;
    uint32_t rbLen, idLen, sigLen;
    if (!find_field(token, tokenSize, 2, &rb, &rbLen) || !find_field(token, tokenSize, 3, &tid, &idLen)
        || !find_field(token, tokenSize, 6, &sig, &sigLen))
        return CMF_TOKEN_FORMAT_INCORRECT;
    if (!c->pub)
        return CMF_EDS_KEY_NOT_FOUND;
    if (rbLen != RbSize || memcmp(rb, Rb, RbSize) != 0 || idLen != idSize || memcmp(tid, id, idSize) != 0)
        return CMF_EDS_SIGN_INCORRECT;
    uint8_t md[32];
    token2_digest(token, tokenSize, md);
    return rsa_verify_digest(c->pub, md, sig, sigLen) ? CMF_OK : CMF_EDS_SIGN_INCORRECT;
}

static int token_field_out(const uint8_t *token, uint32_t tokenSize, uint32_t tag, uint8_t *out, uint32_t *outSize)
{
    const uint8_t *d;
    uint32_t l;
    if (!find_field(token, tokenSize, tag, &d, &l))
        return CMF_TOKEN_FORMAT_INCORRECT;
    if (out)
        memcpy(out, d, l);
    *outSize = l;
    return CMF_OK;
}

int CMFAuthTokenGetText(const uint8_t *token, uint32_t tokenSize, uint32_t signedText, uint8_t *text, uint32_t *textSize)
{
    return token_field_out(token, tokenSize, signedText ? 5 : 4, text, textSize);
}

int CMFAuthTokenGetRandomOpponent(const uint8_t *token, uint32_t tokenSize, uint8_t *r, uint32_t *rSize)
{
    return token_field_out(token, tokenSize, 1, r, rSize);
}

/* ======================= BHMCERTAPI / CERTAPI: CERTAPI* ======================= */

static int certapi_fail(int code, const char *message)
{
    snprintf(last_error, sizeof(last_error), "%s", message);
    return code;
}

int CERTAPIInitialize(uint32_t *certContext)
{
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!certapi_table[i]) {
            certapi_table[i] = 1;
            *certContext = (uint32_t)(i + 1);
            return CERTAPI_OK;
        }
    }
    *certContext = 0;
    return certapi_fail(CERTAPI_ERROR, "Нет свободного контекста CertAPI.");
}

int CERTAPIUnInitialize(uint32_t *certContext)
{
    if (*certContext == 0 || *certContext > MAX_HANDLES)
        return CERTAPI_PARAMETER_INCORRECT;
    certapi_table[*certContext - 1] = 0;
    *certContext = 0;
    return CERTAPI_OK;
}

int CERTAPISetWorkPath(const uint8_t *path, uint32_t pathSize, int code)
{
    if (!path)
        return CERTAPI_NULL_PARAMETER;
    /* CERTAPI_UNICODE: UTF-16LE -> UTF-8 */
    char *utf8 = malloc(pathSize * 2 + 1);
    size_t n = 0;
    if (code == 1) {
        for (uint32_t i = 0; i + 1 < pathSize; i += 2) {
            uint32_t ch = path[i] | (path[i + 1] << 8);
            if (ch >= 0xD800 && ch < 0xDC00 && i + 3 < pathSize) {
                ch = 0x10000 + ((ch - 0xD800) << 10) + ((path[i + 2] | (path[i + 3] << 8)) - 0xDC00);
                i += 2;
            }
            if (ch < 0x80) utf8[n++] = (char)ch;
            else if (ch < 0x800) { utf8[n++] = (char)(0xC0 | ch >> 6); utf8[n++] = (char)(0x80 | (ch & 0x3F)); }
            else if (ch < 0x10000) { utf8[n++] = (char)(0xE0 | ch >> 12); utf8[n++] = (char)(0x80 | ((ch >> 6) & 0x3F)); utf8[n++] = (char)(0x80 | (ch & 0x3F)); }
            else { utf8[n++] = (char)(0xF0 | ch >> 18); utf8[n++] = (char)(0x80 | ((ch >> 12) & 0x3F)); utf8[n++] = (char)(0x80 | ((ch >> 6) & 0x3F)); utf8[n++] = (char)(0x80 | (ch & 0x3F)); }
        }
    } else {
        memcpy(utf8, path, pathSize);
        n = pathSize;
    }
    char *dir = norm_path(utf8, n);
    free(utf8);
    struct stat st;
    if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(dir);
        return certapi_fail(CERTAPI_FILE_OPEN_ERROR, "Директория со схемами разбора сертификатов не найдена.");
    }
    free(work_path);
    work_path = dir;
    return CERTAPI_OK;
}

int CERTAPIResetWorkPath(void)
{
    free(work_path);
    work_path = NULL;
    return CERTAPI_OK;
}

static X509 *decode_cert(const uint8_t *der, uint32_t size)
{
    const unsigned char *p = der;
    return der ? d2i_X509(NULL, &p, size) : NULL;
}

int CERTAPIGetKeysFromCertificate(const uint8_t *certificate, uint32_t certSize, uint32_t keysUserContext)
{
    cmf_ctx *c = cmf_get(keysUserContext);
    if (!c)
        return certapi_fail(CERTAPI_PARAMETER_INCORRECT, "Неверный контекст ключей.");
    X509 *x = decode_cert(certificate, certSize);
    if (!x)
        return certapi_fail(CERTAPI_INVALID_DATA_IN_DER, "Сертификат не удалось разобрать в формате DER.");
    EVP_PKEY_free(c->pub);
    c->pub = X509_get_pubkey(x);
    X509_free(x);
    return CERTAPI_OK;
}

/* Серийный номер: 40 шестнадцатеричных цифр в верхнем регистре, с ведущими нулями */
static void serial_text(const ASN1_INTEGER *serial, char out[41])
{
    BIGNUM *bn = ASN1_INTEGER_to_BN(serial, NULL);
    char *hex = BN_bn2hex(bn);
    size_t len = strlen(hex);
    memset(out, '0', 40);
    if (len > 40) len = 40;
    memcpy(out + 40 - len, hex + strlen(hex) - len, len);
    out[40] = 0;
    OPENSSL_free(hex);
    BN_free(bn);
}

/* PeriodValidity: день, месяц, год, час, минута, секунда - начало, затем конец (UTC) */
static void period_part(const ASN1_TIME *t, uint16_t *p)
{
    struct tm tm;
    memset(&tm, 0, sizeof(tm));
    if (t)
        ASN1_TIME_to_tm(t, &tm);
    p[0] = (uint16_t)tm.tm_mday; p[1] = (uint16_t)(tm.tm_mon + 1); p[2] = (uint16_t)(tm.tm_year + 1900);
    p[3] = (uint16_t)tm.tm_hour; p[4] = (uint16_t)tm.tm_min; p[5] = (uint16_t)tm.tm_sec;
}

int CERTAPIDecodeCertificate(const uint8_t *Certificate, uint32_t CertificateSize, char *SerialNumber,
                             uint32_t certIssuerContext, uint32_t certSubjectContext, uint16_t *pDate,
                             uint32_t keysUserContext, uint32_t List, uint32_t keysSignatureContext)
{
    (void)certIssuerContext; (void)certSubjectContext; (void)List;
    memset(pDate, 0, 12 * sizeof(uint16_t));
    X509 *x = decode_cert(Certificate, CertificateSize);
    if (!x)
        return certapi_fail(CERTAPI_INVALID_DATA_IN_DER, "Сертификат не удалось разобрать в формате DER.");
    serial_text(X509_get0_serialNumber(x), SerialNumber);
    period_part(X509_get0_notBefore(x), pDate);
    period_part(X509_get0_notAfter(x), pDate + 6);
    int res = CERTAPI_OK;
    if (keysSignatureContext) {
        cmf_ctx *s = cmf_get(keysSignatureContext);
        if (!s || !s->pub)
            res = certapi_fail(CERTAPI_PARAMETER_INCORRECT, "Нет ключа проверки подписи сертификата.");
        else if (X509_verify(x, s->pub) != 1)
            res = certapi_fail(CERTAPI_EDS_SIGN_INCORRECT, "Подпись сертификата неверна.");
    }
    if (res == CERTAPI_OK && keysUserContext) {
        cmf_ctx *u = cmf_get(keysUserContext);
        if (u) {
            EVP_PKEY_free(u->pub);
            u->pub = X509_get_pubkey(x);
        }
    }
    X509_free(x);
    return res;
}

uint32_t CERTAPICreateListRevocationCertificates(void)
{
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!list_table[i]) {
            list_table[i] = calloc(1, sizeof(cert_list));
            return (uint32_t)(i + 1);
        }
    }
    certapi_fail(CERTAPI_ERROR, "Нет свободного списка сертификатов.");
    return 0;
}

int CERTAPICloseListRevocationCertificates(uint32_t *List)
{
    if (*List == 0 || *List > MAX_HANDLES || !list_table[*List - 1])
        return CERTAPI_PARAMETER_INCORRECT;
    cert_list *l = list_table[*List - 1];
    for (uint32_t i = 0; i < l->count; i++)
        free(l->serials[i]);
    free(l->serials);
    free(l);
    list_table[*List - 1] = NULL;
    *List = 0;
    return CERTAPI_OK;
}

static X509_CRL *decode_crl(const uint8_t *der, uint32_t size)
{
    const unsigned char *p = der;
    return der ? d2i_X509_CRL(NULL, &p, size) : NULL;
}

int CERTAPIDecodeCertificateList(uint32_t certContext, const uint8_t *certificateList, uint32_t certificateListSize,
                                 uint16_t *pDate, uint32_t list, uint32_t keysSignatureContext)
{
    (void)certContext;
    memset(pDate, 0, 12 * sizeof(uint16_t));
    cert_list *l = (list == 0 || list > MAX_HANDLES) ? NULL : list_table[list - 1];
    if (!l)
        return certapi_fail(CERTAPI_PARAMETER_INCORRECT, "Неверный список сертификатов.");
    X509_CRL *crl = decode_crl(certificateList, certificateListSize);
    if (!crl)
        return certapi_fail(CERTAPI_INVALID_DATA_IN_DER, "Список сертификатов не удалось разобрать в формате DER.");
    period_part(X509_CRL_get0_lastUpdate(crl), pDate);
    period_part(X509_CRL_get0_nextUpdate(crl), pDate + 6);
    int res = CERTAPI_OK;
    if (keysSignatureContext) {
        cmf_ctx *s = cmf_get(keysSignatureContext);
        if (!s || !s->pub)
            res = certapi_fail(CERTAPI_PARAMETER_INCORRECT, "Нет ключа проверки подписи списка.");
        else if (X509_CRL_verify(crl, s->pub) != 1)
            res = certapi_fail(CERTAPI_EDS_SIGN_INCORRECT, "Подпись списка сертификатов неверна.");
    }
    STACK_OF(X509_REVOKED) *revoked = X509_CRL_get_REVOKED(crl);
    for (int i = 0; res == CERTAPI_OK && i < sk_X509_REVOKED_num(revoked); i++) {
        char serial[41];
        serial_text(X509_REVOKED_get0_serialNumber(sk_X509_REVOKED_value(revoked, i)), serial);
        l->serials = realloc(l->serials, (l->count + 1) * sizeof(char *));
        l->serials[l->count++] = strdup(serial);
    }
    X509_CRL_free(crl);
    return res;
}

int CERTAPIFindCertificateInList(uint32_t List, const char *SerialNumber, uint32_t *index)
{
    *index = 0;
    cert_list *l = (List == 0 || List > MAX_HANDLES) ? NULL : list_table[List - 1];
    if (!l || !SerialNumber)
        return certapi_fail(CERTAPI_PARAMETER_INCORRECT, "Неверный список сертификатов.");
    for (uint32_t i = 0; i < l->count; i++) {
        if (strncmp(l->serials[i], SerialNumber, 40) == 0) {
            *index = i;
            return CERTAPI_OK;
        }
    }
    return CERTAPI_CERTIFICATE_NOT_FOUND;
}

int CERTAPIGetNumberListRevocationCertificates(const uint8_t *crlData, uint32_t crlSize, uint8_t *strNumber, uint32_t *strNumberSize)
{
    X509_CRL *crl = decode_crl(crlData, crlSize);
    if (!crl)
        return certapi_fail(CERTAPI_INVALID_DATA_IN_DER, "Список сертификатов не удалось разобрать в формате DER.");
    ASN1_INTEGER *number = X509_CRL_get_ext_d2i(crl, NID_crl_number, NULL, NULL);
    X509_CRL_free(crl);
    if (!number)
        return certapi_fail(CERTAPI_PARAMS_NOT_FOUND, "В списке нет номера СОС.");
    BIGNUM *bn = ASN1_INTEGER_to_BN(number, NULL);
    char *text = BN_bn2dec(bn);
    *strNumberSize = (uint32_t)strlen(text);
    if (strNumber)
        memcpy(strNumber, text, *strNumberSize);
    OPENSSL_free(text);
    BN_free(bn);
    ASN1_INTEGER_free(number);
    return CERTAPI_OK;
}

/* Текст последней ошибки в UTF-16LE (двухшаговый вызов: сначала размер, затем текст) */
int CERTAPIGetLastError(uint8_t *message, uint32_t *messageSize)
{
    uint32_t n = 0;
    const unsigned char *s = (const unsigned char *)last_error;
    while (*s) {
        uint32_t ch = *s++;
        if (ch >= 0xE0) { ch = ((ch & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (ch >= 0xC0) { ch = ((ch & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        if (message) { message[n] = (uint8_t)(ch & 0xFF); message[n + 1] = (uint8_t)(ch >> 8); }
        n += 2;
    }
    *messageSize = n;
    return CERTAPI_OK;
}

/*
 * Stand-in for wbotho.dll, the Verba-OW crypto library that BrateTor.VerbaOw calls. It is not
 * that library and reads or writes none of its formats: it keeps the entry points VerbaOw's public
 * methods call, with their arguments and return codes, over a simple format of its own. It hides
 * data by XOR with a keystream and is no protection at all. Built as libwbotho.so beside
 * quaritix.exe; Mono finds it for "wbotho.dll".
 *
 * An abonent (key) id is up to ID_LEN characters; EnCryptFile builds it from the node number
 * (4 digits) and the series. Files of this format:
 *   key device folder (InitKey):         <keyDev>/<id>.key holds the abonent's secret key
 *   public key folder (ExtractKey):      <base_dir>/<id>.pub holds its public key
 *   signature (SignFile, appended;
 *   SignFileSeparate, alone):            "WBSG", id[ID_LEN], uint32 hash of the data before it
 *   envelope (EnCryptFile[Ex]):          "WBCR", sender id[ID_LEN], uint16 n,
 *                                        n x (recipient id[ID_LEN], uint32 wrapped seed),
 *                                        uint32 length, uint32 hash of the content,
 *                                        content XOR keystream(seed)
 * Numbers are little-endian. Return codes are those VerbaErrText names.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define ID_LEN 10
#define PUB_KEY_SIZE ((8 + 292) + 10)
#define MAX_KEYS 16
#define SIGN_SIZE (4 + ID_LEN + 4)
#define FNV_BASIS 2166136261u

enum {
    E_OK = 0, E_MEMORY = 1, E_NO_KEY = 6, E_PARAM = 7, E_INIT = 8, E_OPEN_IN = 21, E_OPEN_OUT = 22,
    E_WRITE = 23, E_HASH = 27, E_NOT_CRYPTED = 29, E_NO_SIGN = 30, E_NO_PUB_KEY = 117,
    E_NO_KEY_DIR = 122, E_NO_SLOT = 38
};

static int crypto_inited, sign_inited;
static char keys[MAX_KEYS][ID_LEN + 1];

static int is_dir(const char *path)
{
    struct stat st;
    return path != NULL && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Copies an id of up to ID_LEN characters, NUL-padded to ID_LEN + 1. */
static void copy_id(char *dst, const char *src)
{
    memset(dst, 0, ID_LEN + 1);
    strncpy(dst, src, ID_LEN);
}

static int key_slot(const char *id)
{
    char name[ID_LEN + 1];
    copy_id(name, id);
    for (int i = 0; i < MAX_KEYS; i++)
        if (keys[i][0] != 0 && strcmp(keys[i], name) == 0)
            return i;
    return -1;
}

static uint32_t fnv1a(const unsigned char *data, size_t len, uint32_t h)
{
    for (size_t i = 0; i < len; i++)
        h = (h ^ data[i]) * 16777619u;
    return h;
}

static uint32_t pair_hash(const char *from, const char *to)
{
    char a[ID_LEN + 1], b[ID_LEN + 1];
    copy_id(a, from);
    copy_id(b, to);
    return fnv1a((const unsigned char *)b, ID_LEN, fnv1a((const unsigned char *)a, ID_LEN, FNV_BASIS));
}

static void put32(unsigned char *p, uint32_t v)
{
    for (int i = 0; i < 4; i++)
        p[i] = (unsigned char)(v >> (8 * i));
}

static uint32_t get32(const unsigned char *p)
{
    return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

static void xor_stream(unsigned char *data, size_t len, uint32_t seed)
{
    uint32_t x = seed ? seed : 1;
    for (size_t i = 0; i < len; i++) {
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        data[i] ^= (unsigned char)x;
    }
}

/* Reads a whole file; E_OPEN_IN when it can't be read. */
static int read_file(const char *path, unsigned char **data, size_t *len)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (f == NULL)
        return E_OPEN_IN;
    size_t cap = 4096, n = 0, got;
    unsigned char *buf = malloc(cap);
    while (buf != NULL && (got = fread(buf + n, 1, cap - n, f)) > 0) {
        n += got;
        if (n == cap) {
            unsigned char *bigger = realloc(buf, cap *= 2);
            if (bigger == NULL)
                free(buf);
            buf = bigger;
        }
    }
    fclose(f);
    if (buf == NULL)
        return E_MEMORY;
    *data = buf;
    *len = n;
    return E_OK;
}

/* Writes the parts in order; a failed write leaves no partial file behind. */
static int write_file(const char *path, const unsigned char *a, size_t alen, const unsigned char *b, size_t blen)
{
    FILE *f = path ? fopen(path, "wb") : NULL;
    if (f == NULL)
        return E_OPEN_OUT;
    int ok = fwrite(a, 1, alen, f) == alen && fwrite(b, 1, blen, f) == blen;
    ok = (fclose(f) == 0) && ok;
    if (!ok) {
        remove(path);
        return E_WRITE;
    }
    return E_OK;
}

/* Both folders must exist; the operations then only need the init to have been done. */
static int init(int *flag, const char *path_secret, const char *path_base)
{
    if (!is_dir(path_secret) || !is_dir(path_base))
        return E_INIT;
    *flag = 1;
    return E_OK;
}

int CryptoInit(const char *path_secret, const char *path_base)
{
    return init(&crypto_inited, path_secret, path_base);
}

int SignInit(const char *path_secret, const char *path_base)
{
    return init(&sign_inited, path_secret, path_base);
}

int CryptoDone(void)
{
    crypto_inited = 0;
    return E_OK;
}

int SignDone(void)
{
    sign_inited = 0;
    return E_OK;
}

/* Loads the abonent's secret key <key_dev>/<key_id>.key into a free slot. */
int InitKey(const char *key_dev, const char *key_id)
{
    char path[4096];
    struct stat st;
    if (key_dev == NULL || key_id == NULL || key_id[0] == 0)
        return E_PARAM;
    snprintf(path, sizeof path, "%s/%s.key", key_dev, key_id);
    if (stat(path, &st) != 0 || !S_ISREG(st.st_mode))
        return E_NO_KEY;
    if (key_slot(key_id) >= 0)
        return E_OK;
    for (int i = 0; i < MAX_KEYS; i++)
        if (keys[i][0] == 0) {
            copy_id(keys[i], key_id);
            return E_OK;
        }
    return E_NO_SLOT;
}

/* Unloads the key; the flag is accepted and not used here. */
int ResetKeyEx(const char *id, int flag)
{
    (void)flag;
    int slot = id ? key_slot(id) : -1;
    if (slot < 0)
        return E_NO_KEY;
    keys[slot][0] = 0;
    return E_OK;
}

/* Copies the public key <base_dir>/<open_key>.pub: its id, NUL-ended, then the key bytes. */
int ExtractKey(const char *base_dir, const char *open_key, unsigned char *pub_key)
{
    char path[4096];
    unsigned char *data;
    size_t len;
    if (!is_dir(base_dir))
        return E_NO_KEY_DIR;
    if (open_key == NULL || pub_key == NULL)
        return E_PARAM;
    snprintf(path, sizeof path, "%s/%s.pub", base_dir, open_key);
    if (read_file(path, &data, &len) != E_OK)
        return E_NO_PUB_KEY;
    memset(pub_key, 0, PUB_KEY_SIZE);
    copy_id((char *)pub_key, open_key);
    memcpy(pub_key + ID_LEN + 1, data, len < PUB_KEY_SIZE - ID_LEN - 1 ? len : PUB_KEY_SIZE - ID_LEN - 1);
    free(data);
    return E_OK;
}

/* Signs file_in for the abonent (ID_LEN chars, or NUL-ended): the signature record is a magic,
 * the id and a hash of the data. file_out gets the data and the record, or the record alone. */
static int sign_file(const char *file_in, const char *file_out, const char *abonent, int with_data)
{
    unsigned char rec[SIGN_SIZE], *data;
    size_t len;
    if (!sign_inited)
        return E_INIT;
    if (abonent == NULL)
        return E_PARAM;
    char id[ID_LEN + 1];
    copy_id(id, abonent);
    if (key_slot(id) < 0)
        return E_NO_KEY;
    int rc = read_file(file_in, &data, &len);
    if (rc != E_OK)
        return rc;
    memcpy(rec, "WBSG", 4);
    memcpy(rec + 4, id, ID_LEN);
    put32(rec + 4 + ID_LEN, fnv1a(data, len, FNV_BASIS));
    rc = write_file(file_out, data, with_data ? len : 0, rec, SIGN_SIZE);
    free(data);
    return rc;
}

/* Writes file_in with the abonent's signature appended. */
int SignFile(const char *file_in, const char *file_out, const char *abonent)
{
    return sign_file(file_in, file_out, abonent, 1);
}

/* Writes the abonent's signature of file_in alone to file_out. */
int SignFileSeparate(const char *file_in, const char *abonent, const char *file_out)
{
    return sign_file(file_in, file_out, abonent, 0);
}

/* Removes the last count signatures; E_NO_SIGN when the file has fewer. */
int DelSign(const char *file_name, int count)
{
    unsigned char *data;
    size_t len;
    if (count < 1)
        return E_PARAM;
    int rc = read_file(file_name, &data, &len);
    if (rc != E_OK)
        return rc;
    for (int i = 0; i < count; i++) {
        if (len < SIGN_SIZE || memcmp(data + len - SIGN_SIZE, "WBSG", 4) != 0) {
            free(data);
            return E_NO_SIGN;
        }
        len -= SIGN_SIZE;
    }
    rc = write_file(file_name, data, len, NULL, 0);
    free(data);
    return rc;
}

/* Envelopes file_in from sender for the n recipient ids (ID_LEN + 1 bytes apart). */
static int encrypt(const char *file_in, const char *file_out, const char *sender, const char *to_ids, int n)
{
    static uint32_t counter;
    if (!crypto_inited)
        return E_INIT;
    if (sender == NULL || n < 1)
        return E_PARAM;
    if (key_slot(sender) < 0)
        return E_NO_KEY;
    unsigned char *data;
    size_t len;
    int rc = read_file(file_in, &data, &len);
    if (rc != E_OK)
        return rc;
    size_t head_len = 4 + ID_LEN + 2 + (size_t)n * (ID_LEN + 4) + 8;
    unsigned char *head = calloc(1, head_len), *p = head;
    if (head == NULL) {
        free(data);
        return E_MEMORY;
    }
    uint32_t seed = (uint32_t)time(NULL) * 2654435761u ^ (uint32_t)clock() ^ ++counter;
    memcpy(p, "WBCR", 4);
    copy_id((char *)p + 4, sender);
    p[4 + ID_LEN] = (unsigned char)n;
    p[5 + ID_LEN] = (unsigned char)(n >> 8);
    p += 4 + ID_LEN + 2;
    for (int i = 0; i < n; i++, p += ID_LEN + 4) {
        const char *to = to_ids + (size_t)i * (ID_LEN + 1);
        memcpy(p, to, strnlen(to, ID_LEN));
        put32(p + ID_LEN, seed ^ pair_hash(sender, to));
    }
    put32(p, (uint32_t)len);
    put32(p + 4, fnv1a(data, len, FNV_BASIS));
    xor_stream(data, len, seed);
    rc = write_file(file_out, head, head_len, data, len);
    free(head);
    free(data);
    return rc;
}

/* Sender and recipients are the node numbers (node_to ends with 0) with the series ser. */
int EnCryptFile(const char *file_in, const char *file_out, uint16_t node_from, const uint16_t *node_to, const char *ser)
{
    char sender[32], ids[64][ID_LEN + 1];
    int n = 0;
    if (node_to == NULL || ser == NULL)
        return E_PARAM;
    snprintf(sender, sizeof sender, "%04u%s", node_from, ser);
    for (; node_to[n] != 0 && n < 64; n++) {
        char id[32];
        snprintf(id, sizeof id, "%04u%s", node_to[n], ser);
        copy_id(ids[n], id);
    }
    return encrypt(file_in, file_out, sender, ids[0], n);
}

/* Recipients are the ids of the keyq public keys that ExtractKey gave. */
int EnCryptFileEx(const char *file_in, const char *file_out, const char *node_from, unsigned char **pub_keys, uint16_t keyq, uint32_t flags)
{
    (void)flags;
    char ids[64][ID_LEN + 1];
    if (pub_keys == NULL || keyq > 64)
        return E_PARAM;
    for (int i = 0; i < keyq; i++)
        copy_id(ids[i], (const char *)pub_keys[i]);
    return encrypt(file_in, file_out, node_from, ids[0], keyq);
}

/* Reads the envelope and its header; E_NOT_CRYPTED when file_in is no envelope. */
static int read_envelope(const char *file_in, unsigned char **data, size_t *len, uint16_t *n)
{
    int rc = read_file(file_in, data, len);
    if (rc != E_OK)
        return rc;
    if (*len < 4 + ID_LEN + 2 || memcmp(*data, "WBCR", 4) != 0) {
        free(*data);
        return E_NOT_CRYPTED;
    }
    *n = (uint16_t)((*data)[4 + ID_LEN] | (*data)[5 + ID_LEN] << 8);
    if (*len < 4 + ID_LEN + 2 + (size_t)*n * (ID_LEN + 4) + 8) {
        free(*data);
        return E_NOT_CRYPTED;
    }
    return E_OK;
}

int GetFileSenderID(const char *path, char *sender_id)
{
    unsigned char *data;
    size_t len;
    uint16_t n;
    int rc = read_envelope(path, &data, &len, &n);
    if (rc != E_OK)
        return rc;
    copy_id(sender_id, (const char *)data + 4);
    free(data);
    return E_OK;
}

/* Opens the envelope for the loaded key "to", with the sender's public key from ExtractKey. */
int DeCryptFileEx(const char *file_in, const char *file_out, const char *to, const unsigned char *pub_key)
{
    if (!crypto_inited)
        return E_INIT;
    if (to == NULL || pub_key == NULL)
        return E_PARAM;
    if (key_slot(to) < 0)
        return E_NO_KEY;
    unsigned char *data, *p;
    size_t len;
    uint16_t n;
    int rc = read_envelope(file_in, &data, &len, &n);
    if (rc != E_OK)
        return rc;
    char to_id[ID_LEN + 1], rec_id[ID_LEN + 1];
    copy_id(to_id, to);
    p = data + 4 + ID_LEN + 2;
    int found = -1;
    for (int i = 0; i < n && found < 0; i++) {
        copy_id(rec_id, (const char *)p + (size_t)i * (ID_LEN + 4));
        if (strcmp(rec_id, to_id) == 0)
            found = i;
    }
    if (found < 0) {
        free(data);
        return E_NO_KEY;
    }
    uint32_t seed = get32(p + (size_t)found * (ID_LEN + 4) + ID_LEN) ^ pair_hash((const char *)pub_key, to_id);
    p += (size_t)n * (ID_LEN + 4);
    uint32_t content_len = get32(p), hash = get32(p + 4);
    p += 8;
    if ((size_t)(p - data) + content_len != len) {
        free(data);
        return E_HASH;
    }
    xor_stream(p, content_len, seed);
    if (fnv1a(p, content_len, FNV_BASIS) != hash) {
        free(data);
        return E_HASH;
    }
    rc = write_file(file_out, p, content_len, NULL, 0);
    free(data);
    return rc;
}

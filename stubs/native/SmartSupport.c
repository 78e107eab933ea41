/* Stand-in for the vendor's SmartSupport.dll (PC/SC reader access), mapped for Mono by dllmap.
 * No reader is attached here: the reader list is empty, opening a reader gives no handle, no
 * card is inserted or powered and no APDU reaches a card; each call answers in the code its
 * callers (SupportDllCardReader) check for that. The log calls do nothing.
 * Of the crypto entry points, only those that SupportDllCrypto's wrappers used by GlobalPlatformTools call
 * (3DES ECB/CBC with a 16-byte key, the ISO 9797-1 retail MAC, SHA-1, random bytes), computed by OpenSSL's
 * libcrypto. */

#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

/* Encrypts len bytes (whole 8-byte blocks) in place, zero IV, no padding; 1 when done */
static int Encrypt(const EVP_CIPHER *cipher, const unsigned char *key, unsigned char *data, unsigned int len)
{
	int outLen, ok;
	EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
	unsigned char iv[8] = { 0 };
	ok = ctx != 0 && EVP_EncryptInit_ex(ctx, cipher, 0, key, iv) && EVP_CIPHER_CTX_set_padding(ctx, 0)
		&& EVP_EncryptUpdate(ctx, data, &outLen, data, (int)len);
	EVP_CIPHER_CTX_free(ctx);
	return ok;
}

unsigned int SS_GetReaderInfo(signed char *str, unsigned short size)
{
	if (str != 0 && size >= 2) { str[0] = 0; str[1] = 0; }
	return 0; /* no reader list */
}

unsigned int SS_ReaderOpen(unsigned char *name, unsigned short port)
{
	return 0; /* no handle: no such reader */
}

void SS_ReaderClose(unsigned int h) { }

unsigned int SS_IsCardInserted(unsigned int h, unsigned short slot)
{
	return 1; /* no card */
}

unsigned int SS_CardSetCardType(unsigned int h, unsigned short type)
{
	return 1;
}

unsigned int SS_CardGetCardType(unsigned int h, unsigned short *type)
{
	return 1; /* cannot detect the protocol */
}

unsigned int SS_CardPowerON(unsigned int h, unsigned short slot, unsigned char *atr)
{
	return 0; /* ATR length 0: no card */
}

unsigned int SS_CardAPDU(unsigned int h, unsigned char *cmd, unsigned short cmdLen, unsigned short slot,
	unsigned char *sw, unsigned char *resp, unsigned short *respLen)
{
	if (respLen != 0) *respLen = 0;
	return 1; /* not sent */
}

void SS_CardPowerOff(unsigned int h, unsigned short slot) { }

void SS_SetAutoAPDU(unsigned int h, unsigned int isAutoAPDU) { }

void SS_StartLog(unsigned int code) { }

void SS_StopLog(void) { }

void SS_WriteLog(unsigned char *str) { }

void SS_GetRandom(unsigned char *random, unsigned int len)
{
	RAND_bytes(random, (int)len);
}

unsigned int SS_TripleDesEncryptECB(unsigned char *data, unsigned int len, unsigned char *key)
{
	return Encrypt(EVP_des_ede_ecb(), key, data, len) ? 0 : 1;
}

unsigned int SS_TripleDesEncryptCBC(unsigned char *data, unsigned int len, unsigned char *key)
{
	return Encrypt(EVP_des_ede_cbc(), key, data, len) ? 0 : 1;
}

/* ISO 9797-1 MAC algorithm 3: DES-CBC with the key's first half over all blocks but the last, the last
 * block with 3DES (K1, K2, K1), which is single DES with K1, decrypt with K2, encrypt with K1 */
unsigned int SS_RetailMAC(unsigned char *mac, unsigned char *data, unsigned int len, unsigned char *key)
{
	unsigned char singleKey[16], *chain = malloc(len);
	unsigned int i, ok = chain != 0;
	memcpy(singleKey, key, 8);
	memcpy(singleKey + 8, key, 8);
	memset(mac, 0, 8);
	if (ok && len > 8)
	{
		memcpy(chain, data, len - 8);
		ok = Encrypt(EVP_des_ede_cbc(), singleKey, chain, len - 8);
		memcpy(mac, chain + len - 16, 8);
	}
	free(chain);
	for (i = 0; i < 8; i++) mac[i] ^= data[len - 8 + i];
	return ok && Encrypt(EVP_des_ede_ecb(), key, mac, 8) ? 0 : 1;
}

unsigned char *SS_SHA1(unsigned char *sha, unsigned char *source, unsigned int len)
{
	EVP_Digest(source, len, sha, 0, EVP_sha1(), 0);
	return sha;
}

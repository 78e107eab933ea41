/* Stand-in for the vendor's SmartSupport.dll (PC/SC reader access), mapped for Mono by dllmap.
 * No reader is attached here: the reader list is empty, opening a reader gives no handle, no
 * card is inserted or powered and no APDU reaches a card; each call answers in the code its
 * callers (020 SupportDllCardReader) check for that. The log calls do nothing.
 * The crypto entry points of the DLL are not provided. */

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

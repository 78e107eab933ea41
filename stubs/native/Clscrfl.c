/* Stand-in for Clscrfl.dll (the UEM contactless reader on a serial port), mapped for Mono by
 * dllmap. A reader object can be created, but no reader answers on any serial port: CLSCRF_OpenRS
 * fails, so CardReaderUem reports "Cannot open card reader". */

static unsigned int nextReader = 0;

int CLSCRF_Create(unsigned int *ppReader)
{
	*ppReader = ++nextReader;
	return 0;
}

int CLSCRF_Destroy(unsigned int *ppReader)
{
	*ppReader = 0;
	return 0;
}

int CLSCRF_OpenRS(unsigned int reader, unsigned int index, unsigned int baudrate, unsigned int logFile)
{
	return -1; /* no reader on the port */
}

int CLSCRF_Close(unsigned int reader) { return 0; }

int CLSCRF_Mfrc_On(unsigned int reader) { return -1; }

int CLSCRF_Mfrc_Off(unsigned int reader) { return 0; }

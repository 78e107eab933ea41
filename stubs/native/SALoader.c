/* Stand-in for SALoader.dll (the terminal loader device library: SA and Zontalk over RS-232 and
 * Ethernet), mapped for Mono by dllmap. It initialises and takes its parameters, but no terminal
 * ever connects: WaitForConnections(listenRS232) finds no serial port, WaitForConnections(0) waits
 * until the loading is cancelled or cleaned up and then leaves "No terminal connected" as the last
 * message, and every call that needs a connected terminal's task fails. Callbacks are never
 * called, since no terminal connects. */

#include <pthread.h>
#include <stdint.h>
#include <string.h>

typedef struct
{
	void *terminalConnectedCallback;
	void *fileLoadedCallback;
	void *logWriteCallback;
	void *messageCallback;
	const char *language;
	void *progressCallback;
	void *fileLoadedCallbackEx;
	void *fileUploadedCallbackEx;
} InitInfo;

typedef struct
{
	int comPortNumber, baudRate, byteSize, parity, stopBits, flowCtrl, ethernetPortNumber;
	int saPacketSize, saPacketTimeout, saAckTimeout, saNakCount, saEnqCount, saEnqPause, saByteTimeout;
	int comProtocol, ethernetProtocol, zMaxPingENQCount, zENQTimeOut, zTimeoutResponse, zSendPause;
	const char *defaultWorkDir;
	const char *forcedLocalIPForLoadingViaEthernet;
	int isClientMode;
	const char *sslCertificateCNEthernet;
	int isSSLEthernet, sslClientAuthEthernet, maxTaskCount, autoLoadingMinTaskCount, autoLoadingMaxTaskCount;
	const char *additionalIPForLoadingViaEthernet;
	int noLimitWhenCreateLoadingTask, waitForWriteForRS232;
} ParamStruct;

typedef struct
{
	const char *name;
	const char *value;
} VarInfo;

typedef struct
{
	VarInfo variables[64];
	int variablesCount;
} VarsInfo;

typedef struct
{
	int availableConnections;
} StatisticInfo;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t stopped = PTHREAD_COND_INITIALIZER;
static int initialized = 0;
static int cancelled = 0;
static int maxTaskCount = 0;
static char lastMessage[512] = "";

static void SetLastMessage(const char *message)
{
	strncpy(lastMessage, message, sizeof(lastMessage) - 1);
	lastMessage[sizeof(lastMessage) - 1] = 0;
}

static int NoTask(void)
{
	pthread_mutex_lock(&lock);
	SetLastMessage("No terminal connected");
	pthread_mutex_unlock(&lock);
	return -1;
}

int Initialize(InitInfo initInfo)
{
	pthread_mutex_lock(&lock);
	initialized = 1;
	cancelled = 0;
	SetLastMessage("");
	pthread_mutex_unlock(&lock);
	return 0;
}

int Cleanup(void)
{
	pthread_mutex_lock(&lock);
	initialized = 0;
	cancelled = 1;
	pthread_cond_broadcast(&stopped);
	pthread_mutex_unlock(&lock);
	return 0;
}

int SetParams(ParamStruct param)
{
	pthread_mutex_lock(&lock);
	maxTaskCount = param.maxTaskCount;
	pthread_mutex_unlock(&lock);
	return 0;
}

int CancelLoading(int interruptByUser)
{
	pthread_mutex_lock(&lock);
	cancelled = 1;
	pthread_cond_broadcast(&stopped);
	pthread_mutex_unlock(&lock);
	return 0;
}

int WaitForConnections(int listenRS232)
{
	pthread_mutex_lock(&lock);
	if (listenRS232)
	{
		SetLastMessage("No terminal connected: the serial port cannot be opened");
		pthread_mutex_unlock(&lock);
		return -1;
	}
	while (initialized && !cancelled)
		pthread_cond_wait(&stopped, &lock);
	SetLastMessage("No terminal connected");
	pthread_mutex_unlock(&lock);
	return 0;
}

int GetLastMessage(char *message)
{
	pthread_mutex_lock(&lock);
	strcpy(message, lastMessage);
	pthread_mutex_unlock(&lock);
	return 0;
}

int GetStatistic(StatisticInfo *info)
{
	pthread_mutex_lock(&lock);
	info->availableConnections = initialized ? maxTaskCount : 0; /* no task is running */
	pthread_mutex_unlock(&lock);
	return 0;
}

int LoadTerminal(uint64_t taskID, int separatePublishFolderForTerminal) { return NoTask(); }

int AddFileForDownloading(uint64_t taskID, const char *path, int setDriveF) { return NoTask(); }

int AddVariablesForDownloading(uint64_t taskID, VarsInfo varsInfo) { return NoTask(); }

int AddFileForUploading(uint64_t taskID, const char *path, const char *saveFolder) { return NoTask(); }

int UploadTerminal(uint64_t taskID) { return NoTask(); }

int CancelTerminalLoading(uint64_t taskID) { return NoTask(); }

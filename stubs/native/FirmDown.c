/* Stand-in for FirmDown.dll, the firmware downloader of the USB cable (libFirmDown.so beside the
   .exe). It touches no device: open takes the COM port number, a download started with
   FirmDownDoDownload advances its progress by 10 on each FirmDownProgress call, and
   FirmDownIsFinished says finished once it reached 100. The status values agree with
   TFirmDownStatus. */
enum { fdNoError = 0, fdRunning = 1, fdFinished = 2, fdNotConnected = 3 };

static int opened;
static int started;
static unsigned long progress;

int FirmDownOpen(int id)
{
	(void)id;
	opened = 1;
	started = 0;
	progress = 0;
	return fdNoError;
}

int FirmDownDoDownload(int sync)
{
	if (!opened)
		return fdNotConnected;
	started = 1;
	if (sync)
		progress = 100;
	return fdNoError;
}

unsigned long FirmDownProgress(void)
{
	if (started && progress < 100)
		progress += 10;
	return progress;
}

int FirmDownIsFinished(void)
{
	return (started && progress >= 100) ? fdFinished : fdRunning;
}

int FirmDownError(void)
{
	return opened ? fdNoError : fdNotConnected;
}

int FirmDownClose(void)
{
	opened = 0;
	started = 0;
	return fdNoError;
}

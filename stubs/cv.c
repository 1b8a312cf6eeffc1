/* Stand-in for libcv, the host library of the ControlVault device, which is not on this machine.
   It plays a plain device: cv_open gives handle 1 unless CV_STUB_ABSENT is set;
   cv_fingerprint_calibrate returns CV_STUB_CALIBRATE (default 0); cv_get_version gives
   CV_STUB_VERSION, with "\n" read as a line break (default: two lines of its own).
   Each call returns 0 for success, else an error code. */
#include <stdlib.h>

unsigned int cv_open(unsigned int *handle)
{
	if (getenv("CV_STUB_ABSENT"))
		return 1;
	*handle = 1;
	return 0;
}

unsigned int cv_close(unsigned int handle)
{
	return 0;
}

unsigned int cv_fingerprint_calibrate(unsigned int handle)
{
	const char *result = getenv("CV_STUB_CALIBRATE");
	return result ? (unsigned int)strtoul(result, NULL, 0) : 0;
}

unsigned int cv_get_version(unsigned int handle, char *buffer, unsigned int size)
{
	const char *version = getenv("CV_STUB_VERSION");
	unsigned int n = 0;
	if (!version)
		version = "CV stand-in 1.0\\nFingerprint sensor stand-in 1.0";
	for (; *version && n + 1 < size; version++) {
		if (version[0] == '\\' && version[1] == 'n')
			buffer[n++] = '\n', version++;
		else
			buffer[n++] = *version;
	}
	buffer[n] = '\0';
	return 0;
}

/* Stand-in on Linux for the Windows DLL kernel32.dll: only FormatMessage, which TimerForm
   calls for FORMAT_MESSAGE_FROM_SYSTEM: it writes the system's text for the error number. */
#include <stdio.h>
#include <string.h>

int FormatMessage(int flags, void *source, int messageId, int languageId, char *buffer, int size, char **arguments) {
	int length = snprintf(buffer, size, "%s", strerror(messageId));
	return length < size ? length : size - 1;
}

/* Stand-in for mapi32, the Simple MAPI interface of the Windows mail client, which is not on this
   machine. MAPISendMail "sends" a message by writing it as text (each recipient, or the compose
   dialog, the subject, the note, each attachment's path and size) to a new file in the folder
   named by MAPI_OUTBOX (default: the current folder). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

#define MAPI_E_FAILURE 2
#define MAPI_E_UNKNOWN_RECIPIENT 14
#define MAPI_DIALOG 0x8

typedef struct {
	uint32_t ulReserved, ulRecipClass;
	char *lpszName, *lpszAddress;
	uint32_t ulEIDSize;
	void *lpEntryID;
} MapiRecipDesc;

typedef struct {
	uint32_t ulReserved, flFlags, nPosition;
	char *lpszPathName, *lpszFileName;
	void *lpFileType;
} MapiFileDesc;

typedef struct {
	uint32_t ulReserved;
	char *lpszSubject, *lpszNoteText, *lpszMessageType, *lpszDateReceived, *lpszConversationID;
	uint32_t flFlags;
	MapiRecipDesc *lpOriginator;
	uint32_t nRecipCount;
	MapiRecipDesc *lpRecips;
	uint32_t nFileCount;
	MapiFileDesc *lpFiles;
} MapiMessage;

uint32_t MAPISendMail(uintptr_t session, uintptr_t uiParam, MapiMessage *message, uint32_t flags, uint32_t reserved)
{
	const char *outbox = getenv("MAPI_OUTBOX");
	char path[4096];
	struct stat st;
	FILE *out;
	int fd;
	uint32_t i;
	if (message->nRecipCount == 0 && !(flags & MAPI_DIALOG))
		return MAPI_E_UNKNOWN_RECIPIENT;
	snprintf(path, sizeof path, "%s/message-XXXXXX", outbox ? outbox : ".");
	if ((fd = mkstemp(path)) < 0 || !(out = fdopen(fd, "w")))
		return MAPI_E_FAILURE;
	for (i = 0; i < message->nRecipCount; i++)
		fprintf(out, "To: %s\n", message->lpRecips[i].lpszAddress ? message->lpRecips[i].lpszAddress : message->lpRecips[i].lpszName);
	if (flags & MAPI_DIALOG)
		fprintf(out, "To: (compose dialog)\n");
	fprintf(out, "Subject: %s\n\n%s\n\n", message->lpszSubject ? message->lpszSubject : "",
		message->lpszNoteText ? message->lpszNoteText : "");
	for (i = 0; i < message->nFileCount; i++)
		fprintf(out, "Attachment: %s (%lld bytes)\n", message->lpFiles[i].lpszPathName,
			stat(message->lpFiles[i].lpszPathName, &st) == 0 ? (long long)st.st_size : -1LL);
	return fclose(out) == 0 ? 0 : MAPI_E_FAILURE;
}

/*
 * Stand-in for the default mail program's Simple MAPI library (mapi32), for machines that have
 * none. The build compiles it into libmapi32.so beside KVDT.exe on non-Windows machines.
 *
 * MAPISendMail does the compose window's part: it writes the message it is handed (recipients,
 * subject, body, and each attachment's name and size, read from the file) as a text file into the
 * folder named by the environment variable KVDT_MAIL_OUTBOX, and answers with MAPI's codes.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

/* MAPI's ULONG and FLAGS are 32 bits wide, as on Windows. */
typedef uint32_t ULONG;

#define SUCCESS_SUCCESS 0
#define MAPI_E_FAILURE 2
#define MAPI_E_ATTACHMENT_NOT_FOUND 11

typedef struct {
    ULONG ulReserved;
    ULONG ulRecipClass;
    char *lpszName;
    char *lpszAddress;
    ULONG ulEIDSize;
    void *lpEntryID;
} MapiRecipDesc;

typedef struct {
    ULONG ulReserved;
    ULONG flFlags;
    ULONG nPosition;
    char *lpszPathName;
    char *lpszFileName;
    void *lpFileType;
} MapiFileDesc;

typedef struct {
    ULONG ulReserved;
    char *lpszSubject;
    char *lpszNoteText;
    char *lpszMessageType;
    char *lpszDateReceived;
    char *lpszConversationID;
    ULONG flFlags;
    MapiRecipDesc *lpOriginator;
    ULONG nRecipCount;
    MapiRecipDesc *lpRecips;
    ULONG nFileCount;
    MapiFileDesc *lpFiles;
} MapiMessage;

static const char *text(const char *s) { return s ? s : ""; }

ULONG MAPISendMail(uintptr_t lhSession, uintptr_t ulUIParam, MapiMessage *lpMessage,
                   ULONG flFlags, ULONG ulReserved)
{
    const char *dir = getenv("KVDT_MAIL_OUTBOX");
    char path[4096];
    long sizes[64];
    ULONG i;

    (void)lhSession; (void)ulUIParam; (void)flFlags; (void)ulReserved;
    if (!lpMessage || !dir || !*dir || lpMessage->nFileCount > 64) return MAPI_E_FAILURE;

    /* Every attachment must be readable before the message is composed. */
    for (i = 0; i < lpMessage->nFileCount; i++) {
        FILE *f = fopen(text(lpMessage->lpFiles[i].lpszPathName), "rb");
        if (!f) return MAPI_E_ATTACHMENT_NOT_FOUND;
        fseek(f, 0, SEEK_END);
        sizes[i] = ftell(f);
        fclose(f);
    }

    snprintf(path, sizeof path, "%s/mail-XXXXXX.txt", dir);
    int fd = mkstemps(path, 4);
    if (fd < 0) return MAPI_E_FAILURE;
    FILE *out = fdopen(fd, "w");
    if (!out) { close(fd); return MAPI_E_FAILURE; }

    for (i = 0; i < lpMessage->nRecipCount; i++) {
        MapiRecipDesc *r = &lpMessage->lpRecips[i];
        const char *kind = r->ulRecipClass == 2 ? "Cc" : r->ulRecipClass == 3 ? "Bcc" : "To";
        fprintf(out, "%s: %s <%s>\n", kind, text(r->lpszName), text(r->lpszAddress));
    }
    fprintf(out, "Subject: %s\n", text(lpMessage->lpszSubject));
    for (i = 0; i < lpMessage->nFileCount; i++) {
        MapiFileDesc *a = &lpMessage->lpFiles[i];
        fprintf(out, "Attachment: %s (%ld bytes) %s\n",
                a->lpszFileName ? a->lpszFileName : text(a->lpszPathName), sizes[i], text(a->lpszPathName));
    }
    fprintf(out, "\n%s\n", text(lpMessage->lpszNoteText));
    return fclose(out) == 0 ? SUCCESS_SUCCESS : MAPI_E_FAILURE;
}

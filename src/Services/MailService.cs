using System;
using System.IO;
using System.Runtime.InteropServices;

namespace KVDT.Services
{
    /// <summary>
    /// Opens the default mail program's compose window through Simple MAPI, with the recipient,
    /// subject, body and one attachment filled in; the user edits and sends the mail there.
    /// </summary>
    internal static class MailService
    {
        private const int SUCCESS_SUCCESS = 0;
        private const int MAPI_USER_ABORT = 1;
        private const int MAPI_LOGON_UI = 0x1;
        private const int MAPI_DIALOG = 0x8;
        private const int MAPI_TO = 1;

        /// <summary>
        /// True when the mail program has the message open, false when the user cancelled; any
        /// other MAPI answer throws with its code.
        /// </summary>
        public static bool OpenMailDialog(string recipient, string subject, string body, string attachmentPath)
        {
            MapiRecipDesc recip = new MapiRecipDesc
            {
                recipClass = MAPI_TO,
                name = recipient,
                address = "SMTP:" + recipient
            };
            MapiFileDesc file = new MapiFileDesc
            {
                position = -1,
                path = attachmentPath,
                name = Path.GetFileName(attachmentPath)
            };

            IntPtr recipPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MapiRecipDesc)));
            IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MapiFileDesc)));
            Marshal.StructureToPtr(recip, recipPtr, false);
            Marshal.StructureToPtr(file, filePtr, false);
            try
            {
                MapiMessage message = new MapiMessage
                {
                    subject = subject,
                    noteText = body,
                    recipCount = 1,
                    recips = recipPtr,
                    fileCount = 1,
                    files = filePtr
                };

                int rc = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
                if (rc == SUCCESS_SUCCESS) return true;
                if (rc == MAPI_USER_ABORT) return false;
                throw new InvalidOperationException("MAPISendMail meldet Fehlercode " + rc + ".");
            }
            finally
            {
                Marshal.DestroyStructure(recipPtr, typeof(MapiRecipDesc));
                Marshal.DestroyStructure(filePtr, typeof(MapiFileDesc));
                Marshal.FreeHGlobal(recipPtr);
                Marshal.FreeHGlobal(filePtr);
            }
        }

        // Without an extension Windows loads mapi32.dll and Mono looks for libmapi32.so.
        [DllImport("mapi32", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr session, IntPtr uiParam, MapiMessage message,
                                               int flags, int reserved);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private sealed class MapiMessage
        {
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MapiRecipDesc
        {
            public int reserved;
            public int recipClass;
            public string name;
            public string address;
            public int eIDSize;
            public IntPtr entryID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MapiFileDesc
        {
            public int reserved;
            public int flags;
            public int position;
            public string path;
            public string name;
            public IntPtr fileType;
        }
    }
}

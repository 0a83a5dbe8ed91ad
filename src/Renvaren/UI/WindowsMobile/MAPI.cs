using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Renvaren.UI.WindowsMobile
{
    /// <summary>
    /// Sends e-mail through the system's Simple MAPI client: the message opens in the user's mail
    /// program with the recipients and attachments filled in.
    /// </summary>
    internal class MAPI : IEmailService
    {
        /// <summary>
        /// Field order and types must match the native Simple MAPI structures field for field.
        /// Strings are marshaled as ANSI.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        class MapiMessage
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
        class MapiRecipDesc
        {
            public int reserved;
            public int recipClass;
            public string name;
            public string address;
            public int eIDSize;
            public IntPtr entryID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        class MapiFileDesc
        {
            public int reserved;
            public int flags;
            /// <summary>
            /// -1 keeps the attachment out of the note text, so the mail program shows it as a
            /// separate file.
            /// </summary>
            public int position = -1;
            public string path;
            public string name;
            public IntPtr type;
        }

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

        const int MAPI_TO = 1;
        const int MAPI_LOGON_UI = 0x1;
        /// <summary>
        /// LOGON_UI lets MAPI prompt for a profile. DIALOG opens the compose window instead of
        /// sending at once.
        /// </summary>
        const int MAPI_DIALOG = 0x8;

        readonly List<string> m_recipients = new List<string>();
        readonly List<string> m_attachments = new List<string>();

        public void AddRecipientTo(string address)
        {
            m_recipients.Add(address);
        }

        /// <summary>
        /// Attaches the file; a temporary file is deleted once the mail has been handed over.
        /// </summary>
        public void AddAttachment(string path, bool isTemporary)
        {
            m_attachments.Add(path);
            if (isTemporary)
                m_temporary.Add(path);
        }

        /// <summary>
        /// Every path here is also in m_attachments. These files are deleted after each
        /// SendMailPopup call, whatever its result.
        /// </summary>
        readonly List<string> m_temporary = new List<string>();

        public int SendMailPopup(string subject, string body)
        {
            var message = new MapiMessage { subject = subject, noteText = body };
            var allocated = new List<IntPtr>();
            try
            {
                // The SMTP: prefix gives the address type together with the address.
                message.recips = Marshal(m_recipients, r => new MapiRecipDesc { recipClass = MAPI_TO, name = r, address = "SMTP:" + r }, allocated);
                message.recipCount = m_recipients.Count;
                message.files = Marshal(m_attachments, f => new MapiFileDesc { path = f, name = Path.GetFileName(f) }, allocated);
                message.fileCount = m_attachments.Count;
                // Returns the raw MAPI result code. Zero session and window handles mean no
                // existing session and no owner window.
                return MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            }
            finally
            {
                // The blocks are freed only after MAPISendMail returns, because the native call
                // reads them.
                foreach (var p in allocated)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
                foreach (var f in m_temporary)
                {
                    // A file that cannot be deleted is left behind, and sending is not reported as
                    // failed.
                    try { File.Delete(f); } catch (IOException) { }
                }
            }
        }

        /// <summary>
        /// Lays out one struct per item back to back in a single unmanaged block. For example, if
        /// SizeOf gives 24, three items take 72 bytes at offsets 0, 24 and 48. An empty list gives
        /// IntPtr.Zero, which matches a count of 0.
        /// </summary>
        static IntPtr Marshal<T>(List<string> items, Func<string, T> create, List<IntPtr> allocated)
        {
            if (items.Count == 0)
                return IntPtr.Zero;
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            IntPtr block = System.Runtime.InteropServices.Marshal.AllocHGlobal(size * items.Count);
            // The block is recorded before it is filled, so the caller's finally frees it even if
            // StructureToPtr throws.
            allocated.Add(block);
            for (int i = 0; i < items.Count; i++)
                System.Runtime.InteropServices.Marshal.StructureToPtr(create(items[i]), block + i * size, false);
            return block;
        }

        /// <summary>
        /// The attachments are written to temporary files that the mail program reads.
        /// </summary>
        public void SendEmail(string address, string subject, string body, List<EmailAttachment> attachments)
        {
            if (!string.IsNullOrEmpty(address))
            {
                // "a@x;;b@y" gives two recipients, because empty entries are dropped.
                foreach (var recipient in address.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    AddRecipientTo(recipient);
            }
            if (attachments != null)
            {
                foreach (var a in attachments)
                {
                    // Each attachment gets its own directory. Two attachments with the same
                    // FileName then do not overwrite each other, and the recipient sees the name
                    // as given.
                    string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(dir);
                    // An attachment without a name is saved as "attachment".
                    string path = Path.Combine(dir, string.IsNullOrEmpty(a.FileName) ? "attachment" : a.FileName);
                    File.WriteAllBytes(path, a.Data);
                    AddAttachment(path, true);
                }
            }
            SendMailPopup(subject, body);
        }
    }
}

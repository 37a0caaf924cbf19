// Stand-in for SendFileTo.MAPI, the outside class over Windows' Simple MAPI mail service, which
// no registry serves and which this machine lacks. It has only the members that the library
// calls, and keeps what it is given, as the real class does before a send. It stands in for the
// user's mail client too: the popup draft is kept in LastPopup, and opening it succeeds (0).
using System.Collections.Generic;

namespace SendFileTo
{
    public class MAPI
    {
        public static MAPI LastPopup;

        public List<string> Attachments = new List<string>();
        public List<string> RecipientsTo = new List<string>();
        public string Subject;

        public void AddAttachment(string strAttachmentFileName)
        {
            Attachments.Add(strAttachmentFileName);
        }

        public void AddRecipientTo(string email)
        {
            RecipientsTo.Add(email);
        }

        public int SendMailPopup(string strSubject, string strBody)
        {
            Subject = strSubject;
            LastPopup = this;
            return 0;
        }
    }
}

/*
 * Carries one stored message header: its LINK and GUID identity, correlation with another message,
 * classification, addressing, priority, and the current status with its date and info. Every
 * property is virtual, and the nullable ones allow an unset value.
 */
using System;

namespace Allabex.Smev4Podd.Addin.Messages
{
    public class MessageHeaderDao
    {
        public virtual int LINK { set; get; }
        public virtual string Channel { set; get; }
        public virtual string GUID { set; get; }
        public virtual string Direction { set; get; }
        public virtual int? CorrLINK { set; get; }
        public virtual string CorrGUID { set; get; }
        public virtual string Class { set; get; }
        public virtual string Type { set; get; }
        public virtual string Name { set; get; }
        public virtual string Subject { set; get; }
        public virtual DateTime? Date { set; get; }
        public virtual string From { set; get; }
        public virtual string To { set; get; }
        public virtual int? Priority { set; get; }
        public virtual string Status { set; get; }
        public virtual DateTime? StatusDate { set; get; }
        public virtual string StatusInfo { set; get; }

    }
}

/*
 * Carries the parameters of a message deletion request: which folders, which ids or date range,
 * and whether to delete files and the portal copy. ToString formats them as one comma-separated
 * line.
 */
using System;
using System.Text;

namespace AgentCore {

public class Messages2Delete : XmlSerializible<Messages2Delete>
{
    public bool Inbox;
    public bool Outbox;
    public String MsgIds;
    public DateTime? DateFrom;
    public DateTime? DateTo;
    public bool DeleteFromPortal;
    public bool DeleteFiles = true;
    public string NodeId;

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();

        builder.Append("конфиг.=" + NodeId + ", ");

        builder.Append("inbox=" + Utils.Bool2Str(Inbox) + ", ");
        builder.Append("outbox=" + Utils.Bool2Str(Outbox) + ", ");

        // MsgIds appears only when non-empty, while both dates are always passed to
        // Utils.Date2Str, even when null.
        if (!String.IsNullOrEmpty(MsgIds))
        {
            builder.Append("MsgIds='" + MsgIds + "', ");
        }

        builder.Append("DateFrom='" + Utils.Date2Str(DateFrom, Utils.DateFormatFull) + "', ");
        builder.Append("DateTo='" + Utils.Date2Str(DateTo, Utils.DateFormatFull) + "', ");

        builder.Append("DeleteFiles=" + Utils.Bool2Str(DeleteFiles) + ", ");
        builder.Append("DeleteFromPortal=" + Utils.Bool2Str(DeleteFromPortal));

        return builder.ToString();
    }
}

}

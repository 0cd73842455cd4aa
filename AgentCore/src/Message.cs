/*
 * Message model exchanged with the portal as JSON and also serialized to XML. Its regions are
 * database-only fields, payload fields, and calculated values that serialization skips. Normalize
 * cleans the strings and cascades into Sender, every file and every receipt. Deserialize and
 * Serialize round-trip the payload. GetLastReceipt and NeedCheckReceipt support deciding whether
 * receipt statuses still need to be checked.
 */
namespace AgentCore
{
    using Newtonsoft.Json;
    using System;
    using System.Xml.Serialization;

    public class Message : DbObject
    {
        #region DB

        /// <summary>
        /// Fields in this region are excluded from both JSON and XML.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore] public bool IsNewFlag;

        [JsonIgnore]
        [XmlIgnore] public int? RuleId;

        [JsonIgnore]
        [XmlIgnore] public int? RequestId;

        [JsonIgnore]
        [XmlIgnore] public string NodeId;

        [JsonIgnore]
        [XmlIgnore] public string SendError;

        #endregion

        #region Json

        public string Id { get; set; }
        public string CorrelationId { get; set; }
        public string GroupId { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string Status { get; set; }
        public string TaskName { get; set; }
        public string RegNumber { get; set; }
        public int? TotalSize { get; set; }
        public Sender Sender { get; set; }

        [XmlArray("FilePaths"), XmlArrayItem("File")]
        public Files[] Files { get; set; }

        [XmlArray("Receipts"), XmlArrayItem("Receipt")]
        public Receipt[] Receipts { get; set; }

        #endregion

        #region Calculated

        [JsonIgnore]
        public int FilesLoaded { get; set; }

        [JsonIgnore] public string From { get; set; }

        [JsonIgnore] public string To { get; set; }

        /// <summary>
        /// Requires Text to be non-null. The trimmed text is passed to Utils.StrCut with a limit of
        /// 100 and the suffix "...".
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public string TextTrimmed => Utils.StrCut(Text.Trim(), 100, "...");

        [JsonIgnore]
        [XmlIgnore]
        public bool CheckReceipt { get; set; }

        [JsonIgnore]
        [XmlIgnore]
        public string LocalGuid { get; set; }

        [JsonIgnore]
        [XmlIgnore]
        public string TaskIdStr => $"{TaskName}:{Id}";

        [JsonIgnore]
        [XmlIgnore]
        public string LastReceiptStr
        {
            // Joins the Russian status description with UpdatedDate formatted by
            // Utils.DateFormatFull.
            get { return $"{StatusStrRus} {Utils.Date2Str(UpdatedDate, Utils.DateFormatFull)}"; }
        }

        [JsonIgnore]
        [XmlIgnore]
        public string StatusStr
        {
            get { return StatusStrRus + " (" + Status + ")"; }
        }

        [JsonIgnore]
        [XmlIgnore]
        public string StatusStrRus
        {
            get { return MessageStatusUtil.GetDescription(Status); }
        }

        /// <summary>
        /// Ordinal comparison of Type with the enum member name "inbox", so the case must match
        /// exactly.
        /// </summary>
        [JsonIgnore]
        public bool IsInbox => MessageType.inbox.ToString().Equals(Type);

        [JsonIgnore]
        [XmlIgnore]
        public DateTime CreationDateLocal => CreationDate.ToLocalTime();

        #endregion

        #region From/To

        /// <summary>
        /// A null TotalSize becomes 0. Files and Receipts must be non-null, because both loops
        /// iterate them without a check. It returns this so calls can be chained.
        /// </summary>
        public Message Normalize()
        {
            TotalSize = TotalSize ?? 0;

            CorrelationId = Utils.NormalizeStr(CorrelationId);
            GroupId = Utils.NormalizeStr(GroupId);
            Type = Utils.NormalizeStr(Type);
            Title = Utils.NormalizeStr(Title);
            Text = Utils.NormalizeStr(Text);
            TaskName = Utils.NormalizeStr(TaskName);
            RegNumber = Utils.NormalizeStr(RegNumber);
            Sender?.Normalize();
            foreach (var file in Files)
            {
                file.Normalize();
            }
            foreach (var receipt in Receipts)
            {
                receipt.Normalize();
            }

            return this;
        }

        public static Message Deserialize(string str)
        {
            return JsonConvert.DeserializeObject<Message>(str);
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        #endregion

        #region Utils

        /// <summary>
        /// Looks for the receipt whose Status and ReceiveTime equal the message's Status and
        /// UpdatedDate. It returns null when there are no receipts, when UpdatedDate is null, or
        /// when nothing matches.
        /// </summary>
        public Receipt GetLastReceipt()
        {
            if (Receipts.Length > 0 && UpdatedDate != null)
                return Array.Find(Receipts, receipt =>
                    Status.Equals(receipt.Status) && UpdatedDate.Equals(receipt.ReceiveTime));

            return null;
        }

        /// <summary>
        /// Inbox messages never need a check. For other messages, a depth of 24 returns true for a
        /// message created 10 hours ago and false for one created 30 hours ago, compared in local
        /// time.
        /// </summary>
        public bool NeedCheckReceipt(int receiptCheckDepthHours)
        {
            if (IsInbox)
                return false;
            return CreationDate.ToLocalTime() > DateTime.Now.AddHours(-1 * receiptCheckDepthHours);
        }

        /// <summary>
        /// Stores the result in CheckReceipt.
        /// </summary>
        public void SetCheckReciptDefault(int receiptCheckDepthHours)
        {
            CheckReceipt = NeedCheckReceipt(receiptCheckDepthHours);
        }

        #endregion
    }
}

/*
 * Status receipt belonging to a message, with its times, status, text and attached files.
 * Message.Normalize calls Normalize, which cleans only the Message text.
 */
namespace AgentCore
{
    using Newtonsoft.Json;
    using System;
    using System.Xml.Serialization;

    public class Receipt : DbObject
    {
        public string Id { get; set; }
        public DateTime ReceiveTime { get; set; }
        public DateTime StatusTime { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// The XML item name is lowercase "file", while Message uses "File" for its own files.
        /// </summary>
        [XmlArray("FilePaths"), XmlArrayItem("file")]
        public Files[] Files { get; set; }

        /// <summary>
        /// Counter kept at runtime only and never serialized.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public int FilesLoaded { get; set; }

        public void Normalize()
        {
            Message = Utils.NormalizeStr(Message);
        }
    }
}

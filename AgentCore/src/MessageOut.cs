/*
 * Outgoing payload types. MessageOut lists files and receivers. FileOut defaults FileType to empty
 * and RepositoryType to "http", and keeps its local FilePath out of JSON. FileOutInfo pairs a
 * message id with a file id. UploadSession holds an upload URL and its expiry as text. Receiver
 * identifies one recipient.
 */
namespace AgentCore
{
    using Newtonsoft.Json;

    public class MessageOut
    {
        public string Task { get; set; }
        public string CorrelationId { get; set; }
        public string GroupId { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public FileOut[] Files { get; set; }
        public Receiver[] Receivers { get; set; }
    }

    public class FileOut
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string FileType { get; set; } = string.Empty;
        public bool Encrypted { get; set; }
        public string RepositoryType { get; set; } = "http";
        public string SignedFile { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Local path of the file to read. It is never sent in the JSON payload.
        /// </summary>
        [JsonIgnore]
        public string FilePath { get; set; }
    }

    public class FileOutInfo
    {
        public string MsgId { get; set; }
        public string FileId { get; set; } 

        /// <summary>
        /// Both ids are stored exactly as passed.
        /// </summary>
        public FileOutInfo(string msgId, string fileId)
        {
            MsgId = msgId;
            FileId = fileId;
        }
    }

    public class UploadSession
    {
        public string UploadUrl { get; set; } 
        public string ExpirationDateTime { get; set; } 
    }

    public class Receiver
    {
        public string Inn { get; set; }
        public string Ogrn { get; set; }
        public string Bik { get; set; }
        public string Email { get; set; }
        public string RegNum { get; set; }
        public string DivisionCode { get; set; }
        public string Activity { get; set; }
    }
}

/*
 * File record attached to messages and receipts. Runtime-only flags are excluded from JSON.
 * Normalize cleans the text fields. GetSignedGuid resolves SignedFile, which can hold either a
 * GUID or a file name, to the Id of the matching file in a sibling array.
 */
namespace AgentCore
{
    using Newtonsoft.Json;
    using System;
    using System.Security.Cryptography;
    using System.Xml.Serialization;

    public class Files : DbObject
    {
        /// <summary>
        /// Defaults to true and never appears in JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsLocal { get; set; } = true;
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Encrypted { get; set; }
        public string SignedFile { get; set; }
        public int Size { get; set; }

        [XmlIgnore]
        public object RepositoryInfo { get; set; }

        [JsonIgnore]
        public bool HasData { get; set; }

        [JsonIgnore]
        public string NameFull { get; set; }

        [JsonIgnore]
        public string Crc { get; set; }

        #region From/To

        public void Normalize()
        {
            Description = Utils.NormalizeStr(Description);
            SignedFile = Utils.NormalizeStr(SignedFile);
        }

        #endregion


        /// <summary>
        /// A value that is a GUID is returned as is. Otherwise files is searched by Name, and
        /// SignedFile is returned unchanged when nothing matches. For example, SignedFile "doc.pdf"
        /// with an entry Name "doc.pdf" and Id "abc" returns "abc".
        /// </summary>
        public string GetSignedGuid(Files[] files)
        {
            string findGuid = SignedFile;

            if (!String.IsNullOrEmpty(findGuid) && !Utils.IsGuid(findGuid))
            {
                var sign = Array.Find(files, f => SignedFile.Equals(f.Name));
                findGuid = sign?.Id;
            }

            return findGuid ?? SignedFile;
        }
    }
}

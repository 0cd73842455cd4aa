/*
 * Portal storage quota, serializable to XML. The calculated members are excluded from JSON and
 * XML. Ts stays at DateTime.MinValue until it is set, and HasData reads that value as "no data".
 */
namespace AgentCore
{
    using Newtonsoft.Json;
    using System;

    // данные полученные с портала 
    public class Quota : XmlSerializible<Quota>
    {
        public long TotalQuota { get; set; }

        public long UsedQuota { get; set; }

        public long MessageSize { get; set; }

        #region Calculated

        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public bool HasData => !DateTime.MinValue.Equals(Ts);

        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public long FreeSpace =>
            TotalQuota > 0
                ? (long)Math.Round(100 - 100.0 * UsedQuota / TotalQuota)
                : 0;

        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public DateTime Ts { get; set; } = DateTime.MinValue;

        /// <summary>
        /// The percentage text appears only when Ts is set and the total is positive. Otherwise the
        /// "no data" text is returned.
        /// </summary>
        public override string ToString()
        {
            if (HasData && TotalQuota > 0)
                return $"{FreeSpace}% свободно";
            return "нет данных";
        }

        #endregion
    }
}

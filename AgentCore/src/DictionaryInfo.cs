/*
 * Plain data holders for dictionary payloads. DictionaryInfo carries an id, text and optional
 * date, plus item rows that are kept out of JSON. DictionaryP5 pairs an array of key-value rows
 * with paging counters.
 */
namespace AgentCore
{

    using System.Collections.Generic;
    using Newtonsoft.Json;
    using System;

    public class DictionaryInfo
    {
        // для справочников Р3 
        public string Id { get; set; }
        public string Text { get; set; }
        public DateTime? Date { get; set; }

        /// <summary>
        /// Newtonsoft skips Items both when serializing and when deserializing.
        /// </summary>
        [JsonIgnore] // только для ответа в метод асинхронной загрузки
        public List<Dictionary<string, string>> Items { get; set; }
    }


    public class DictionaryP5
    {
        // только для P5
        public Dictionary<string, string>[] Items { get; set; }
        public PaginationInfo PaginationInfo { get; set; }
    }

    public class PaginationInfo
    {
        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }
        public int CurrentPage { get; set; }
        public int PerCurrentPage { get; set; }
        /// <summary>
        /// Nullable, so it can be absent from the payload.
        /// </summary>
        public int? PerNextPage { get; set; }
        public int MaxPerPage { get; set; }
    }
}

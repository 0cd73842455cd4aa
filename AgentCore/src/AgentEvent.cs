/*
 * One row of tr_events as DbWorker.GetEventsList returns it: node, type, time, text, and optional
 * message, rule and request links.
 */
namespace Interfaces.Db
{
    using System;
    using AgentCore;

    /// <summary>
    /// Событие агента из таблицы tr_events
    /// </summary>
    public class AgentEvent : DbObject
    {
        public string NodeId;
        public EventType Type;
        public DateTime Date;
        public string Info;
        public string MessageGuid;
        public int? RuleId;
        public int? RequestId;
    }
}

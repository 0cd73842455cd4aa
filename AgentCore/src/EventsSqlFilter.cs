namespace Interfaces.Db
{
    using System;
    using AgentCore;

    /// <summary>
    /// Фильтр списка событий tr_events по типу и периоду
    /// </summary>
    public class EventsSqlFilter : SqlFilter
    {
        public EventType EventTypeFilter;

        public DateTime? DateFrom;
        public DateTime? DateTo;

        protected override void BuildBaseSql()
        {
            // All adds no condition.
            if (EventTypeFilter != EventType.All)
                AppendWithAnd($"category = {(int)EventTypeFilter}");

            if (DateFrom != null)
                AppendWithAnd($"evt_time >= '{Date2SqlStr(DateFrom)}'");

            // DateTo is inclusive of the whole day, as in RequestSqlFilter.
            if (DateTo != null)
                AppendWithAnd($"evt_time < '{Date2SqlStr(DateTo?.AddDays(1))}'");
        }
    }
}

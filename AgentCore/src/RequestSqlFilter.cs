/*
 * Builds the WHERE conditions for listing requests. Each filled criterion adds one condition
 * through the inherited AppendWithAnd. Values are written inline as SQL literals, with single
 * quotes in text doubled. RequestStateFilterView wraps a RequestStateFilter with a Russian label,
 * and two shared instances serve as choices in lists.
 */
namespace AgentCore
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Npgsql;

    public class RequestSqlFilter : SqlFilter
    {
        public RequestStateFilter StateFilter;
        public List<RequestType> TypesFilter = new List<RequestType>();
        public string InfoFilter;

        public string NodeId;

        public DateTime? DateFrom;
        public DateTime? DateTo;


        protected override void BuildBaseSql()
        {
            // Active means Pending, Processing or Stopping, compared as enum integers. Any other
            // filter value adds no state condition.
            if (StateFilter == RequestStateFilter.Active)
                AppendWithAnd($"state IN ({(int)RequestState.Pending}, {(int)RequestState.Processing}, {(int)RequestState.Stopping})");

            // If the selected types had values 1 and 3, the condition would read "tr_type IN (1,
            // 3)". An empty list adds nothing.
            if (TypesFilter.Count > 0)
                AppendWithAnd($"tr_type IN ({string.Join(", ", TypesFilter.Select(tf => (int)tf))})");

            if (!string.IsNullOrWhiteSpace(InfoFilter))
                AppendWithAnd($"t_params ILIKE '%{InfoFilter.Replace("'", "''")}%'");

            if (!string.IsNullOrWhiteSpace(NodeId))
                AppendWithAnd($"tr_node_id = '{NodeId.Replace("'", "''")}'");

            if (DateFrom != null)
                AppendWithAnd($"date_create >= '{Date2SqlStr(DateFrom)}'");

            // Adding one day and using < makes DateTo inclusive. When DateTo is midnight, the
            // whole of that day is covered up to the next midnight.
            if (DateTo != null)
                AppendWithAnd($"date_create < '{Date2SqlStr(DateTo?.AddDays(1))}'");
        }
    }

    public class RequestStateFilterView
    {
        public readonly RequestStateFilter Filter;

        public RequestStateFilterView(RequestStateFilter filter)
        {
            Filter = filter;
        }

        public override string ToString()
        {
            return GetFilterStr(Filter);
        }

        public static string GetFilterStr(RequestStateFilter filter)
        {
            switch (filter)
            {
                case RequestStateFilter.All:
                    return "все";
                case RequestStateFilter.Active:
                    return "активные";

                default:
                    return "";
            }
        }

        /// <summary>
        /// Shared instances, so lists and selections can reuse the same objects.
        /// </summary>
        public static readonly RequestStateFilterView All = new RequestStateFilterView(RequestStateFilter.All);
        public static readonly RequestStateFilterView Active = new RequestStateFilterView(RequestStateFilter.Active);
    }
}

/*
 * Builds the SQL condition that selects stored messages from the filter fields, quoting every
 * string value by doubling its single quotes.
 */
namespace AgentCore {
using System;

public class MessagesSqlFilter : SqlFilter
{
    public IoType IoTypeFilter;
    public string Guid;
    public string InfoFilter; // subj и body
    public string TaskFilter;
    public string NodeId;
    public DateTime? DateFrom;
    public DateTime? DateTo;
    public string MsgIds;

    public bool? RequestReceipt;

    private static string EscapeSql(string value)
    {
        return value.Replace("'", "''");
    }

    /// <summary>
    /// Splits on commas, trims, drops blank pieces, then quotes each one: " a, b,,c " becomes 'a',
    /// 'b', 'c'.
    /// </summary>
    private static string IdListSql(string ids)
    {
        var parts = new System.Collections.Generic.List<string>();
        foreach (string id in ids.Split(','))
        {
            string trimmed = id.Trim();
            if (trimmed.Length > 0)
                parts.Add("'" + EscapeSql(trimmed) + "'");
        }
        return string.Join(", ", parts);
    }

    protected override void BuildBaseSql()
    {
        // A Guid or an id list alone decides the selection; when either is set, none of the later
        // conditions are added.
        if (!string.IsNullOrWhiteSpace(Guid)) {
            Append("guid = '" + EscapeSql(Guid) + "'");
            return;
        }

        if (!string.IsNullOrWhiteSpace(MsgIds)) {
            Append("id IN (" + IdListSql(MsgIds) +  ")");
            return;
        }

        if (!string.IsNullOrWhiteSpace(InfoFilter))
            AppendWithAnd("(subj ILIKE '%" + EscapeSql(InfoFilter) + "%' OR body ILIKE '%" + EscapeSql(InfoFilter) + "%')");

        // Only a leading wildcard is added, so this matches task names ending with the filter
        // text, ignoring case.
        if (!string.IsNullOrWhiteSpace(TaskFilter))
            AppendWithAnd("task_name ILIKE '%" + EscapeSql(TaskFilter) + "'");

        if (!string.IsNullOrWhiteSpace(NodeId))
            AppendWithAnd("tr_node_id = '" + EscapeSql(NodeId) + "'");

        if (DateFrom.HasValue)
            AppendWithAnd("date_msg >= '" + Date2UtcSqlStr(DateFrom)  + "'");

        // The upper bound is the day after DateTo and is exclusive, so a DateTo of the 10th at
        // midnight keeps messages up to the end of the 10th.
        if (DateTo != null)
            AppendWithAnd("date_msg < '" + Date2UtcSqlStr(DateTo?.AddDays(1))  + "'");

        if (RequestReceipt != null)
            AppendWithAnd("request_receipt = " + Bool2SqlStr(RequestReceipt));
    }

}

}

/*
 * Describes which messages to ask for, either one message by MessageId or a filtered page, and
 * turns that into an ampersand-joined parameter string or a period text for file names.
 * GetResquestString and GetPeriodString both round the date bounds in place through RoundUpDates.
 * GetResquestString may first overwrite MinDateTime from RequestDepthMin, so calling either method
 * changes the filter. ToString reuses GetResquestString for list requests, so logging a list
 * filter has the same side effects.
 */
using System;
using System.Xml.Serialization;

namespace AgentCore {

public class MessageFilter : XmlSerializible<MessageFilter>, ICloneable
{
    /// <summary>
    /// A non-empty MessageId switches the filter to single-message mode, and ToString then ignores
    /// the list parameters below.
    /// </summary>
    public string MessageId { get; set; }= String.Empty;
    public string Task { get; set; }
    public DateTime? MinDateTime { get; set; } = null;
    public DateTime? MaxDateTime { get; set; } = null;
    public int? MinSize { get; set; } = null;
    public int? MaxSize { get; set; } = null;
    public int Page { get; set; } = 1;
    public MessageType? Type { get; set; } = null;
    public MessageStatus? Status { get; set; } = null;
    public bool ForceLoad { get; set; } = false;
    // можно использовать для сообщения ForceLoad, чтобы загрузить правила
    public bool RepeatRules { get; set; } = false;

    // см. событие 6823
    public DateTime LastRecvDateTime = PortalConfig.DefaultLastRecvTime;
    public int RequestDepthMin { get; set; } = 0;

    public bool CheckReceipt { get; set; } = false;

    [XmlIgnore]
    public bool IsSingleMessage
    {
        get
        {
            return !String.IsNullOrEmpty(MessageId);
        }
    }

    [XmlIgnore]
    public bool IsFilterable
    {
        get
        {
            return !CheckReceipt && !IsSingleMessage;
        }
    }

    private void RoundUpDates()
    {
        // Null bounds stay null; a set bound goes through Utils.RoundUp or Utils.RoundDown with a
        // one-minute step, and the result replaces the stored value.
        MaxDateTime = MaxDateTime !=null ? Utils.RoundUp(MaxDateTime.Value, TimeSpan.FromMinutes(1)): null;
        MinDateTime = MinDateTime != null ? Utils.RoundDown(MinDateTime.Value, TimeSpan.FromMinutes(1)) : null;
    }

    public String GetPeriodString()
    {
        // нужно для формирования имени файла - чтобы разные списки
        // сообщений гарантированно получали разные имена
        RoundUpDates();
        return ((MaxDateTime != null) || (MinDateTime != null)) ? "период" +
            Utils.GetDatePeriodString(MinDateTime, MaxDateTime) : "";
    }

    public string GetResquestString()
    {
        // With a depth of 60 at 12:30, MinDateTime becomes 11:30; if that is later than a
        // LastRecvDateTime of 10:00, it becomes 09:00 instead, and the rounding below then runs on
        // that value. Any MinDateTime set by the caller is overwritten here.
        if (RequestDepthMin > 0)
        {
            // период запроса сообщений - задается в конфигурации
            MinDateTime = DateTime.Now.AddMinutes(RequestDepthMin*-1);

            // но не стоит выходить за пределы даты LastRecvDateTime
            // см. событие 6823
            if (DateTime.Compare(MinDateTime.Value, LastRecvDateTime) > 0)
                MinDateTime = LastRecvDateTime.AddMinutes(RequestDepthMin*-1);
        }

        RoundUpDates();

        var builder = new System.Text.StringBuilder();
        if (!String.IsNullOrEmpty(Task))
            builder.Append("&Task=" + Task);

        if (MinDateTime != null)
            builder.Append("&MinDateTime=" + Utils.Date2UniDateStr(MinDateTime, Utils.DateFormatLongSql));

        if (MaxDateTime != null)
            builder.Append("&MaxDateTime=" + Utils.Date2UniDateStr(MaxDateTime, Utils.DateFormatLongSql));

        if (MinSize != null)
            builder.Append("&MinSize=" + MinSize.ToString());

        if (MaxSize != null)
            builder.Append("&MaxSize=" + MaxSize.ToString());

        if (Type != null)
            builder.Append("&Type=" + Type.ToString());

        if (Status != null)
            builder.Append("&Status=" + MessageStatusUtil.getStatusString(Status));

        // Page is always appended, so the builder is never empty and the removal below always
        // drops a leading ampersand.
        builder.Append("&Page=" + Page.ToString());

        // избавляемся от первого амперсанта
        // чтобы не пришлось обрезать последний при указании при периодической
        // загрузке
        builder.Remove(0, 1);
        return builder.ToString();
    }

    public override string ToString()
    {
        if (IsSingleMessage)
        {
            if (CheckReceipt)
                return "проверка статуса сообщения " + MessageId;
            if (ForceLoad)
                return "принудительная загрузка сообщения " + MessageId;
            return "проверка сообщения " + MessageId;
        }
        return GetResquestString();
    }

    public object Clone()
    {
        return MemberwiseClone(); // Поверхностная копия
    }

}

}

/*
 * Queued task record with a type, a state and a Param whose runtime type depends on Type. SetParam
 * parses the stored string into Message2Send, Messages2Delete, MessageFilter or DatePeriod, or
 * keeps the plain string. GetTrParamsStr turns Param back into a string. The two switches must
 * stay in step, because GetTrParamsStr's default branch casts Param to string. The state-based
 * properties decide whether a task can be stopped, sent or restarted, and build the Russian texts
 * used in lists and logs.
 */
namespace AgentCore
{
    using System;
    using System.Xml.Serialization;

    public class Request : DbObject
    {
        public string NodeId;
        public RequestType Type;
        public RequestState State;
        public DateTime DateCreate { get; set; }
        public DateTime? DateUpd { get; set; }

        /// <summary>
        /// GetMsgGuid returns MsgGuid for SendMessage tasks. For load and check tasks it reads the
        /// GUID from Param instead.
        /// </summary>
        public int? MsgId;
        public string MsgGuid;

        public string ErrorDesc;
        /// <summary>
        /// Holds the object SetParam built for the task's Type, or a string for the other types.
        /// </summary>
        public object Param;

        #region Extensions methods

        [XmlIgnore]
        public string TypeStr => GetTypeStr();

        /// <summary>
        /// Empty when ErrorDesc is blank, so no stray colon is appended to the state text.
        /// </summary>
        [XmlIgnore]
        private string ErrorDescWithColon
        {
            get
            {
                return !string.IsNullOrWhiteSpace(ErrorDesc)
                    ? ": " + ErrorDesc
                    : "";
            }
        }


        /// <summary>
        /// An Error task with ErrorDesc "timeout" gives "завершено с ошибкой: timeout", with the
        /// description passed through GetStringOneLine.
        /// </summary>
        [XmlIgnore]
        public string StateStr => GetStateStr(State) + Utils.GetStringOneLine(ErrorDescWithColon);

        [XmlIgnore]
        public string ParamStr => Utils.GetStringOneLine(Param?.ToString());

        /// <summary>
        /// True only for Pending and Processing.
        /// </summary>
        [XmlIgnore]
        public bool CanBeStopped => RequestState.Pending.Equals(State) || RequestState.Processing.Equals(State);

        /// <summary>
        /// Uses the same states as CanBeStopped.
        /// </summary>
        [XmlIgnore]
        public bool CanBeSent => CanBeStopped;

        [XmlIgnore]
        public string CantBeStoppedMessage => $"Задание со статусом '{StateStr}' не может быть остановлено";

        /// <summary>
        /// Restart is allowed from Stopped, Error or Stopping. Pending, Processing and Done tasks
        /// cannot be restarted.
        /// </summary>
        [XmlIgnore]
        public bool CanBeStarted =>
            RequestState.Stopped.Equals(State) ||
            RequestState.Error.Equals(State) ||
            RequestState.Stopping.Equals(State);

        [XmlIgnore]
        public string CantBeStartedMessage => $"Задание со статусом '{StateStr}' не может быть выполнено повторно";

        [XmlIgnore]
        public bool IsError => RequestState.Error.Equals(State);


        /// <summary>
        /// Each cast assumes Param has the type SetParam gives that Type. GetMessages accepts
        /// either a MessageFilter or a DatePeriod.
        /// </summary>
        public string GetTrParamsStr()
        {
            switch (Type)
            {
                case RequestType.SendMessage:
                    return ((Message2Send)Param).Serialize();

                case RequestType.DeleteMessagesFiles:
                    return ((Messages2Delete)Param).Serialize();

                case RequestType.DeleteFromPortal:
                    return ((Messages2Delete)Param).Serialize();

                case RequestType.GetMessages:
                    if (Param is MessageFilter filter)
                        return filter.Serialize();
                    else return ((DatePeriod)Param).Serialize();

                default:
                    return (string)Param;
            }
        }

        /// <summary>
        /// For load and check tasks, Param is returned only if it is a valid GUID, otherwise null.
        /// SendMessage uses MsgGuid. Every other type yields null.
        /// </summary>
        public string GetMsgGuid()
        {
            switch (Type)
            {
                case RequestType.LoadMessage:
                case RequestType.CheckMessage:
                case RequestType.CheckMessageReceipts:
                    string s = (string)Param;
                    return Utils.IsGuid(s) ? s : null;

                case RequestType.SendMessage:
                    return MsgGuid;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Puts the same parts as DescForLog in a different order, and both call GetTrParamsStr.
        /// </summary>
        public override string ToString()
        {
            return "задание=" + GetTypeStr()
                              + ", состояние=" + StateStr
                              + string.Format(", Id={0}, ", DbId)
                              + "параметр=" + GetTrParamsStr();
        }

        public string DescForLog
        {
            get
            {
                return string.Format("задание {0}: {1}, Id={2}, параметр={3}", StateStr, GetTypeStr(), DbId, GetTrParamsStr());
            }
        }

        #endregion

        /// <summary>
        /// Must be called after Type is set, because Type selects which parser is used.
        /// </summary>
        public void SetParam(string paramStr)
        {
            switch (Type)
            {
                case RequestType.SendMessage:
                    Param = Message2Send.Deserialize(paramStr);
                    break;
                case RequestType.DeleteMessagesFiles:
                    Param = Messages2Delete.Deserialize(paramStr);
                    break;
                case RequestType.DeleteFromPortal:
                    Param = Messages2Delete.Deserialize(paramStr);
                    break;
                case RequestType.GetMessages:
                    // MessageFilter is tried first, and DatePeriod is used only if that parse
                    // returns null. The (object) cast gives the ?? operator a common type.
                    Param = MessageFilter.Deserialize(paramStr) ?? (object)DatePeriod.Deserialize(paramStr);
                    break;
                default:
                    Param = paramStr;
                    break;
            }
        }

        private string GetTypeStr()
        {
            switch (Type)
            {
                case RequestType.All:
                    return "Все типы";
                case RequestType.SendMessage:
                    return "Отправить сообщение";
                case RequestType.LoadMessage:
                    return "Загрузить сообщение";
                case RequestType.CheckMessage:
                    return "Проверить сообщение";
                case RequestType.UpdatePortalConfig:
                    return "Обновить конфиг. портала";
                case RequestType.ApplyRules2Messages:
                    return "Применить правила к сообщениям";
                case RequestType.UpdateCheckupFilters:
                    return "Обновить фильтры приема";
                case RequestType.CheckMessageReceipts:
                    return "Проверить статусы сообщения";
                case RequestType.CheckOutputMessages:
                    return "Поиск исходящих";
                case RequestType.DeleteMessagesFiles:
                    return "Удалить файлы сообщения";
                case RequestType.DeleteFromPortal:
                    return "Удалить сообщения с Portal5";
                case RequestType.GetMessages:
                    return "Проверить сообщения за период";
                case RequestType.CheckDictionaries:
                    return "Проверить актуальность справочников, обновить";
                default:
                    return "Не определен";
            }
        }

        private static string GetStateStr(RequestState state)
        {
            switch (state)
            {
                case RequestState.Pending:
                    return "ожидает выполнения";
                case RequestState.Processing:
                    return "выполняется";
                case RequestState.Done:
                    return "выполнено";
                case RequestState.Error:
                    return "завершено с ошибкой";
                case RequestState.Stopping:
                    return "останавливается";
                case RequestState.Stopped:
                    return "остановлено";

                default:
                    return "";
            }
        }

        /// <summary>
        /// Gives the start word for Pending ("начато") and the continue word for Processing
        /// ("продолжено"). Other states get an empty string.
        /// </summary>
        public string GetPrefix()
        {
            switch (State)
            {
                case RequestState.Pending:
                    return "начато";
                case RequestState.Processing:
                    return "продолжено";
                default:
                    return "";
            }
        }
    }
}

/*
 * Carries the outcome of an operation. Result keeps an ErrorCode, a main Message and an extra
 * detail MessageEx. Set(Exception) copies an RctException field by field, and maps an
 * AggregateException or any other exception to a server error with a Russian description.
 * RctException is the throwable counterpart with the same fields. GetFullMessage flattens the
 * inner-exception chain into one text.
 */
namespace AgentCore
{
    using System;
    using System.Text;

    public class Result
    {
        public ErrorCode Error;
        /// <summary>
        /// Starts as an empty string, so GetMessages and ToString see no null unless Set stores
        /// one.
        /// </summary>
        public string Message = "";
        public string MessageEx = "";

        public void Set(ErrorCode error, string message)
        {
            Error = error;
            Message = message;
        }

        public void Set(ErrorCode error, string message, string messageEx)
        {
            Set(error, message);
            MessageEx = messageEx;
        }

        public void Set(RctException ex)
        {
            Set(ex.Error, ex.Message, ex.MessageEx);
        }

        public void Set(Exception ex)
        {
            switch (ex)
            {
                case RctException rctException:
                    Set(rctException);
                    break;
                case AggregateException exception:
                    // GetFullMessage follows InnerException, which for an AggregateException is
                    // only the first of its inner exceptions.
                    Set(ErrorCode.Server, "ошибка выполнения запроса к порталу", GetFullMessage(exception));
                    break;
                default:
                    Set(ErrorCode.Server, "ошибка подключения к порталу", ex.Message);
                    break;
            }
        }

        /// <summary>
        /// Recursive walk down the InnerException chain. An outer "A" whose inner RctException has
        /// message "B" and detail "C" gives "A\nB (C)".
        /// </summary>
        public static string GetFullMessage(Exception ex)
        {
            StringBuilder fullMessage = new StringBuilder();
            if (ex is RctException rctException)
            {
                fullMessage.Append(rctException.GetMessages());
            }
            else
            {
                fullMessage.Append(ex.Message);
            }

            if (ex.InnerException != null)
            {
                fullMessage.Append("\n" + GetFullMessage(ex.InnerException));
            }

            return fullMessage.ToString();
        }

        public bool IsOk => Error == ErrorCode.NoError;
        /// <summary>
        /// Both database error codes count as database errors.
        /// </summary>
        public bool IsDbError => Error == ErrorCode.DbConnect || Error == ErrorCode.DbData;
        public bool IsNetworkError => Error == ErrorCode.Server;

        public override string ToString()
        {
            // On success only the enum name is returned, with no message text.
            if (IsOk) return Error.ToString();
            StringBuilder sb = new StringBuilder(Error.ToString());
            string messages = GetMessages();
            if (!string.IsNullOrEmpty(messages))
                sb.Append(" " + messages);
            return sb.ToString();
        }

        public string GetMessages() =>
            !string.IsNullOrEmpty(MessageEx)
                ? $"{Message} ({MessageEx})"
                : Message ?? "";
    }

    public class RctException : Exception
    {
        public readonly ErrorCode Error;
        public readonly string MessageEx;

        public RctException(ErrorCode error, string message, string messageEx) : base(message)
        {
            Error = error;
            MessageEx = messageEx;
        }

        /// <summary>
        /// Copies message into MessageEx as well, so GetMessages on "x" returns "x (x)".
        /// </summary>
        public RctException(ErrorCode error, string message) : base(message)
        {
            Error = error;
            MessageEx = message;
        }

        /// <summary>
        /// Error name, then Message after a space, then MessageEx on its own line. Empty parts are
        /// left out.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(Error.ToString());
            if (!string.IsNullOrEmpty(Message))
                sb.Append(" " + Message);
            if (!string.IsNullOrEmpty(MessageEx))
                sb.Append("\n" + MessageEx);

            return sb.ToString();
        }

        public string GetMessages() =>
            !string.IsNullOrEmpty(MessageEx)
                ? $"{Message} ({MessageEx})"
                : Message ?? "";
    }
}

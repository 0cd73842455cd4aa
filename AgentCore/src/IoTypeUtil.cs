namespace AgentCore
{
    using System;

    /// <summary>
    /// Проверка и преобразование числового типа сообщений (IoType)
    /// </summary>
    public static class IoTypeUtil
    {
        public static bool IsValid(int ioType)
        {
            return Enum.IsDefined(typeof(IoType), ioType);
        }

        /// <summary>
        /// In gives inbox, Out gives outbox; All, and any other value, gives no type.
        /// </summary>
        public static MessageType? GetMessageType(int ioType)
        {
            switch ((IoType)ioType)
            {
                case IoType.In:
                    return MessageType.inbox;
                case IoType.Out:
                    return MessageType.outbox;
                default:
                    return null;
            }
        }
    }
}

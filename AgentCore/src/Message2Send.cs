namespace AgentCore
{
    /// <summary>
    /// Параметр задания SendMessage в xml формате: исходящее сообщение для отправки
    /// </summary>
    public class Message2Send : XmlSerializible<Message2Send>
    {
        public MessageOut Message;
    }
}

/*
 * Converts message status names to the MessageStatus enum and to Russian display text. The
 * constructor parses case-insensitively and falls back to MessageStatus.unknown. The string
 * overload of GetDescription relies on that fallback to decide whether to translate its input or
 * return it as given.
 */
namespace AgentCore {
public class MessageStatusUtil
{
    public const string ValidValues = "sent, delivered, error, processing, registered, rejected, certificate_expected, new, read, replied, success, draft";
    private readonly MessageStatus _messageStatus;

    public MessageStatusUtil(string nStaus) {
        // Enum.TryParse sets the field to the default value on failure, so the assignment below is
        // what makes unknown the result for null, empty or unmatched names.
        if (string.IsNullOrEmpty(nStaus) || !System.Enum.TryParse(nStaus, true, out _messageStatus)) {
            _messageStatus = MessageStatus.unknown;
        }
    }

    public MessageStatus getStatusKey() {
        return _messageStatus;
    }

    public static string GetDescription(string engStatus) {
        MessageStatusUtil statusUtil = new MessageStatusUtil(engStatus);
        // For example, "Delivered" parses to delivered and yields its Russian text, while an
        // unmatched name such as "foo" comes back unchanged.
        return statusUtil.getStatusKey() != MessageStatus.unknown ? GetDescription(statusUtil.getStatusKey()) : engStatus;
    }

    public static string GetDescription(MessageStatus messageStatus) {
        switch (messageStatus) {
            case MessageStatus.sent:
                return "Отправлено";
            case MessageStatus.delivered:
                return "Загружено";
            case MessageStatus.error:
                return "Ошибка";
            case MessageStatus.processing:
                return "Принято в обработку";
            case MessageStatus.registered:
                return "Зарегистрировано";
            case MessageStatus.rejected:
                return "Отклонено";
            case MessageStatus.certificate_expected:
                return "Требуется сертификат";
            case MessageStatus.@new:
                return "Новое";
            case MessageStatus.read:
                return "Прочитано";
            case MessageStatus.replied:
                return "Отправлен ответ";
            case MessageStatus.success:
                return "Доставлено";
            case MessageStatus.draft:
                return "Черновик";
            default:
                return "Неизвестен";
        }
    }

    public string getStatusString() {
        return getStatusString(_messageStatus);
    }

    public static string getStatusString(MessageStatus? messageStatus) {
        // Null passes through as null; otherwise the enum member name is returned, which is what
        // MessageFilter puts in its Status parameter.
        return messageStatus==null ? null : messageStatus.ToString();
    }

    public override string ToString() {
        return this.getStatusString();
    }

}

}

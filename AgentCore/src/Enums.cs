using System.Xml.Serialization;

namespace AgentCore
{
    /// <summary>
    /// Тип выполняемой задачи запроса в агенте
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// Значение по умолчанию - все запросы
        /// </summary>
        All = 0,

        /// <summary>
        /// Отправка электронного сообщения на внешний сервер
        /// </summary>
        SendMessage = 1,

        /// <summary>
        /// Загрузка электронного сообщения с внешнего сервера
        /// </summary>
        LoadMessage = 2,

        /// <summary>
        /// Проверка завершения обработки отправленного электронного сообщения
        /// </summary>
        CheckMessage = 3,

        /// <summary>
        /// Обновление настроек регистрации на внешнем сервере
        /// </summary>
        UpdatePortalConfig = 4,

        /// <summary>
        /// Применить правила маршрутизации к входящим сообщениям
        /// </summary>
        ApplyRules2Messages = 5,

        /// <summary>
        /// Обновить список фильтров проверки входящих сообщений
        /// </summary>
        UpdateCheckupFilters = 6,

        /// <summary>
        /// Проверка квитанций по исходящим сообщениям
        /// </summary>
        CheckMessageReceipts = 7,

        /// <summary>
        /// Проверка выходных сообщений
        /// </summary>
        CheckOutputMessages = 8,

        /// <summary>
        /// Удаление файлов электронных сообщений
        /// </summary>
        DeleteMessagesFiles = 9,

        /// <summary>
        /// Загрузка списка электронных сообщений
        /// </summary>
        GetMessages = 10,

        /// <summary>
        /// Удаление входящих сообщений с файлами с портала
        /// </summary>
        DeleteFromPortal = 11,
        
        /// <summary>
        /// Проверить справочники
        /// </summary>
        CheckDictionaries = 12,
    }

    /// <summary>
    /// Тип сообщения
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Входящее
        /// </summary>
        inbox,
        /// <summary>
        /// Исходящее
        /// </summary>
        outbox
    }

    /// <summary>
    /// Состояние сообщения
    /// </summary>
    public enum MessageStatus
    {
        /// <summary>
        /// Не определено
        /// </summary>
        unknown,
        /// <summary>
        /// Передано
        /// </summary>
        sent,
        /// <summary>
        /// Доставлено
        /// </summary>
        delivered,
        /// <summary>
        /// Ошибка доставки
        /// </summary>
        error,
        /// <summary>
        /// В процессе обработки
        /// </summary>
        processing,
        /// <summary>
        /// Обработано на транспортном шлюзе
        /// </summary>
        registered,
        /// <summary>
        /// Сообщение не обработано
        /// </summary>
        rejected,
        /// <summary>
        /// Не зарегистрировано
        /// </summary>
        certificate_expected,
        /// <summary>
        /// Новое
        /// </summary>
        @new,
        /// <summary>
        /// Прочитано
        /// </summary>
        read,
        /// <summary>
        /// Получен ответ
        /// </summary>
        replied,
        /// <summary>
        /// Полностью успешно
        /// </summary>
        success,
        /// <summary>
        /// Черновик
        /// </summary>
        draft
    }

    /// <summary>
    /// Тип действия в цепочке правил маршрутизации документов
    /// </summary>
    public enum ActionKey
    {
        /// <summary>
        /// Неизвестно
        /// </summary>
        [XmlEnum("")]
        Unknown = 0,

        /// <summary>
        /// Разместить в БД
        /// </summary>
        [XmlEnum("1")]
        Save = 1,

        /// <summary>
        /// Выгрузить файлы вложений
        /// </summary>
        [XmlEnum("2")]
        Unload = 2,

        /// <summary>
        /// Отправить в ИЭС
        /// </summary>
        [XmlEnum("4")]
        Send = 4,

        /// <summary>
        /// Выгрузить файлы вложений как ZIP
        /// </summary>
        [XmlEnum("5")]
        UnloadZip = 5
    }

    /// <summary>
    /// Признак поддержки SSL
    /// </summary>
    public enum PgSslMode
    {
        /// <summary>
        /// Режим не задан
        /// </summary>
        [XmlEnum("")]
        NotSet = 0,

        /// <summary>
        /// disable – не использовать SSL
        /// </summary>
        [XmlEnum("disable")]
        disable = 1,

        /// <summary>
        /// allow — требовать шифрования не настаивать, предпочитать подключения без SSL, использовать SSL, если сервер его требует
        /// </summary>
        [XmlEnum("allow")]
        allow = 2,

        /// <summary>
        /// prefer — настаивать, предпочитать подключения без SSL, использовать SSL, если сервер его поддерживает (значение по умолчанию)
        /// </summary>
        [XmlEnum("prefer")]
        prefer = 3,

        /// <summary>
        /// require – требовать шифрования, но не проверять ни сертификат сервера, ни имя сервера.
        /// </summary>
        [XmlEnum("require")]
        require = 4,
    }

    /// <summary>
    /// Состояние выполнения запроса в агенте
    /// </summary>
    public enum RequestState
    {
        /// <summary>
        /// Значение по умолчанию - все запросы
        /// </summary>
        All = 0,

        /// <summary>
        /// В ожидании выполнения
        /// </summary>
        Pending = 1,

        /// <summary>
        /// В процессе выполнения
        /// </summary>
        Processing = 2,

        /// <summary>
        /// Выполнен
        /// </summary>
        Done = 3,

        /// <summary>
        /// Выполнен с ошибкой
        /// </summary>
        Error = 4,

        /// <summary>
        /// Останавливается
        /// </summary>
        Stopping = 5,

        /// <summary>
        /// Остановлен
        /// </summary>
        Stopped = 6,
    }

    /// <summary>
    /// Тип фильтра для объектов
    /// </summary>
    public enum FilterKey
    {
        /// <summary>
        /// Неизвестно
        /// </summary>
        [XmlEnum("")]
        Unknown = 0,

        /// <summary>
        /// По названию входящего сообщения
        /// </summary>
        [XmlEnum("1")]
        Taskname = 1,

        /// <summary>
        /// По теме входящего сообщения
        /// </summary>
        [XmlEnum("2")]
        Subject = 2,

        /// <summary>
        /// По папке с файлами сообщения
        /// </summary>
        [XmlEnum("3")]
        Folder = 3,

        /// <summary>
        /// По типу файла в сообщении
        /// </summary>
        [XmlEnum("4")]
        FileMask = 4
    }

    /// <summary>
    /// Тип сообщений
    /// </summary>
    public enum IoType
    {
        /// <summary>
        /// Входящее
        /// </summary>
        In = 0,

        /// <summary>
        /// Исходящее
        /// </summary>
        Out = 1,

        /// <summary>
        /// Все: входящие и исходящие
        /// </summary>
        All = 2
    }

    /// <summary>
    /// Тип фильтра для запросов
    /// </summary>
    public enum RequestStateFilter
    {
        /// <summary>
        /// Значение по умолчанию - все запросы
        /// </summary>
        All = 0,

        /// <summary>
        /// Активные задачи
        /// </summary>
        Active = 1,
    }

    /// <summary>
    /// Тип правила маршрутизации документов
    /// </summary>
    public enum RuleIoType
    {
        /// <summary>
        /// Правило для входящих сообщений
        /// </summary>
        Inbox = 0,

        /// <summary>
        /// Правило для исходящих сообщений
        /// </summary>
        Outbox = 1,

        /// <summary>
        /// Правило для входящих и исходящих сообщений
        /// </summary>
        All = 2
    }

    /// <summary>
    /// Тип сохранения пароля - как есть и зашифрованный
    /// </summary>
    public enum DbConfigPasswordSaveType
    {
        /// <summary>
        /// Как есть
        /// </summary>
        Plain = 0,

        /// <summary>
        /// Зашифрованный
        /// </summary>
        Encrypted = 1,

        /// <summary>
        /// Замаскированный
        /// </summary>
        Masked = 2,
    }

    /// <summary>
    /// Тип сортировки по параметру
    /// </summary>
    public enum SqlOrderType
    {
        /// <summary>
        /// По возрастанию
        /// </summary>
        Asc = 0,

        /// <summary>
        /// По убыванию
        /// </summary>
        Desc = 1
    }

    /// <summary>
    /// Код ошибки
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Нет ошибки
        /// </summary>
        NoError = 0,

        /// <summary>
        /// Ошибка пользователя
        /// </summary>
        User = -1,

        /// <summary>
        /// Ошибка подключения к БД
        /// </summary>
        DbConnect = -2,

        /// <summary>
        /// Ошибка данных БД
        /// </summary>
        DbData = -3,

        /// <summary>
        /// Ошибка идентификатора
        /// </summary>
        Guid = -11,

        /// <summary>
        /// Ошибка сервера
        /// </summary>
        Server = -12,

        /// <summary>
        /// Не авторизован
        /// </summary>
        Unauthorized = -14,

        /// <summary>
        /// Ошибка ответа
        /// </summary>
        Response = -13,

        /// <summary>
        /// Служба отключена
        /// </summary>
        ServiceOff = -15,

        /// <summary>
        /// Ошибка данных сообщения
        /// </summary>
        MessageData = -16,
    }

    /// <summary>
    /// Тип события
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// Все события
        /// </summary>
        All = 0,

        /// <summary>
        /// Ошибка
        /// </summary>
        Error = 1,

        /// <summary>
        /// Предупреждение
        /// </summary>
        Warning = 2,

        /// <summary>
        /// Информация
        /// </summary>
        Info = 3,

        /// <summary>
        /// Отладка
        /// </summary>
        Debug = 4,
    }
}

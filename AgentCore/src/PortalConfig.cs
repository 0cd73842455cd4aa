/*
 * Holds one connection configuration for the exchange portal: address, credentials, proxy, polling
 * and receipt settings, plus runtime flags kept out of XML. CheckIsValid validates user input, and
 * IsDifferent and IsNetworkDifferent compare the config against another copy. The
 * unauthorized-error members form a small back-off state: UnathorizedHappens starts or extends a
 * wait, and IsUnathorized reports whether it is still running. The Is...Active properties combine
 * that wait with the user's switches, and UnathorizedClear resets the state.
 */
namespace AgentCore {
using System;
using System.Text;
using System.Xml.Serialization;

public class PortalConfig : XmlSerializible<PortalConfig>, ICloneable
{
    // идентификатор конфигурации
    [XmlIgnore]
    public string NodeId;

    // адрес веб-сервиса
    public string Url = Commons.PortalUrl;

    // имя(логин) участника обмена - оно же Общее имя из сертификата
    public string Username;

    // пароль участника обмена
    public string Password;	

    // лицензионный ключ
    public string LicenseKey = String.Empty;

    // параметры прокси-сервера
    public bool UseProxy;
    public string ProxyUrl;
    public string ProxyUserName;
    public string ProxyPassword;

    // отправка активна
    [XmlIgnore]
    public bool SendActive;

    // опрос входящих сообщений активен
    [XmlIgnore]
    public bool ReceiveActive = true;

    // период опроса P5
    public int ReceivePeriodMinutes = 1;

    // срок хранения отправленных сообщений на portal5 (для загрузки после сбоев)
    public int ReceiveDepthMinutes = 60;
    // запрос квоты отдается не для всех операторов - параметр представлен для возможного расширения
    [XmlIgnore]
    public bool QuotaCheck;

	// время загрузки сообщений с начала
	[XmlIgnore]
	public DateTime LastRecvTime = DefaultLastRecvTime; // значение, которое надо вернуть, чтобы считать старые письма

    // чтение исходящих сообщений с сервера (нужно после сбоя на маршрутизаторе)
    public bool ReceiveOutBox;

    // список REST-методов для получения справочников, отделенных ;
    public string DictonariesList = Commons.DictonariesDefaultList;

    // необходимо обновить справочники 
    public bool DictonariesUpdate;

    // срок хранения квитанций о доставке
    public int ReceiptCheckDepthHours = 24;

    [XmlIgnore]
    public const int MaxTaskExCount = 3;

    [XmlIgnore]
    public const int MaxMsgSendTryCount = 3;

    [XmlIgnore]
    public string CrtPath;

    /// <summary>
    /// Hours are rounded up to whole days: 24 gives 1, 25 gives 2, and 0 gives 0, which
    /// CheckIsValid rejects.
    /// </summary>
    [XmlIgnore]
    public int ReceiptCheckDepthDays => (ReceiptCheckDepthHours+23)/24;

    /// <summary>
    /// Both comparisons ignore case but otherwise need Url to equal the known address exactly.
    /// </summary>
    [XmlIgnore]
    public bool IsTest => Utils.EqualsIgnoreCase(Commons.PortalTestUrl, Url);

    [XmlIgnore]
    public bool IsMain => Utils.EqualsIgnoreCase(Commons.PortalUrl, Url);

    // для проверки значений в методе сервиса Обновить()- имеет смысл проверять только
    // введенные значения, в противном случае для проверки лицензии на сервере будут использоваться
    // предыдущие значения, что скроет ошибки!
    public void ClearStrings()
    {
        this.Url = Utils.GetNullIfEmpty(Url);
        this.Username = Utils.GetNullIfEmpty(Username);
        this.Password = Utils.GetNullIfEmpty(Password);
        this.ProxyUrl = Utils.GetNullIfEmpty(ProxyUrl);
        this.ProxyUserName = Utils.GetNullIfEmpty(ProxyUserName);
        this.ProxyPassword = Utils.GetNullIfEmpty(ProxyPassword);
    }

    public void CheckIsValid()
    {
        Utils.CheckParamEmpty(NodeId, "Не задано название конфигурации");
        // A node id must be non-empty, at most 10 characters, and pass Utils.IsNodeIdChars; the
        // explicit checks throw RctException with ErrorCode.User.
        if (NodeId.Length > 10)
            throw new RctException(ErrorCode.User, "Длина названия конфигурации не должна быть больше 10 символов");
        if (!Utils.IsNodeIdChars(NodeId))
            throw new RctException(ErrorCode.User, "Название может содержать латинские буквы, цифры, подчеркивание");

        // Url must match one of the two known portal addresses, test or main, ignoring case; any
        // other value is refused before the empty check below runs.
        if (!Utils.EqualsIgnoreCase(Commons.PortalTestUrl, Url) && !Utils.EqualsIgnoreCase(Commons.PortalUrl, Url))
            throw new RctException(ErrorCode.User, "Адрес подключения должен быть 'https://portal5.cbr.ru/back/rapi2' или 'https://portal5test.cbr.ru/back/rapi2'");
        Utils.CheckParamEmpty(Url, "Не задан адрес подключения к Portal5");
		
        Utils.CheckParamEmpty(Username, "Не задан логин подключения к Portal5");
        Utils.CheckParamEmpty(Password, "Не задан пароль подключения к Portal5");

        // The receive period must lie in 1..10 minutes and the receipt depth, in whole days, in
        // 1..31, so ReceiptCheckDepthHours may be 1 to 744.
        Utils.CheckParamInt(ReceivePeriodMinutes, 1, 10, "Период опроса сервера");
        Utils.CheckParamInt(ReceiptCheckDepthDays, 1, 31, "Время отслеживания статусов");

        if (UseProxy)
        {
            Utils.CheckParamEmpty(ProxyUrl, "Не задан адрес прокси");
        }

    }

    public bool IsDifferent(PortalConfig cs)
    {
        // A null copy counts as different. Besides the network settings, only the node id, the
        // send, receive and quota switches and the license key are compared; changes to periods,
        // depths or dictionary settings do not count.
        return (cs == null) || cs.NodeId != NodeId || IsNetworkDifferent(cs)
                || cs.SendActive != SendActive || cs.ReceiveActive != ReceiveActive
                || cs.QuotaCheck != QuotaCheck || cs.LicenseKey != LicenseKey;
    }

    public bool IsNetworkDifferent(PortalConfig cs)
    {
        return (cs == null) || cs.Url != Url
                || cs.Username != Username || cs.Password != Password
                || cs.UseProxy != UseProxy || cs.ProxyUrl != ProxyUrl
                || cs.ProxyUserName != ProxyUserName || cs.ProxyPassword != ProxyPassword;
    }

    [XmlIgnore]
    public string AuthStr
    {
        get
        {
            // The result is the Base64 of "username:password" in ASCII, the form used by HTTP
            // Basic authentication.
            string value = Username + ":" + Password;
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(value));
        }
    }

    /// <summary>
    /// The copy shares the cached LicenseInfo object and carries over the unauthorized counter,
    /// flag and wait time.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone(); // Поверхностная копия
    }

    public override string ToString()
    {
        return NodeId + " (" + Username + ")";
    }

    [XmlIgnore]
    private LicenseInfo licenseInfo;

    [XmlIgnore]
    public LicenseInfo LicenseInfo
    {
        get
        {
            // Computed on first read from Username and LicenseKey, then kept on the instance;
            // later reads return the stored value.
            return licenseInfo ?? (licenseInfo = LicenseUtil.GetLicenseInfo(Username, LicenseKey));
        }
    }

    [XmlIgnore]
    public string ConfigInfo
    {
        get
        {
            return $"{ToString()}, {LicenseInfo}, " +
                   "отправка:" + Utils.Bool2Str(SendActive) + ", " +
                   "прием:" + Utils.Bool2Str(ReceiveActive) + ", " +
                   "проверка квоты:" + Utils.Bool2Str(QuotaCheck) + ", " +
                   "обновление справочников:" + Utils.Bool2Str(DictonariesUpdate) + ", " +
                   "время посл. приема:" + Utils.Date2Str(LastRecvTime, Utils.DateFormatFull);
        }
    }

    [XmlIgnore]
    private const int MaxUnathorizedCount = 3;
    [XmlIgnore]
    private const int UnathorizedFirstTimeoutMin = 20;
    [XmlIgnore]
    private const int UnathorizedMaxTimeoutMin = 24 * 60;

    [XmlIgnore]
    public bool IsNew;

    /// <summary>
    /// Also the starting value of LastRecvTime and of MessageFilter.LastRecvDateTime.
    /// </summary>
    [XmlIgnore]
    public static readonly DateTime DefaultLastRecvTime = new DateTime(2022, 1, 1);
    [XmlIgnore]
    public DateTime UnathorizedTime { get; private set; } = DateTime.MinValue;

    [XmlIgnore]
    public bool HasUnathorized => unathorizedCount > 0;
    [XmlIgnore]
    private bool unahorizedMaxReached = false;

    /// <summary>
    /// The first two failures block calls for 20 minutes; from the third on, the wait is 24 hours
    /// and stays so until UnathorizedClear. For example, a third failure at 10:00 blocks calls
    /// until 10:00 the next day.
    /// </summary>
    public void UnathorizedHappens()
    {
        unathorizedCount++;
        if (unathorizedCount >= MaxUnathorizedCount)
            unahorizedMaxReached = true;

        DateTime now = DateTime.Now;
        UnathorizedTime = now.AddMinutes(unahorizedMaxReached ? UnathorizedMaxTimeoutMin : UnathorizedFirstTimeoutMin);

        AnLogger.Error(UnathorizedDesc);
    }

    [XmlIgnore]
    public string UnathorizedDesc
    {
        get
        {
            if (!HasUnathorized) return "Нет ошибки авторизации.";
            return string.Format("Произошла ошибка авторизации, счетчик = {0}. ", unathorizedCount) +
                   $"Переход в состояние ожидания до {Utils.Date2Str(UnathorizedTime, Utils.DateFormatFull)}";
        }
    }

    /// <summary>
    /// Resets the counter, the max flag and the wait time together, so the next failure starts
    /// again at the short timeout.
    /// </summary>
    public void UnathorizedClear()
    {
        if (unathorizedCount > 0)
            AnLogger.Debug("Сброс ошибки авторизации полный: " + UnathorizedDesc);

        this.unahorizedMaxReached = false;
        unathorizedCount = 0;
        UnathorizedTime = DateTime.MinValue;
    }

    [XmlIgnore]
    private int unathorizedCount = 0;

    public bool IsUnathorized()
    {
        AnLogger.Debug("[UACHK] Проверка актуальности ошибки авторизации: " + this.UnathorizedDesc);
        // With the default DateTime.MinValue this is always in the past, so a config that never
        // failed allows calls; a wait ending exactly now still blocks.
        if (UnathorizedTime < DateTime.Now)
        {
            AnLogger.Debug("[UACHK] Таймаут ошибки авторизации прошел - попытка соединения разрешена");
            return false;
        }
        AnLogger.Debug("[UACHK] Таймаут ошибки авторизации не достигнут - попытка соединения запрещена");
        return true;
    }


    [XmlIgnore]
    public bool IsCallsAllowed => !this.IsUnathorized();

    /// <summary>
    /// Each switch takes effect only while no authorization wait is running, and every read goes
    /// through IsUnathorized, which writes debug log lines.
    /// </summary>
    [XmlIgnore]
    public bool IsReceiveActive => ReceiveActive && IsCallsAllowed;

    [XmlIgnore]
    public bool IsSendActive => SendActive && IsCallsAllowed;

    [XmlIgnore]
    public bool IsQuotaCheckActive => IsCallsAllowed && QuotaCheck;

    [XmlIgnore]
    public bool IsDictionariesUpdateActive => IsCallsAllowed && DictonariesUpdate;

    // прием
    public string GetReceiveState()
    {
        // HasUnathorized is checked first, so the text reports an authorization error while the
        // counter is nonzero, even after the wait has passed and calls are allowed again.
        return HasUnathorized ? "ошибка авторизации" : 
            (IsReceiveActive ? "прием работает" : !ReceiveActive ? "прием выключен" : "прием включен");
    }

    public string GetQuotaCheckState()
    {
        return HasUnathorized ? "ошибка авторизации" : (IsQuotaCheckActive ? "проверка квоты работает" : !QuotaCheck ? "проверка квоты выключена" : "проверка квоты включена");
    }

    public string GetDictionariesUpdateState()
    {
        return HasUnathorized ? "ошибка авторизации" : (IsDictionariesUpdateActive ? "обновление справочников работает" : !DictonariesUpdate ? "обновление справочников выключено" : "обновление справочников включено");
    }

    public string GetSendState()
    {
        return HasUnathorized ? "ошибка авторизации" : (IsSendActive ? "отправка работает" : !SendActive ? "отправка выключена" : "отправка включена");
    }
}

}

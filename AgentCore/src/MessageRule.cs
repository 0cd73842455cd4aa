/*
 * Holds one processing rule for messages: a direction, a list of filters that must all match, and
 * a list of actions such as unloading to folders. Fits decides whether the rule applies to a
 * message by counting filter hits. GetUnloadPaths turns the first Unload action's parameter into
 * target folders, with placeholders filled from the message. Clone makes a shallow copy, so a
 * clone shares the Actions and Filters objects with its source.
 */
namespace AgentCore
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

/// <summary>
/// Правило обработки для отдельного сообщения
/// </summary>
public class MessageRule : DbObject, ICloneable
{
    public string Name { get; set; }
    public int Priority { get; set; } = 10000;
    public string NodeId;
    public bool IsActive = true;

    // входящие, исходящие или любые
    public RuleIoType IoType;

    // добавление правила
    public MsgActionsList Actions = new MsgActionsList();

    public MsgFiltersList Filters = new MsgFiltersList();

    public const string AnyValue = "*";
    public const string ZadachaPattern = "Zadacha_";

    // переносить сообщение в портал
    public bool RcShared;

    // разделители при задании маски файлов и путей выгрузки
    public static readonly char[] FileMaskSeparators = {';'};

    // кэш для шаблонов файлов
    private string[] fileMasks;
    private string fileMasksFilter; // the filter text fileMasks were split from; null until the first split

    public string IoTypeStr
    {
        get
        {
            return GetIoTypeStr(IoType);
        }
    }

    public string IsActiveStr
    {
        get
        {
            return Utils.Bool2Str(IsActive);
        }
    }

    /// <summary>
    /// Проверка соответствия правила сообщению
    /// </summary>
    /// 
    /// <param name="message">сообщение</param>
    /// <returns>true - правило подходит</returns>
    public bool Fits(Message message)
    {
        // Outbox rules reject inbox messages and Inbox rules reject the rest; All skips this
        // check.
        if (IoType != RuleIoType.All)
            if ((IoType == RuleIoType.Outbox && message.IsInbox)
                || (IoType == RuleIoType.Inbox && !message.IsInbox)) return false;

        // A rule fits only if every filter hits. A filter with any key other than the three below
        // never counts, so a rule holding one never fits. A rule with no filters fits every
        // message of the right direction.
        int filterHits = 0;
        foreach(MsgFilter filter in Filters.List)
        {
            switch(filter.Key)
            {
                case FilterKey.Taskname:
                    // The filter is passed first and the task name second, the reverse order of
                    // the Subject check.
                    if (IsFilterCoversValue(filter.Param, message.TaskName))
                        filterHits++;
                    break;
                case FilterKey.Subject:
                    if (IsFilterPartOfValue(filter.Param, message.Title))
                        filterHits++;
                    break;
                case FilterKey.FileMask:
                    if (MessageHaveFile(filter.Param, message.Files))
                        filterHits++;                    
                    break;
            }
        }

        return (Filters.List.Count == filterHits);
    }

    /// <summary>
    /// Определяет, присутствует ли в правиле заданное действие
    /// </summary>
    /// <param name="actionKey"></param>
    /// <returns></returns>
    public bool HasAction(ActionKey actionKey)
    {
        return Actions.List.Find(delegate(MsgAction x)
        {
            return x.Key.Equals(actionKey);
        }) != null;
    }

    public static string GetPatternsInfo()
    {
        return "при задании пути могут быть использованы шаблоны:\n" +
            "%CDATE%  - текущая дата\n" +
            "%CTIME%  - текущее время\n" +
            "%TASK% - задача\n" +
            "%DATE% - дата сообщения\n" +
            "%TIME% - время сообщения\n" +
            "%SUBJ% - тема сообщения\n";
    }

    private static string FillPathPatterns(string path, Message message)
    {
        if (!path.Contains('%'))
            return path;

        string result = Utils.ReplaceIgnoreCase(path, "%TASK%", message.TaskName);
        result = Utils.ReplaceIgnoreCase(result, "%DATE%", Utils.Date2ShortStr(message.CreationDate));
        result = Utils.ReplaceIgnoreCase(result, "%TIME%", Utils.Date2Str(message.CreationDate, Utils.TimeFormatDash));
        result = Utils.ReplaceIgnoreCase(result, "%CDATE%", Utils.Date2ShortStr(DateTime.Today));
        result = Utils.ReplaceIgnoreCase(result, "%CTIME%", Utils.Date2Str(DateTime.Now, Utils.TimeFormatDash));
        // The subject goes through AdoptString, so characters invalid in file names become
        // underscores and an empty title falls back to the fixed text.
        return Utils.ReplaceIgnoreCase(result, "%SUBJ%", AdoptString(message.Title, "без названия"));
    }

    public static List<string> GetUnloadPaths(Message message, string copyPaths, bool addMessageId = true)
    {
        List<string> list = new List<string>();       
        if (string.IsNullOrEmpty(copyPaths))
            return list;

        // Empty pieces are dropped: D:\arch;;E:\x with message Id 42 gives D:\arch\42 and E:\x\42
        // when addMessageId is true.
        foreach(string cp in copyPaths.Split(FileMaskSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            string path = FillPathPatterns(cp, message);
            list.Add(addMessageId ? Path.Combine(path, message.Id) : path);
        }
        return list;

    }

    private static string AdoptString(string str, string alternative = null)
    {
        // Each invalid character is replaced on its own, so a//b, where '/' is invalid, yields
        // a__b. Null or empty input returns the alternative, which may itself be null.
        return (!string.IsNullOrEmpty(str)) ? string.Join("_", str.Split(Path.GetInvalidFileNameChars())) : alternative;
    }

    public List<string> GetUnloadPaths(Message message)
    {
        // Only the first Unload action is used; a rule without one yields an empty list.
        MsgAction action = Actions.List.Find(delegate(MsgAction x)
        {
            return x.Key.Equals(ActionKey.Unload);
        });

        if (action != null)
        {
            return GetUnloadPaths(message, action.Param);
        }
        return new List<string>();
    }

    public static bool IsAnyValue(string filter)
    {
        // Null, empty and "*" all mean the filter accepts anything.
        return string.IsNullOrEmpty(filter) || AnyValue.Equals(filter);
    }

    public static bool IsCorrectZadacha(string zadacha)
    {
        return !string.IsNullOrWhiteSpace(zadacha) && zadacha.StartsWith(ZadachaPattern);
    }

    private static bool IsFilterCoversValue(string filter, string value)
    {
        return IsAnyValue(filter) || Utils.ContainsIgnoreCase(filter, value);
    }

    private static bool IsFilterPartOfValue(string filter, string value)
    {
        return IsAnyValue(filter) || Utils.ContainsIgnoreCase(value, filter);
    }

    private bool MessageHaveFile(string filter, Files[] messageFiles)
    {
        if (IsAnyValue(filter)) return true;
        // Masks are split once per distinct filter text and kept on the instance; a rule with
        // several FileMask filters splits again whenever the text differs from the previous call.
        if (filter != fileMasksFilter)
        {
             fileMasks = filter.ToLower().Split(FileMaskSeparators, StringSplitOptions.RemoveEmptyEntries);
             fileMasksFilter = filter;
        }

        // Returns true at the first file whose lower-cased name matches any mask; an empty file
        // array gives false.
        foreach (Files file in messageFiles)
        {
            string name = file.Name?.ToLower() ?? ""; // a file with no name matches no named mask
            if (fileMasks.Any(fileMask => PatternMatcher.StrictMatchPattern(fileMask, name))) return true;
        }
        return false;
    }

    public static string GetIoTypeStr(RuleIoType ioType)
    {
        switch (ioType)
        {
            case RuleIoType.Inbox:
                return "Входящие";
            case RuleIoType.Outbox:
                return "Исходящие";
            case RuleIoType.All:
                return "Любые";
            default:
                // Values outside the three defined directions throw rather than return text.
                throw new ArgumentOutOfRangeException("ioType", ioType, null);
        }
    }

    public object Clone()
    {
        return MemberwiseClone(); // Поверхностная копия
    }
}

}

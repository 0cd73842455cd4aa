using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace AgentCore
{
    public static class Utils
    {
        #region Поиск 

        /// <summary>
        /// Строка с идентификаторами, разделенными запятыми
        /// </summary>
        /// <param name="idsString"></param>
        /// <returns></returns>
        public static bool IsCorrectIdsString(string idsString)
        {
            if (string.IsNullOrWhiteSpace(idsString))
            {
                return false;
            }

            return idsString.Split(',').All(s => !string.IsNullOrEmpty(s) && IsDigits(s));
        }

        #endregion

        #region Форматирование строк

        /// <summary>
        /// Формат даты таймштампа для SQL
        /// </summary>
        public const string DateFormatLongSql = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Формат даты таймштампа для сообщений
        /// </summary>
        public const string DateFormatMessage = "dd.MM.yyyy HH:mm";

        /// <summary>
        /// Формат даты таймштампа
        /// </summary>
        public const string DateFormatFull = "dd.MM.yyyy HH:mm:ss";

        /// <summary>
        /// Формат часов, минут, секунд с разделением точками
        /// </summary>
        public const string TimeFormatDots = "HH:mm:ss";

        /// <summary>
        /// Формат часов, минут, секунд с разделением дефисами
        /// </summary>
        public const string TimeFormatDash = "HH-mm-ss";

        /// <summary>
        /// Формат даты для SQL
        /// </summary>
        public const string DateFormatSql = "yyyy-MM-dd";

        /// <summary>
        /// Направление сообщений в виде строки в родительном падеже
        /// </summary>
        /// <param name="isInbox"></param>
        /// <returns></returns>
        public static string GetIoStrH(bool isInbox)
        {
            return isInbox ? "входящих" : "исходящих";
        }

        /// <summary>
        /// Строка одна линией без двойных пробелов, табуляций и переносов
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string GetStringOneLine(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return "";
            }

            var sb = new StringBuilder(s.Length);
            var whiteSpaceSeenLast = false;
            foreach (var character in s)
            {
                switch (character)
                {
                    case '\t':
                    case ' ':
                        if (whiteSpaceSeenLast)
                        {
                            continue;
                        }
                        whiteSpaceSeenLast = true;
                        break;
                    case '\n':
                    case '\r':
                        continue;
                    default:
                        whiteSpaceSeenLast = false;
                        break;
                }

                sb.Append(character);
            }

            return sb.ToString();
        }

        private static readonly Regex RegexDigits = new Regex(@"[^0-9]+");

        private static readonly Regex RegexNode = new Regex(@"^[a-zA-Z0-9_]+$");

        /// <summary>
        /// Текстовая строка содержит только цифры
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsDigits(this string str)
        {
            return str.All(c => c >= '0' && c <= '9');
        }

        /// <summary>
        /// Текстовая строка содержит только цифры
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsDigitsRegex(string str)
        {
            return !RegexDigits.IsMatch(str);
        }

        /// <summary>
        /// Проверка идентификатора узла
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsNodeIdChars(string str)
        {
            return RegexNode.IsMatch(str);
        }

        /// <summary>
        /// Получить null, если ноль
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static long? GetNullIfZero(long? val)
        {
            return val == null || val == 0 ? null : val;
        }

        #endregion Поиск

        #region Форматирование дат

        /// <summary>
        /// Сравнение дат с учетом пустых значений
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        public static int CompareDates(DateTime? d1, DateTime? d2)
        {
            if (d1 == null)
            {
                return d2 == null ? 0 : -1;
            }

            return d1.Value.CompareTo(d2);
        }

        /// <summary>
        /// Округление DateTime к ближайшему интервалу
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public static DateTime RoundToNearest(this DateTime dt, TimeSpan d)
        {
            var delta = dt.Ticks % d.Ticks;
            var roundUp = delta > d.Ticks / 2;
            var offset = roundUp ? d.Ticks : 0;

            return new DateTime(dt.Ticks + offset - delta, dt.Kind);
        }

        /// <summary>
        /// Округление DateTime вверх к интервалу
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public static DateTime RoundUp(this DateTime dt, TimeSpan d)
        {
            var delta = dt.Ticks % d.Ticks;
            var offset = delta != 0 ? d.Ticks - delta : 0;

            return new DateTime(dt.Ticks + offset, dt.Kind);
        }

        /// <summary>
        /// Округление DateTime вниз к интервалу
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public static DateTime RoundDown(this DateTime dt, TimeSpan d)
        {
            var delta = dt.Ticks % d.Ticks;
            return new DateTime(dt.Ticks - delta, dt.Kind);
        }

        /// <summary>
        /// Представление флага в виде строки
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string Bool2Str(bool value)
        {
            return value ? "Да" : "Нет";
        }

        /// <summary>
        /// Представление даты и времени в виде строки
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="format">формат</param>
        /// <returns></returns>
        public static string Date2Str(DateTime? dateTime, string format = DateFormatFull)
        {
            return dateTime == null ? "" : dateTime.Value.ToString(format);
        }

        /// <summary>
        /// Представление даты и времени в виде строки
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="timePrefix">строка перед временем, если день сегодняшний</param>
        /// <returns></returns>
        public static string Date2SmartStr(DateTime dateTime, string timePrefix = null)
        {
            if (dateTime.Date == DateTime.Today)
            {
                return (String.IsNullOrEmpty(timePrefix) ? "" : timePrefix) + dateTime.ToString(TimeFormatDots);
            }
            if (dateTime.Date == DateTime.Today.AddDays(-1))
            {
                return "вчера в " + dateTime.ToString(TimeFormatDots);
            }
            return dateTime.ToString(DateFormatFull);
        }

        /// <summary>
        /// Представление даты и времени в виде строки
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string Date2ShortStr(DateTime? dateTime)
        {
            return dateTime == null ? "" : dateTime.Value.ToString(DateFormatSql);
        }

        /// <summary>
        /// Представление локального времени дата-времени в формате "yyyy-MM-dd HH:mm:ss"
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="format">формат</param>
        /// <returns></returns>
        public static string Date2UniDateStr(DateTime? dateTime, string format = DateFormatLongSql)
        {
            return dateTime == null ? "" : dateTime.Value.ToUniversalTime().ToString(format);
        }

        /// <summary>
        /// Представление универсаьлного времени дата-времени в формате "dd.MM.yyyy HH:mm:ss"
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="format">формат</param>
        /// <returns></returns>
        public static string UniDate2LocalDateStr(DateTime? dateTime, string format = DateFormatFull)
        {
            return dateTime == null ? "" : dateTime.Value.ToLocalTime().ToString(format);
        }

        #endregion Форматирование дат

        #region Форматирование строк

        /// <summary>
        /// Укорачивание строки с добавлением троеточия
        /// </summary>
        /// <param name="str">Исходная строка</param>
        /// <param name="length">Длина без учета строки на конце</param>
        /// <param name="tail">Строка на конце</param>
        /// <returns>Пустая строка, если вместо строки null либо строку исходной длины</returns>
        public static string StrCut(string str, int length, string tail = "...")
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }

            if (str.Length <= length)
            {
                return str;
            }

            return str.Substring(0, length) + tail;
        }

        /// <summary>
        /// Убеждаемся, что строка не нулевая
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string NormalizeStr(string str)
        {
            return str ?? string.Empty;
        }

        /// <summary>
        /// Строка является GUID
        /// </summary>
        /// <param name="testGuid"></param>
        /// <returns></returns>
        public static bool IsGuid(string testGuid)
        {
            return Guid.TryParse(testGuid, out _);
        }

        /// <summary>
        /// Возвращает null если строка пустая
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string GetNullIfEmpty(string val)
        {
            return string.IsNullOrWhiteSpace(val)? null: val.Trim();
        }

        #endregion Форматирование строк

        #region Проверка аргументов 

        /// <summary>
        /// Строка отчета за период
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        public static string GetDatePeriodString(DateTime? from, DateTime? to)
        {
            var msg = new StringBuilder();
            if (from != null)
            {
                msg.Append(" c " + Date2Str(from, DateFormatFull));
            }

            if (to != null)
            {
                msg.Append(" по " + Date2Str(to, DateFormatFull));
            }

            return msg.ToString();
        }

        /// <summary>
        /// Проверить, задан ли параметр
        /// </summary>
        /// <param name="param"></param>
        /// <param name="paramName"></param>
        public static void CheckParamEmpty(string param, string paramName)
        {
            if (string.IsNullOrWhiteSpace(param))
            {
                throw new RctException(ErrorCode.User, "Не задан параметр ", paramName);
            }
        }

        /// <summary>
        /// Проверить, входит ли значение параметра в допустимый диапазон
        /// </summary>
        /// <param name="value"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="paramName"></param>
        public static void CheckParamInt(int value, int min, int max, string paramName)
        {
            if (value < min || value > max)
            {
                throw new RctException(ErrorCode.User, "Неверно задан параметр ", 
                    paramName + string.Format(" должен быть от {0} до {1}", min, max));
            }
        }

        /// <summary>
        /// Contains с учетом пустой строки
        /// </summary>
        /// <param name="source"></param>
        /// <param name="toCheck"></param>
        /// <param name="comp"></param>
        /// <returns></returns>
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            var result = source?.IndexOf(toCheck, comp);
            return result >= 0;
        }

        /// <summary>
        /// Contains string case insensitive с учетом пустой строки
        /// </summary>
        /// <param name="source"></param>
        /// <param name="toCheck"></param>
        /// <returns></returns>
        public static bool ContainsIgnoreCase(this string source, string toCheck)
        {
            return source?.Contains(toCheck, StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Equals string case insensitive с учетом пустой строки
        /// </summary>
        /// <param name="source"></param>
        /// <param name="toCheck"></param>
        /// <returns></returns>
        public static bool EqualsIgnoreCase(this string source, string toCheck)
        {
            return source?.Equals(toCheck, StringComparison.OrdinalIgnoreCase) 
                   == true || (source == null && toCheck == null);
        }

        /// <summary>
        /// Replace string case insensitive
        /// </summary>
        /// <param name="source"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        /// <returns></returns>
        public static string ReplaceIgnoreCase(this string source, string oldValue, string newValue)
        {
            if (source == null)
            { 
                throw new ArgumentNullException(nameof(source));
            }

            if (oldValue == null)
            {
                throw new ArgumentNullException(nameof(oldValue));
            }

            if (oldValue.Length == 0)
            {
                throw new ArgumentException(@"String cannot be of zero length.");
            }

            if (source.Length == 0)
            {
                return source;
            }

            var tmp = new StringBuilder(source.Length);
            var replacementIsNullOrEmpty = String.IsNullOrEmpty(newValue);

            int previousPosition = 0;
            int position;
            while ((position = source.IndexOf(oldValue, previousPosition, StringComparison.OrdinalIgnoreCase)) != -1)
            {
                int charactersBeforePosition = position - previousPosition;
                if (charactersBeforePosition != 0)
                {
                    tmp.Append(source, previousPosition, charactersBeforePosition);
                }
                if (!replacementIsNullOrEmpty)
                {
                    tmp.Append(newValue);
                }
                previousPosition = position + oldValue.Length;
                if (previousPosition == source.Length)
                {
                    return tmp.ToString();
                }
            }

            int charactersToAppend = source.Length - previousPosition;
            tmp.Append(source, previousPosition, charactersToAppend);

            return tmp.ToString();
        }

        /// <summary>
        /// Преобразование списка словарей в XML-строку элементов Item без ключа Id
        /// </summary>
        /// <param name="dict"></param>
        /// <returns></returns>
        public static string Dictionary2XmlItemsString(IEnumerable<Dictionary<string, string>> dict)
        {
            var xml = new XElement("Items");
            foreach (var d in dict)
            {
                var keys = d.Keys;
                var item = new XElement("Item");
                foreach (var key in keys.Where(key => !"Id".Equals(key)))
                {
                    item.Add(new XAttribute(key, d[key]));
                }
                xml.Add(item);
            }
            return xml.ToString();
        }

        #endregion Проверка аргументов
    }
}

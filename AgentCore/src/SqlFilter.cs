namespace AgentCore
{
    using System;
    using System.Text;

    /// <summary>
    /// Основа фильтров списков: условия, собранные BuildBaseSql, дают текст " WHERE ..." для
    /// добавления к SELECT, или пустую строку, когда условий нет.
    /// </summary>
    public abstract class SqlFilter
    {
        private readonly StringBuilder conditions = new StringBuilder();

        /// <summary>
        /// Собирает условия фильтра через Append и AppendWithAnd
        /// </summary>
        protected abstract void BuildBaseSql();

        /// <summary>
        /// Добавить условие как есть
        /// </summary>
        protected void Append(string condition)
        {
            conditions.Append(condition);
        }

        /// <summary>
        /// Добавить условие через AND к уже собранным
        /// </summary>
        protected void AppendWithAnd(string condition)
        {
            if (conditions.Length > 0)
                conditions.Append(" AND ");
            conditions.Append(condition);
        }

        /// <summary>
        /// Дата в формате SQL; null дает пустую строку
        /// </summary>
        protected static string Date2SqlStr(DateTime? dateTime)
        {
            return Utils.Date2Str(dateTime, Utils.DateFormatLongSql);
        }

        /// <summary>
        /// Дата, переведенная во всемирное время, в формате SQL; null дает пустую строку
        /// </summary>
        public static string Date2UtcSqlStr(DateTime? dateTime)
        {
            return Utils.Date2UniDateStr(dateTime, Utils.DateFormatLongSql);
        }

        /// <summary>
        /// Логическое значение в виде SQL
        /// </summary>
        protected static string Bool2SqlStr(bool? value)
        {
            return value == true ? "true" : "false";
        }

        public override string ToString()
        {
            conditions.Clear();
            BuildBaseSql();
            return conditions.Length > 0 ? " WHERE " + conditions : "";
        }
    }
}

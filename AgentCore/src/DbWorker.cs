using Interfaces.Db;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using Npgsql;

namespace AgentCore
{
	/// <summary>
	/// Набор функций для работы с БД
	/// </summary>
	public static class DbWorker
	{
		#region ИНТЕРФЕЙС МОДУЛЯ

		/// <summary>
		/// Текущая конфигурация подключения к БД
		/// </summary>
		public static DbConfig Config => DbCaller.Config;

		/// <summary>
		/// Установить текущую конфигурацию подключения к БД
		/// </summary>
		/// <param name="dbConfig"></param>
		public static void SetConfig(DbConfig dbConfig)
		{
			// The legacy timestamp switch must be set before Npgsql opens its first connection, so
			// it is set here ahead of storing the configuration. Later reads and writes of
			// DateTime values depend on it.
			AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
			DbCaller.SetConfig(dbConfig);
		}

		/// <summary>
		/// Сохранить информацию о событии в БД
		/// </summary>
		public static void SaveEvent(string nodeId, string text, EventType evtType, string msgGuid, long? trRuleId, long? trTaskId, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { SaveEvent(dbCaller, nodeId, text, evtType, msgGuid, trRuleId, trTaskId); });
		}

		/// <summary>
		/// Сохранить информацию о событии по входящему сообщению и правилу
		/// </summary>
		public static void SaveMsgRuleEvent(long messageId, long trRuleId, out Result result)
		{
			// Rule events go to a table that only extended schemas have. With DbExtVersion below 1
			// the call is skipped and an empty, successful Result is returned.
			if (Config.DbExtVersion < 1)
			{
				result = new Result();
				return;
			}
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { SaveMsgRuleEvent(dbCaller, messageId, trRuleId); });
		}

		/// <summary>
		/// Получить список событий из БД
		/// </summary>
		public static List<AgentEvent> GetEventsList(EventsSqlFilter sqlFilter, out Result result)
		{
			List<AgentEvent> rVal = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = GetEventsList(dbCaller, sqlFilter); });
			return rVal;
		}

		/// <summary>
		/// Получить конфигурацию подключения к порталу/ядру агентству из БД
		/// </summary>
		public static PortalConfig GetPortalConfig(string nodeId, out Result result)
		{
			PortalConfig rVal = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = ReadPortalConfig(dbCaller, nodeId); });
			return rVal;
		}

		/// <summary>
		/// Получить список узлов системы «Электронная почта»
		/// </summary>
		public static List<PortalConfig> GetNodesList(out Result result)
		{
			List<PortalConfig> rVal = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = GetNodesList(dbCaller); });
			return rVal;
		}

		/// <summary>
		/// Получить список узлов системы «Электронная почта»
		/// </summary>
		public static List<PortalConfig> GetNodesList(string nodeId, out Result result)
		{
			List<PortalConfig> rVal = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = GetNodesList(dbCaller, nodeId); });
			return rVal;
		}

		/// <summary>
		/// Удалить информацию о подключении с порталу/ядру агентства из БД
		/// </summary>
		public static void DeletePortalConfig(string nodeId, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { DeletePortalConfig(dbCaller, nodeId); });
		}

		/// <summary>
		/// Получить версию структуры БД
		/// </summary>
		/// <param name="result"></param>
		/// <returns></returns>
		public static int GetDatabaseVersion(out Result result)
		{
			// -1 is returned when the call fails, the parameter is missing, or its value is not
			// all digits.
			int rVal = -1;

			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call =>
			{
				var strVal = GetParameter(dbCaller, Params.DbVersion);
				// int.Parse is reached only for a non-empty, all-digit string. A digit string too
				// long for int will still throw, and that error is reported through result.
				if (!string.IsNullOrEmpty(strVal) && Utils.IsDigits(strVal))
				{
					rVal = int.Parse(strVal);  
				}
			});
			return rVal;
		}

		/// <summary>
		/// Функция чтения значения параметра из БД
		/// </summary>
		/// <param name="paramName">Имя параметра</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <param name="result">Результат выполнения</param>
		/// <returns></returns>
		public static int GetDatabaseParameterInt(string paramName, int defaultValue, out Result result)
		{
			// The default is kept when the call fails or the stored value is missing or not
			// numeric.
			var rVal = defaultValue;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call =>
			{
				var strVal = GetParameter(dbCaller, paramName);
				if (!string.IsNullOrEmpty(strVal) && Utils.IsDigits(strVal))
				{
					rVal = int.Parse(strVal);
				}
			});
			return rVal;
		}

		/// <summary>
		/// Сохранить параметр в БД
		/// </summary>
		/// <param name="pName"></param>
		/// <param name="pValue"></param>
		/// <param name="result"></param>
		public static void SaveParameter(string pName, string pValue, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { SaveParameter(dbCaller, pName, pValue); });
		}

		/// <summary>
		/// Сохранить конфигурацию подключения к порталу/ядру агентства в БД
		/// </summary>
		public static void SavePortalConfig(PortalConfig portalConfig, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { SavePortalConfig(dbCaller, portalConfig); });
		}

		/// <summary>
		/// Проверить, что конфигурацию подключения можно сохранить
		/// (отсутствуют запись с таким же node_id или биллинговым кодом + типом приложения)
		/// </summary>
		public static Result CheckPortalConfigCanBeSaved(PortalConfig portalConfig, out Result result)
		{
			// Two results come back. The returned value carries the rule violation, for example a
			// duplicate name or login, and result carries the database error. A caller has to
			// check both.
			var errDesc = new Result();
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { errDesc = CheckNodeCanBeSaved(dbCaller, portalConfig); });
			return errDesc;
		}

		/// <summary>
		/// Сохранить время вызова GetMessagesList от модуля приема данных
		/// </summary>
		public static void SaveLastRecvTime(PortalConfig portalConfig, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { SaveLastRecvTime(dbCaller, portalConfig); });
		}

        /// <summary>
        /// Сохранить время последнего обращения
        /// </summary>
        public static void SaveLiveTs(out Result result)
        {
            var dbCaller = new DbCaller();
            dbCaller.Process(out result, call => { SaveLiveTs(dbCaller); });
        }

        /// <summary>
        /// Получить время последнего обращения
        /// </summary>
        public static DateTime GetLiveTs(out Result result)
        {
            DateTime rVal = DateTime.MinValue;
            var dbCaller = new DbCaller();
            dbCaller.Process(out result, call => { rVal = GetLiveTs(dbCaller); });
            return rVal;
        }

        /// <summary>
        /// Обновить информацию о квоте обмена с порталом
        /// </summary>
        public static void UpdateQuotaInfo(string nodeId, Quota quota, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { UpdateQuotaInfo(dbCaller, nodeId, quota); });
		}

		/// <summary>
		/// Получить информацию о квоте обмена с порталом
		/// </summary>
		public static Quota GetQuotaInfo(string nodeId, out Result result)
		{
			Quota quota = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { quota = GetQuotaInfo(dbCaller, nodeId); });
			return quota; 
		}

		/// <summary>
		/// Сохранить информацию о справочнике в БД
		/// </summary>
		public static void UpdateDictionary(string nodeId, DictionaryInfo dictionary, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { UpdateDictionary(dbCaller, nodeId, dictionary); });
		}

		/// <summary>
		/// Получить информацию о справочнике из БД
		/// </summary>
		public static DictionaryInfo GetDictionaryInfo(string nodeId, string dicId, out Result result)
		{
			DictionaryInfo dictionary = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { dictionary = GetDictionaryInfo(dbCaller, nodeId, dicId); });
			return dictionary;
		}

		/// <summary>
		/// Сохранить задание в БД
		/// </summary>
		/// <param name="request"></param>
		/// <param name="result"></param>
		/// <returns></returns>
		public static long SaveRequest(Request request, out Result result)
		{
			long rVal = -1;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = SaveRequest(dbCaller, request); });
			return rVal; 
		}

		/// <summary>
		/// Запустить выполнение задания еще раз
		/// </summary>
		/// <param name="request"></param>
		/// <param name="result"></param>
		/// <returns></returns>
		public static RequestState RequestStart(Request request, out Result result)
		{
			var rVal = RequestState.Error;
			var errorDesc = "";
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = RequestStart(dbCaller, request, out errorDesc); });
			// The reason for a refused start goes into Message only when the database call itself
			// succeeded. Otherwise the database error is kept.
			if (result.IsOk)
			{
				result.Message = errorDesc;
			}
			return rVal; 
		}

		/// <summary>
		/// Приостановить выполнение задания
		/// </summary>
		/// <param name="request"></param>
		/// <param name="result"></param>
		/// <returns></returns>
		public static RequestState RequestStop(Request request, out Result result)
		{
			var rVal = RequestState.Error;
			var errorDesc = "";
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = RequestStop(dbCaller, request, out errorDesc); });
			if (result.IsOk)
			{
				result.Message = errorDesc;
			}
			return rVal;
		}

        /// <summary>
        /// Установить состояние выполнения запроса
        /// </summary>
        /// <param name="requestId"></param>
        /// <param name="newState"></param>
        /// <param name="errorDesc"></param>
        /// <param name="result"></param>
        public static void SetRequestState(long requestId, RequestState newState, string errorDesc, out Result result)
        {
            var dbCaller = new DbCaller();
            dbCaller.Process(out result, call => { SetRequestState(dbCaller, requestId, newState, errorDesc); });
        }

        /// <summary>
        /// Установить состояние выполнения запроса
        /// </summary>
        /// <param name="requestId"></param>
        /// <param name="newState"></param>
        /// <param name="result"></param>
        public static void SetRequestState(long requestId, RequestState newState, out Result result)
        {
            SetRequestState(requestId, newState, null, out result);
        }

        /// <summary>
        /// Сменить состояние выполнения запроса
        /// </summary>
        /// <returns></returns>
        public static bool UpdateRequestState(Request request, RequestState newState, out Result result)
		{
			bool rVal = false;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = UpdateRequestState(dbCaller, request, newState); });
			return rVal; 
		}

		/// <summary>
		/// Отменить все выполняющиеся/ожидающие задания по обновлению конфигурации узлов
		/// </summary>
		/// <param name="result"></param>
		/// <returns></returns>
		public static void CancelUpdateNodeRequestst(out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { CancelUpdateNodeRequestst(dbCaller); });
		}

		/// <summary>
		/// Получить информацию о заданиях по состолнию и идентификатору конфигурации узла
		/// </summary>
		public static List<Request> GetRequests(RequestState state, string nodeId, out Result result)
		{
			List<Request> tasks = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { tasks = GetRequests(dbCaller, state, nodeId); });
			return tasks; 
		}

		/// <summary>
		/// Получить информацию о заданиях по фильтру в SQL формате
		/// </summary>
		public static List<Request> GetRequests(RequestSqlFilter filter, out Result result)
		{
			List<Request> tasks = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { tasks = GetRequests(dbCaller, filter); });
			return tasks;
		}

		/// <summary>
		/// Получить задание по идентификатору
		/// </summary>
		public static Request GetRequest(long requestId, out Result result)
		{
			Request request = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { request = GetRequest(dbCaller, requestId); });
			return request;
		}

		/// <summary>
		/// Получить информацию о правилах фильтрации/действиях по сообщениям из БД
		/// </summary>
		public static List<MessageRule> GetMsgRules(string nodeId, out Result result, bool? activeFilter = null)
		{
			List<MessageRule> rules = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rules = GetMsgRules(dbCaller, nodeId, activeFilter); });
			return rules;
		}

		/// <summary>
		/// Сохранить информацию о правиле фильтрации/действиях по сообщениям в БД
		/// </summary>
		public static void SaveMsgRule(MessageRule messageRule, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { SaveMsgRule(dbCaller, messageRule); });
		}

		/// <summary>
		/// Удалить информацию о правиле фильтрации/действиях по сообщениям из БД
		/// </summary>
		public static void DeleteMsgRule(MessageRule messageRule, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { DeleteMsgRule(dbCaller, messageRule); });
		}

		/// <summary>
		/// Перевести правила фильтрации входящих сообщений на новый формат описания
		/// </summary>
		/// <param name="result"></param>
		/// <returns></returns>
		public static int UpgradeMsgRules(out Result result)
		{
			int rVal = -1;
			var dbCaller = new DbCaller();
            dbCaller.Process(out result, call => { rVal = UpgradeMsgRules(dbCaller); });
            return rVal;
		}

		/// <summary>
		/// Получить список правил фильтрации входящих сообщений, по которым будет сделан запрос писем
		/// </summary>
		public static List<CheckupFilter> GetCheckupFilters(out Result result)
		{
			List<CheckupFilter> filters = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { filters = GetCheckupFilters(dbCaller); });
			return filters;
		}

		/// <summary>
		/// Сохранить правило фильтрации входящих сообщений, по которым будет сделан запрос писем
		/// </summary>
		public static void SaveCheckupFilter(CheckupFilter filter, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { SaveCheckupFilter(dbCaller, filter); });
		}

		/// <summary>
		/// Сохранить сообщение(без вложений) в БД
		/// </summary>
		/// <param name="message"></param>
		/// <param name="result"></param>
		public static void SaveMessage(Message message, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { SaveMessage(dbCaller, message); });
		}

		/// <summary>
		/// Сохранить квитанции об обработке сообщения в БД
		/// </summary>
		public static int SaveMessageReceipt(Message message, bool isNewMessage, out Result result)
		{
			var rVal = 0;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call =>
			{
				// The receipts and the tr_msg_out update are written in one transaction, so the
				// counters and the receipt rows are committed together.
				dbCaller.BeginTransaction("");
				rVal = SaveMessageReceipt(dbCaller, message, isNewMessage);
				dbCaller.CommitTransaction("");
			});
			return rVal;
		}

		/// <summary>
		/// Проверить загружен ли файл вложения в квитанции
		/// </summary>
		public static bool CheckMessageReceiptFiles(Message message, out Result result)
		{
			var rVal = false;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = CheckMessageReceiptFiles(dbCaller, message); });
			return rVal;
		}

		/// <summary>
		/// Обновить БД о проверке вложений(и глобальная ошибка) в квитанциях
		/// </summary>
		public static void UpdateMessageReceiptFiles(Message message, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { UpdateMessageReceiptFiles(dbCaller, message); });
		}

		/// <summary>
		/// Получить идентификатор БД сообщения
		/// </summary>
		public static int GetMessageDbId(string messageGuid, bool messageInbox, out Result result)
		{
			var rVal = -1;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = GetMessageDbId(dbCaller, messageGuid, messageInbox); });
			return rVal;
		}

		/// <summary>
		/// Получить БД параметры сообщения
		/// </summary>
		public static bool GetMessageDbInfo(Message message, out Result result)
		{
			var rVal = false;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = GetMessageDbInfo(dbCaller, message); });
			return rVal;
		}

		/// <summary>
		/// Прочитать сообщение из очереди
		/// </summary>
		public static Message GetMessage(string messageGuid, bool messageInbox, out Result result)
		{
			Message rVal = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { rVal = GetMessage(dbCaller, messageGuid, messageInbox); });
			return rVal;
		}

		/// <summary>
		/// Читает список сообщений. Если есть вложения, то читает их информацию
		/// </summary>
		/// <param name="sqlFilter"></param>
		/// <param name="getFilesInfo"></param>
		/// <param name="result"></param>
		/// <returns></returns>
		public static List<Message> GetMessagesList(MessagesSqlFilter sqlFilter, bool getFilesInfo, out Result result)
		{
			List<Message> list = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => { list = GetMessagesList(dbCaller, sqlFilter, getFilesInfo); });
			return list;
		}

		/// <summary>
		/// Получить входящие/исходящие сообщения, участвующие в корреляции с заданным
		/// </summary>
		public static List<Message> GetCorrelatedMessages(Message message, bool getFilesInfo, out Result result)
		{
			List<Message> list = null;
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call =>
				{
					list = GetCorrelatedMessages(dbCaller, message, getFilesInfo);
				}
			);
			return list;
		}

		/// <summary>
		/// Удалить запись о сообщении из БД
		/// </summary>
		/// <param name="messages"></param>
		/// <param name="deleteFiles"></param>
		/// <param name="deleteFromPortal"></param>
		/// <param name="result"></param>
		public static void DeleteMessages(List<Message> messages, bool deleteFiles, bool deleteFromPortal, 
			out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call =>
				{
					DeleteMessages(dbCaller, messages, deleteFiles, deleteFromPortal);
				}
			);
		}

        /// <summary>
        /// Удалить запись(и) о сообщении(ях) из БД
        /// </summary>
        /// <param name="messages2Delete"></param>
        /// <param name="deleteFiles"></param>
        /// <param name="result"></param>
        public static void DeleteMessages(Messages2Delete messages2Delete, bool deleteFiles, out Result result)
        {
            var dbCaller = new DbCaller();
            dbCaller.Process(out result, call =>
                {
                    DeleteMessages(dbCaller, messages2Delete, deleteFiles);
                }
            );
        }

		/// <summary>
		/// Проверить соединение БД в соответствии с текущим значением конфигурации
		/// </summary>
		public static bool CheckDatabaseConnection(out Result result, bool saveLiveTs)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call => 
			{
				TestConnection(dbCaller, saveLiveTs);
			});
			// This reports true only when TestConnection, or SaveLiveTs when asked for, completed
			// without an exception inside Process.
			return result.IsOk;
		}

		/// <summary>
		/// Создать БД
		/// </summary>
		/// <param name="dbName"></param>
		/// <param name="dbUser"></param>
		/// <param name="result"></param>
		public static void CreateDatabase(string dbName, string dbUser, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call =>
			{
				CreateDatabase(dbCaller, dbName, dbUser);
			});
		}

		/// <summary>
		/// Выполнить SQL скрипт
		/// </summary>
		public static void ExecuteScript(string sqlScript, bool inTransaction, out Result result)
		{
			var dbCaller = new DbCaller();
			dbCaller.Process(out result, call =>
			{
				ExecuteScript(dbCaller, sqlScript, inTransaction);
			});
		}

		#endregion ИНТЕРФЕЙС МОДУЛЯ

		#region РЕАЛИЗАЦИЯ

		/// <summary>
		/// NULL is read as an empty string, never as null. Callers cannot tell a NULL column from
		/// an empty value.
		/// </summary>
		private static string GetStringSafe(this IDataRecord reader, int colIndex)
		{
			if (reader.IsDBNull(colIndex)) { return string.Empty; }
			return reader.GetString(colIndex);
		}

		private static int? GetInt32Safe(this IDataRecord reader, int colIndex)
		{
			if (reader.IsDBNull(colIndex)) return null;
			return reader.GetInt32(colIndex);
		}

		private static DateTime? GetDateTimeSafe(this IDataRecord reader, int colIndex)
		{
			if (reader.IsDBNull(colIndex)) return null;
			return reader.GetDateTime(colIndex);
		}

		/// <summary>
		/// Получить значение последовательности
		/// </summary>
		private static int GetNextVal(DbCaller dbCaller, string sequenceName)
		{
			// The sequence name is put straight into the SQL text. Every caller passes a fixed
			// name or one built from MsgTabName.
			var sqlStr = "select nextval('" + sequenceName + "')";
			using var dbCmd = dbCaller.Command(sqlStr);
			// A null scalar becomes -1. The value is narrowed to int, so an id above int.MaxValue
			// throws an OverflowException.
			var val = dbCmd.ExecuteScalar() ?? -1;
			return Convert.ToInt32(val);
		}

		/// <summary>
		/// Получить имя таблицы сообщений
		/// </summary>
		static string MsgTabName(bool messageIn)
		{
			// Every per-direction table name is derived from these two names. For example, files
			// go in tr_msg_in_files or tr_msg_out_files, and sequences use the _id_seq suffix.
			return messageIn ? "tr_msg_in" : "tr_msg_out";
		}

		/// <summary>
		/// Получить идентификатор в кавычках (регистр как у идентификатора без кавычек)
		/// </summary>
		static string QuoteIdentifier(string name)
		{
			// The name is lowercased so it matches how PostgreSQL folds unquoted names, and
			// embedded quotes are doubled. For example, My"Db becomes "my""db". A null name
			// becomes "".
			return "\"" + (name ?? string.Empty).ToLowerInvariant().Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Проверить доступность БД звпрашиваемым соединением
		/// </summary>
		static void TestConnection(DbCaller dbCaller, bool saveLiveTs)
		{
			// When saveLiveTs is set, the UPDATE of live_ts doubles as the connectivity check, so
			// SELECT 1 is skipped.
			if (saveLiveTs)
			{
				SaveLiveTs(dbCaller);  
				return;
			} 

			// Выполняем запрос и если результат не 1 - значит проблема
			using var dbCmd = dbCaller.Command("SELECT 1");
			using IDataReader reader = dbCmd.ExecuteReader();
			if (!reader.Read())
			{
				throw new Exception("TestConnection failed");
			}
		}

		/// <summary>
		/// Создать БД
		/// </summary>
		static void CreateDatabase(DbCaller dbCaller, string dbName, string dbUser)
		{
			// Проверяем, нет ли БД с таким именем
			var sqlStr = "SELECT datname FROM pg_catalog.pg_database WHERE lower(datname) = lower(@dbName)";
			using (var dbCmd = dbCaller.Command(sqlStr))
			{
				dbCmd.Parameters.AddWithNullableValue("dbName", dbName);
				using IDataReader reader = dbCmd.ExecuteReader();
				// An existing database is left untouched, matched case-insensitively. The call
				// then succeeds without checking who owns it.
				if (reader.Read())
				{
					return;
				}
			}

			// Создаем БД
			sqlStr = $"CREATE DATABASE {QuoteIdentifier(dbName)} WITH OWNER = {QuoteIdentifier(dbUser)} TABLESPACE = DEFAULT ENCODING = 'UTF8'";
			using var cmd = dbCaller.Command(sqlStr);
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Выполнить скрипт
		/// </summary>
		static void ExecuteScript(DbCaller dbCaller, string sqlStr, bool inTransaction)
		{
			if (inTransaction)
			{
				// BeginTransaction and CommitTransaction are given the method name as a label. If
				// the script throws, the commit is never reached.
				dbCaller.BeginTransaction(MethodBase.GetCurrentMethod().Name);
			}

			using (var cmd = dbCaller.Command(sqlStr))
				cmd.ExecuteNonQuery();

			if (inTransaction)
			{
				dbCaller.CommitTransaction(MethodBase.GetCurrentMethod().Name);
			}
		}

		/// <summary>
		/// Получить идентификатор БД сообщения
		/// </summary>
		static int GetMessageDbId(DbCaller dbCaller, string messageGuid, bool messageInbox)
		{
			var rVal = -1;
			// When two rows share a guid, only the first row read is used. -1 means not found.
			var sqlStr = "SELECT id FROM " + MsgTabName(messageInbox) + " WHERE guid=@guid";
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("guid", messageGuid);
				using IDataReader reader = cmd.ExecuteReader();
				if (reader.Read())
				{
					rVal = reader.GetInt32(0);
				}
			}
			return rVal;
		}

		/// <summary>
		/// Получить БД параметры сообщения
		/// </summary>
		static bool GetMessageDbInfo(DbCaller dbCaller, Message message)
		{
			var messageIn = message.IsInbox;
			var sqlStr = "SELECT id, tr_rule_id FROM " + MsgTabName(messageIn) + " WHERE guid=@guid";
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("guid", message.Id);
				using IDataReader reader = cmd.ExecuteReader();
				if (!reader.Read())
				{
					return false;
				}
				message.DbId = reader.GetInt32(0);
				// The rule id may be NULL, so RuleId becomes null rather than the read failing.
				message.RuleId = reader.GetInt32Safe(1);
				return true; 
			}
		}

		private static NpgsqlParameter AddWithNullableValue(
			this NpgsqlParameterCollection collection,
			string parameterName,
			object value)
		{
			// A null value is sent as DBNull, because Npgsql rejects a plain null parameter value.
			return collection.AddWithValue(parameterName, value ?? DBNull.Value);  
		}

		/// <summary>
		/// Проверить, что квитанции у сообщения изменились
		/// </summary>
		static bool IsMessageReceiptChanged(DbCaller dbCaller, Message message)
		{
			// The id is concatenated into the SQL. It is an integer DbId, not user text.
			var sqlStr = "SELECT receipt_status, receipt_date, receipt_count FROM tr_msg_out WHERE id=" + message.DbId;
			using (var dbCmd = dbCaller.Command(sqlStr))
			{
				using IDataReader reader = dbCmd.ExecuteReader();
				// A missing row or a NULL receipt_date counts as changed, so the receipts get
				// saved in full.
				if (!reader.Read() || reader.IsDBNull(1))
				{
					return true;
				}
				var status = reader.GetString(0);
				DateTime? date = reader.GetDateTime(1);
				var receiptCount = reader.GetInt32(2);
				// Any difference in count, status or date means the receipts must be rewritten.
				// CompareDates decides date equality.
				if (message.Receipts.Length != receiptCount
					|| !message.Status.Equals(status)
					|| Utils.CompareDates(date, message.UpdatedDate) != 0)
				{
					return true;
				}
			}

			// Cached counters can agree with the message while the receipt rows differ, so the
			// actual rows are counted too.
			sqlStr = "SELECT count(id) FROM tr_receipts WHERE msg_out_id=" + message.DbId;
			using (var dbCmd = dbCaller.Command(sqlStr))
			{
				using IDataReader reader = dbCmd.ExecuteReader();
				reader.Read();
				// count() returns bigint, so it is read as Int64.
				var dbReceiptsCount = reader.GetInt64(0);
				return message.Receipts.Length != dbReceiptsCount;
			}
		}

		/// <summary>
		/// Удалить квитанции сообщения из БД 
		/// </summary>
		static void DeleteMessageReceipts(DbCaller dbCaller, long messageId)
		{
			var sqlStr = "DELETE FROM tr_receipts WHERE msg_out_id = @msgId";
			using var cmdDel = dbCaller.Command(sqlStr);
			cmdDel.Parameters.AddWithNullableValue("msgId", messageId);
			cmdDel.ExecuteNonQuery();
		}

		/// <summary>
		/// Добавить запись о квитанции в БД
		/// </summary>
		static void AddMessageReceipts(DbCaller dbCaller, Message message)
		{
			// Receipts exist only for outgoing messages. An inbox message is ignored without any
			// error.
			if (message.IsInbox) return; // Только для исходящих сообщений 

			var ordering = 0;
			foreach (var receipt in message.Receipts)
			{
				// При добавлении учитываю поля сообщения, которые могут уже быть записаны
				var sqlStr =
					"INSERT INTO tr_receipts (msg_out_id, guid, " +
					"time_recv, time_status, status, message, ordering) " +
					"VALUES (@msgId, @guid, @timeRecv, @timeStatus, @status, @message, @ordering) " +
					"ON CONFLICT (guid) DO UPDATE SET ordering = @updOrdering";
				using var cmd = dbCaller.Command(sqlStr);
				cmd.Parameters.AddWithNullableValue("msgId", message.DbId);
				cmd.Parameters.AddWithNullableValue("guid", receipt.Id);
				cmd.Parameters.AddWithNullableValue("timeRecv", receipt.ReceiveTime);
				cmd.Parameters.AddWithNullableValue("timeStatus", receipt.StatusTime);
				cmd.Parameters.AddWithNullableValue("status", receipt.Status);
				cmd.Parameters.AddWithNullableValue("message", receipt.Message);
				cmd.Parameters.AddWithNullableValue("ordering", ordering);
				cmd.Parameters.AddWithNullableValue("updOrdering", ordering);
				cmd.ExecuteNonQuery();
				// ordering follows the position in message.Receipts, starting at 0.
				ordering += 1;
			}
		}

		/// <summary>
		/// Получить идентификатор квитанции
		/// </summary>
		static int GetReceiptDbId(DbCaller dbCaller, string guid)
		{
			using (var cmd = dbCaller.Command("SELECT id FROM tr_receipts WHERE guid=@guid"))
			{
				cmd.Parameters.AddWithNullableValue("guid", guid);
				using IDataReader reader = cmd.ExecuteReader();
				if (reader.Read())
				{
					return reader.GetInt32(0);
				}
			}
			return -1;
		}

		/// <summary>
		/// Получить БД информацию о файле вложения в квитанции
		/// </summary>
		static void GetReceiptFileInfo(DbCaller dbCaller, long receiptId, Files file)
		{
			var sqlStr = "SELECT id, name_full FROM tr_receipt_files WHERE receipt_id = @receipt_id AND guid=@guid";
			using var cmd = dbCaller.Command(sqlStr);
			cmd.Parameters.AddWithNullableValue("receipt_id", receiptId);
			cmd.Parameters.AddWithNullableValue("guid", file.Id);
			using IDataReader reader = cmd.ExecuteReader();
			if (reader.Read())
			{
				file.DbId = reader.GetInt32(0);
				file.NameFull = reader.GetStringSafe(1);
				// The file counts as local and as having data only if it is found and FileUtils
				// confirms it matches.
				file.IsLocal = file.HasData = FileUtils.CheckFileSame(file); // Проверем, что файл есть, целый и залит в БД 
			}
			else
			{
				// -1 marks a file with no row for this receipt.
				file.DbId = -1;
				file.IsLocal = file.HasData = false;
			}
		}

		/// <summary>
		/// Сохранить квитанцию об обработке сообщения в БД
		/// </summary>
		static int SaveMessageReceipts(DbCaller dbCaller, Message message)
		{
			var insCount = 0;
			if (message.IsInbox) return insCount; // Только для исходящих сообщений 

            var receiptOrdering = 0;
			foreach (var receipt in message.Receipts)
			{
                // Проверяем изменилась ли квитанция
				receipt.DbId = GetReceiptDbId(dbCaller, receipt.Id);
				if (receipt.IsNew)
				{
					// Новая квитанция
					receipt.DbId = GetNextVal(dbCaller, "tr_receipts_id_seq");
					var sqlStr = "INSERT INTO tr_receipts (id, msg_out_id, guid, " +
								 "time_recv, time_status, status, message, ordering) " +
								 "VALUES (@id, @msgId, @guid, @timeRecv, @timeStatus, @status, @message, @ordering)";
					using var cmd = dbCaller.Command(sqlStr);
					cmd.Parameters.AddWithNullableValue("id", receipt.DbId);
					cmd.Parameters.AddWithNullableValue("msgId", message.DbId);
					cmd.Parameters.AddWithNullableValue("guid", receipt.Id);
					cmd.Parameters.AddWithNullableValue("timeRecv", receipt.ReceiveTime);
					cmd.Parameters.AddWithNullableValue("timeStatus", receipt.StatusTime);
					cmd.Parameters.AddWithNullableValue("status", receipt.Status);
					cmd.Parameters.AddWithNullableValue("message", receipt.Message);
					cmd.Parameters.AddWithNullableValue("ordering", receiptOrdering);
					cmd.ExecuteNonQuery();
					// Only insertions are counted. Existing receipts just get their ordering
					// rewritten.
					insCount += 1;
				} 
				else
				{
                    // Квитанция уже есть - обновляем ordering
                    var sqlStr = "UPDATE tr_receipts SET ordering = @updOrdering WHERE id = @id";
					using var cmd = dbCaller.Command(sqlStr);
					cmd.Parameters.AddWithNullableValue("id", receipt.DbId);
					cmd.Parameters.AddWithNullableValue("updOrdering", receiptOrdering);
					cmd.ExecuteNonQuery();
				}
				receiptOrdering += 1;
			}
			return insCount;
		}

		/// <summary>
		/// Проверить загружен ли файл вложения в квитанции
		/// </summary>
		static bool CheckMessageReceiptFiles(DbCaller dbCaller, Message message)
		{
			bool rVal = false;
			if (message.IsInbox) return rVal;  // Только для исходящих сообщений

			foreach (var receipt in message.Receipts)
			{
				// The count is reset and rebuilt on every check.
				receipt.FilesLoaded = 0;
				if (receipt.Files.Length < 1)
				{
					continue; // Нет вложений
				}

				receipt.DbId = GetReceiptDbId(dbCaller, receipt.Id); // Получить идентификатор квитанции
				if (receipt.IsNew)
				{
					// A receipt not yet in the database cannot have stored files, so loading is
					// needed.
					rVal = true; // Гарантировано нет загруженных файлов
					continue;
				}

				// Ищем файлы в tr_receipt_files
				foreach (var file in receipt.Files)
				{
					GetReceiptFileInfo(dbCaller, receipt.DbId, file);
					if (!file.IsLocal || !file.HasData)
					{
						rVal = true; // Файл не загружен целиком
						continue;
					}
					// FilesLoaded counts only the files that are both present and whole.
					receipt.FilesLoaded++;
				}
			}
			return rVal;
		}

		/// <summary>
		/// Обновить БД о проверке вложений(и глобальная ошибка) в квитанциях
		/// </summary>
		static void UpdateMessageReceiptFiles(DbCaller dbCaller, Message message)
		{
			if (message.IsInbox) return;// Только для исходящих сообщений

			var fileUpd = false;
			foreach (var receipt in message.Receipts)
			{
				// Files are recorded only for receipts that already have a database id, because
				// SaveReceiptFile needs receipt.DbId.
				if (!receipt.IsNew && receipt.Files.Length >= 1)
				{
					foreach (var file in receipt.Files)
					{
						SaveReceiptFile(dbCaller, receipt, file);  // Файл известен - добавить запись о нем
						fileUpd = true; 
					}
				}
			}

            // tran_status_files_ind is bumped only when at least one file row was written.
            if (!fileUpd) return;

            // Обновить состояние обработки вложений в квитанциях
            {
                var sqlStr = "UPDATE tr_msg_out SET tran_status_files_ind = tran_status_files_ind+1 " +
                             "WHERE id = " + message.DbId;
                using var cmd = dbCaller.Command(sqlStr);
                cmd.ExecuteNonQuery();
            }
        }

		/// <summary>
		/// Сохранить информацию о файле в БД
		/// </summary>
		static void SaveReceiptFile(DbCaller dbCaller, Receipt receipt, Files file)
		{
			var sqlStr =
				"INSERT INTO tr_receipt_files (receipt_id, name_short, guid, name_full, is_local, " +
				"size, crc, encrypted, signed_guid) " +
				"VALUES (@receiptId, @nameShort, @guid, @nameFull, @isLocal, @size, @crc, @encrypted, @signedGuid) " +
				"ON CONFLICT (guid) DO UPDATE SET name_full = @updNameFull, is_local = @updIsLocal";
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("receiptId", receipt.DbId);
				cmd.Parameters.AddWithNullableValue("nameShort", file.Name);
				cmd.Parameters.AddWithNullableValue("guid", file.Id);
				cmd.Parameters.AddWithNullableValue("nameFull", file.NameFull);
				cmd.Parameters.AddWithNullableValue("isLocal", file.HasData);
				cmd.Parameters.AddWithNullableValue("size", file.Size);
				cmd.Parameters.AddWithNullableValue("crc", file.Crc);
				cmd.Parameters.AddWithNullableValue("encrypted", file.Encrypted);
				cmd.Parameters.AddWithNullableValue("signedGuid", file.GetSignedGuid(receipt.Files));
				cmd.Parameters.AddWithNullableValue("updNameFull", file.NameFull);
				cmd.Parameters.AddWithNullableValue("updIsLocal", file.HasData);
				cmd.ExecuteNonQuery();
			}

			// After saving, IsLocal mirrors HasData, which is what was stored in is_local.
			file.IsLocal = file.HasData; // Файл загружен ранее уже - обновляем запись
		}

		/// <summary>
		/// Сохранить квитанцию об обработке сообщения в БД
		/// </summary>
		static int SaveMessageReceipt(DbCaller dbCaller, Message message, bool isNewMessage)
		{
			var rVal = 0;
			if (message.IsInbox) return rVal;  // Только для исходящих сообщений

			// A full rewrite happens only when receipts exist and the message is new or its stored
			// receipt summary differs. Otherwise just the timestamps are touched.
			if (message.Receipts.Length != 0 // Присутствуют квитанции
			    && (isNewMessage || IsMessageReceiptChanged(dbCaller, message)))
			{
				// Сообщение новое или квитанции изменены 
				rVal = SaveMessageReceipts(dbCaller, message);
				// lastReceipt may be null, and then receipt_message is stored as NULL.
				var lastReceipt = message.GetLastReceipt();
				// Обновляем информацию в таблице сообщений
				var sqlStr = "UPDATE tr_msg_out SET request_receipt = @requestReceipt, reg_number = @regNumber, " +
				             "date_last_tr_status = now(), date_last_conn = now(), tran_status_ind = tran_status_ind+1, " +
				             "receipt_message = @receiptMessage, receipt_status = @receiptStatus, " +
				             "receipt_date = @receiptDate, receipt_count = @receiptCount, source = @source WHERE id = @msgId";
				using var cmd = dbCaller.Command(sqlStr);
				cmd.Parameters.AddWithNullableValue("requestReceipt", message.CheckReceipt);
				cmd.Parameters.AddWithNullableValue("regNumber", message.RegNumber);
				cmd.Parameters.AddWithNullableValue("receiptMessage", lastReceipt?.Message);
				cmd.Parameters.AddWithNullableValue("receiptStatus", message.Status);
				cmd.Parameters.AddWithNullableValue("receiptDate", message.UpdatedDate);
				cmd.Parameters.AddWithNullableValue("receiptCount", message.Receipts.Length);
				// The whole serialized message is stored in source, and readers rebuild messages
				// from it.
				cmd.Parameters.AddWithNullableValue("source", message.Serialize());
				cmd.Parameters.AddWithNullableValue("msgId", message.DbId);
				cmd.ExecuteNonQuery();
			}
			else
			{
				// Обновляем только время 
				var sqlStr = "UPDATE tr_msg_out SET request_receipt = @requestReceipt, date_last_conn = now() WHERE id = @msgId";
				using var cmd = dbCaller.Command(sqlStr);
				cmd.Parameters.AddWithNullableValue("requestReceipt", message.CheckReceipt);
				cmd.Parameters.AddWithNullableValue("msgId", message.DbId);
				cmd.ExecuteNonQuery();
			}

			return rVal;
		}

		/// <summary>
		/// Удаляет все файлы сообщения из БД
		/// </summary>
		static void DeleteMessageFiles(DbCaller dbCaller, long messageId, bool messageIn)
		{
			var table = MsgTabName(messageIn) + "_files";
			var sqlStr = "DELETE FROM " + table + " WHERE msg_id = @messageId";
			using var cmdDel = dbCaller.Command(sqlStr);
			cmdDel.Parameters.AddWithNullableValue("messageId", messageId);
			cmdDel.ExecuteNonQuery();
		}

		/// <summary>
		/// Сохраняет все файлы сообщения в БД
		/// </summary>
		static void SaveMessageFiles(DbCaller dbCaller, Message message)
		{
			// Сохраняем информацию о файлах, если есть сами файлы
			var sqlStr =
				"INSERT INTO " + MsgTabName(message.IsInbox) + "_files (msg_id, name_short, guid, name_full, is_local, " +
				"size, crc, encrypted, signed_guid) " +
				"VALUES (@msgId, @nameShort, @guid, @nameFull, @isLocal, @size, @crc, @encrypted, @signedGuid)";
			foreach (var file in message.Files)
			{   
				// Only files that have data get a row. Other files are skipped and are not counted
				// as saved.
				if (!file.HasData) continue;
				using var cmd = dbCaller.Command(sqlStr);
				cmd.Parameters.AddWithNullableValue("msgId", message.DbId);
				cmd.Parameters.AddWithNullableValue("nameShort", file.Name);
				cmd.Parameters.AddWithNullableValue("guid", file.Id);
				cmd.Parameters.AddWithNullableValue("nameFull", file.NameFull);
				cmd.Parameters.AddWithNullableValue("isLocal", file.IsLocal);
				cmd.Parameters.AddWithNullableValue("size", file.Size);
				cmd.Parameters.AddWithNullableValue("crc", file.Crc);
				cmd.Parameters.AddWithNullableValue("encrypted", file.Encrypted);
				cmd.Parameters.AddWithNullableValue("signedGuid", file.GetSignedGuid(message.Files));
				cmd.ExecuteNonQuery();
			}
		}

        /// <summary>
        /// Удалить запись(и) о сообщении(ях) из БД
        /// </summary>
        /// <param name="dbCaller"></param>
        /// <param name="m2d"></param>
        /// <param name="deleteFiles"></param>
        static void DeleteMessages(DbCaller dbCaller, Messages2Delete m2d, bool deleteFiles)
        {
            // Inbox and outbox are deleted independently. Both flags can be set at once.
            if (m2d.Inbox)
            {
                DeleteMessages(dbCaller, m2d, true, deleteFiles);
            }
            if (m2d.Outbox)
            {
                DeleteMessages(dbCaller, m2d, false, deleteFiles);
            }
        }

        /// <summary>
        /// Удаление сообщений
        /// </summary>
        /// <param name="dbCaller"></param>
        /// <param name="m2d"></param>
        /// <param name="isInbox"></param>
        /// <param name="deleteFiles"></param>
        static void DeleteMessages(DbCaller dbCaller, Messages2Delete m2d, bool isInbox, bool deleteFiles)
        {   
            AnLogger.Info($"Удаление {Utils.GetIoStrH(isInbox)} сообщений за {Utils.GetDatePeriodString(m2d.DateFrom, m2d.DateTo)}");
            // A missing bound is logged as an error event, yet the delete still runs with whatever
            // Date2UtcSqlStr yields for null.
            if (!m2d.DateFrom.HasValue || !m2d.DateTo.HasValue)
            {
                SaveEvent(dbCaller, m2d.NodeId, $"Неправильно задан временной диапазон {m2d}", EventType.Error, null, null, null);
            }

            // The range is half-open, [DateFrom, DateTo), on the UTC value of date_msg. The dates
            // are inlined as strings and nodeId is bound.
            var sqlFilter = $"FROM {MsgTabName(isInbox)} WHERE tr_node_id = @nodeId AND " +
                         $"date_msg >= '{SqlFilter.Date2UtcSqlStr(m2d.DateFrom)}' AND date_msg < '{SqlFilter.Date2UtcSqlStr(m2d.DateTo)}'";
            
            // Проверяем нужно ли создавать запросы на удаление файлов в порталном модуле
            if (deleteFiles)
            {
                // The guids are collected before the DELETE, because afterwards they can no longer
                // be read.
                var msgIds = new List<string>();
                using (var dbCmd = dbCaller.Command("SELECT guid "+ sqlFilter)) 
                {
                    dbCmd.Parameters.AddWithNullableValue("nodeId", m2d.NodeId);
                    using IDataReader reader = dbCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        msgIds.Add(reader.GetStringSafe(0));
                    }
                }

                // A file-deletion request is queued only when some messages match. Its MsgIds
                // field holds the guids joined by ";".
                if (msgIds.Count > 0)
                {
                    var request = new Request
                    {
                        State = RequestState.Pending,
                        Type = RequestType.DeleteMessagesFiles,
                        NodeId = m2d.NodeId,
                        Param = new Messages2Delete { Inbox = isInbox, Outbox = !isInbox, DeleteFiles = true, 
                                                      DeleteFromPortal = false, MsgIds = string.Join(";", msgIds) }
                    };
                    SaveRequest(dbCaller, request);
                }
            }

            // Удаляем записи о сообщениях из БД
            {
                using var cmd = dbCaller.Command("DELETE " + sqlFilter);
                cmd.Parameters.AddWithNullableValue("nodeId", m2d.NodeId);
                var count = cmd.ExecuteNonQuery();
                var msgInfo = $"Удалено {count}  {Utils.GetIoStrH(isInbox)} " + 
                                 $"сообщений за период {Utils.GetDatePeriodString(m2d.DateFrom, m2d.DateTo)}";
                AnLogger.Info(msgInfo);
                SaveEvent(dbCaller, m2d.NodeId, msgInfo, EventType.Info, null, null, null);
            }
        }

		/// <summary>
		/// Добавить запрос на удаление сообщений из БД
		/// </summary>
		static void DeleteMessages(DbCaller dbCaller, List<Message> messages, bool deleteFiles, 
			bool deleteFromPortal = false)
		{
			// The direction and node of the first message are used for the whole list. Mixed lists
			// are not split.
			if (messages.Count == 0) return;

			bool messageIn = messages[0].IsInbox;
			string nodeId = messages[0].NodeId;
			// The DbIds are integers joined for the IN clause. For example, 5, 7, 9 becomes "5, 7,
			// 9".
			var ids = string.Join(", ", messages.Select(message => { return message.DbId; }).ToList());

			// Удаляем информацию о сообщениях из БД
			{
				var sqlStr = "DELETE FROM " + MsgTabName(messageIn) + " WHERE id IN (" + ids + ")";
				using var cmd = dbCaller.Command(sqlStr);
				var count = cmd.ExecuteNonQuery();
				SaveEvent(dbCaller, nodeId, $"Удалено из БД {count} сообщений", EventType.Info, null, null, null);
			}

			// The rows are already gone here. The request below only asks for the files or the
			// portal copies to be removed.
			if (!deleteFiles && !deleteFromPortal)
			{
				return;
			}

			var messageIds = string.Join(";", messages.Select(message => { return message.Id; }).ToList());
			var request = new Request
			{
                State = RequestState.Pending,
                Type = RequestType.DeleteMessagesFiles,
                NodeId = nodeId,
                Param = new Messages2Delete { Inbox = messageIn, Outbox = !messageIn, 
					DeleteFiles = deleteFiles, DeleteFromPortal = deleteFromPortal, MsgIds = messageIds }
			};
            SaveRequest(dbCaller, request);
		}

		private static string MsgRequest2Tables(string condition)
		{
			// condition is placed in both SELECTs, so it must end with a space before UNION ALL.
			// Parameters are shared by both parts.
			return "SELECT id, tr_node_id, source FROM tr_msg_out WHERE " + condition + 
				   "UNION ALL SELECT id, tr_node_id, source FROM tr_msg_in WHERE " + condition;
		}

		private static void GetChildMessages(DbCaller dbCaller, Message parent, List<Message> msgs)
		{
			List<Message> childMsgs = new List<Message>();

			using var cmd = dbCaller.Command(MsgRequest2Tables("correlation_msg_guid = @parentGuid "));
			cmd.Parameters.AddWithNullableValue("parentGuid", parent.Id);
			{
				using IDataReader qRes = cmd.ExecuteReader();
				while (qRes.Read())
				{
					var message = GetMessageFromQres(qRes);
					// Messages already in msgs are skipped. This stops cycles and repeats during
					// the recursive walk.
					if (message != null && msgs.Find(m => m.Id.Equals(message.Id)) == null)
					{
						childMsgs.Add(message);
					}
				}
			}

			msgs.AddRange(childMsgs);

			// Recursion goes depth by depth. Each child is searched again for its own replies.
			foreach (var childMsg in childMsgs)
				GetChildMessages(dbCaller, childMsg, msgs);
		}

        /// <summary>
        /// Получить входящие/исходящие сообщения, участвующие в корреляции с заданным
        /// </summary>
        static List<Message> GetCorrelatedMessages(DbCaller dbCaller, Message message, bool getFilesInfo)
        {
            List<Message> msgs = new List<Message> { message };

            Message root = message;

            // The chain is followed upward. Each parent lives in the opposite-direction table.
            while (!string.IsNullOrEmpty(root.CorrelationId))
            {
                Message parent = GetMessage(dbCaller, root.CorrelationId, !root.IsInbox);
                if (parent == null)
                {
                    // A parent missing from the database is shown as a stub with only Id and Type,
                    // so the chain still reaches the root.
                    parent = new Message();
                    parent.Id = root.CorrelationId;
                    parent.Type = root.IsInbox ? MessageType.outbox.ToString() : MessageType.inbox.ToString();
                }

                msgs.Add(parent);
                root = parent;
            }

            // Descendants are collected from each message of the walk up: the given one, its parents and the topmost.
            foreach (var walked in msgs.ToArray())
                GetChildMessages(dbCaller, walked, msgs);

            if (getFilesInfo)
            {
				foreach (var msg in msgs)
				{
                    GetMessageFilesInfo(dbCaller, msg);	
				}
            }

            return msgs;
        }

		private static Message GetMessageFromQres(IDataRecord qres)
		{
			var id = qres.GetInt32(0);
			var source = qres.GetStringSafe(2);
			var msgVal = Message.Deserialize(source);

			if (msgVal != null)
			{
				msgVal.DbId = id;
				msgVal.NodeId = qres.GetStringSafe(1);
				return msgVal;
			} 
			
			AnLogger.Error(false, $"Ошибка чтения из БД сообщения id = '{id}', source = '{source}'");
			return null; 
		}

		/// <summary>
		/// Читает список сообщений. Если есть вложения, то читает их информацию
		/// </summary>
		/// <param name="dbCaller"></param>
		/// <param name="sqlFilter"></param>
		/// <param name="getFilesInfo"></param>
		/// <returns></returns>
		static List<Message> GetMessagesList(DbCaller dbCaller, MessagesSqlFilter sqlFilter, bool getFilesInfo)
		{
			var list = new List<Message>();

			// With no filter, or with any filter other than Out, the inbox table is read.
			var messageIn = (sqlFilter == null) || sqlFilter.IoTypeFilter != IoType.Out;
			var table = MsgTabName(messageIn);

			var cmdText = new StringBuilder("SELECT id, tr_node_id, source FROM " + table);

			if (sqlFilter != null)
			{
				// The filter's ToString output is appended directly, so it must start with its own
				// leading space or WHERE.
				cmdText.Append(sqlFilter);
			}

			// Читаем очередь сообщений
			using (var cmd = dbCaller.Command(cmdText.ToString()))
			using (var qRes = cmd.ExecuteReader())
			{
				while (qRes.Read())
				{
					var message = GetMessageFromQres(qRes);
					// Rows whose source cannot be deserialized are logged and left out of the
					// list.
					if (message != null)
					{
						list.Add(message);
					}
				}
			}

			if (!getFilesInfo)
			{
				return list;
			}

			// Дополняем информацией о файлах
			foreach (var message in list)
			{
				GetMessageFilesInfo(dbCaller, message);
			}

			return list;
		}

		/// <summary>
		/// Получить БД информацию о файлах сообщения
		/// </summary>
		static void GetMessageFilesInfo(DbCaller dbCaller, Message message)
		{
			// Messages with no attachments skip all file lookups, including receipt files.
			if (message.Files == null || message.Files.Length == 0)
			{
				return;
			}

			// Компонуем список файлов для поиска - свои файлы 
			string sqlStr =
				"SELECT id, name_full FROM " + MsgTabName(message.IsInbox) + "_files " +
				"WHERE msg_id = @obj_id AND guid=@guid";
			// One query runs per file. The return value counts the files found and verified.
			message.FilesLoaded = GetFilesInfo(dbCaller, message.Files, message.DbId, sqlStr);

			// Дополнительная информация для исходящих сообщений - квитанции 
			if (message.IsInbox) return;

			sqlStr = "SELECT id, name_full FROM tr_receipt_files WHERE receipt_id = @obj_id AND guid=@guid";
			foreach (var receipt in message.Receipts)
			{
				// Receipts not in the database get DbId -1, so their file lookups find nothing.
				receipt.DbId = GetReceiptDbId(dbCaller, receipt.Id);
				receipt.FilesLoaded = GetFilesInfo(dbCaller, receipt.Files, receipt.DbId, sqlStr);
			}
		}

		/// <summary>
		/// Получить информацию о загруженных файлах
		/// </summary>
		/// <param name="dbCaller"></param>
		/// <param name="files">Список файлов для проверки</param>
		/// <param name="objDbId">Идентификатор сообщения(квитанции), кому принадлежат файлы</param>
		/// <param name="sqlStr"></param>
		/// <returns></returns>
		static int GetFilesInfo(DbCaller dbCaller, Files[] files, long objDbId, string sqlStr)
		{
			var rVal = 0;
			for (var i = 0; i < files.Length; i++)
			{
				using var cmd = dbCaller.Command(sqlStr);
				cmd.Parameters.AddWithNullableValue("obj_id", objDbId);
				cmd.Parameters.AddWithNullableValue("guid", files[i].Id);
				using IDataReader reader = cmd.ExecuteReader();
				if (reader.Read())
				{
					files[i].DbId = reader.GetInt32(0);
					files[i].NameFull = reader.GetStringSafe(1);
					files[i].IsLocal = files[i].HasData = FileUtils.CheckFileSame(files[i]); // Проверем, что файл есть, целый и загружен
					rVal += 1;
				}
				else
				{
					files[i].DbId = -1; // Файла нет в списке
					files[i].IsLocal = files[i].HasData = false;
				}
			}
			return rVal;
		}

		/// <summary>
		/// Прочитать сообщение из очереди
		/// </summary>
		static Message GetMessage(DbCaller dbCaller, string messageGuid, bool messageInbox)
		{
			Message rVal = null;

			// Два варианта - либо сообщение типа Message, либо ReceiptMsg
			var sqlStr = "SELECT id, tr_node_id, source FROM " + MsgTabName(messageInbox) + " WHERE guid=@guid";
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("guid", messageGuid);
				using IDataReader qRes = cmd.ExecuteReader();
				if (qRes.Read())
				{
					// Same columns as the list reads: null (logged) when the source gives no message.
					rVal = GetMessageFromQres(qRes);
				}
			}
			return rVal;
		}

		/// <summary>
		/// Сохранить сообщение(без вложений) в БД
		/// </summary>
		static void SaveMessage(DbCaller dbCaller, Message message)
		{
			var messageIn = message.IsInbox;
			var table = MsgTabName(messageIn);
			// Компонуем текст запроса
			dbCaller.BeginTransaction("");
			string sqlStr;
			if (message.IsNew)
			{
				// The id comes from the sequence so that later statements in the same transaction
				// can use DbId.
				message.DbId = GetNextVal(dbCaller, table + "_id_seq");
				sqlStr = "INSERT INTO " + table +
				         " (guid, correlation_msg_id, correlation_msg_guid, tr_node_id, date_msg, " +
				         "subj, body, reg_number, task_name, source, id, tr_rule_id) " +
				         "VALUES (@guid, @correlationMessageId, @correlationMessageGuid, @trNodeId, @dateMsg, " +
				         "@subj, @body, @regNumber, @taskName, @source, @id, @trRuleId)";
			}
			else
			{
				// File rows are rebuilt whenever files are saved below, so a file saved before
				// gets no second row.
				if (message.FilesLoaded > 0)
				{
					DeleteMessageFiles(dbCaller, message.DbId, message.IsInbox);
				}
				sqlStr = "UPDATE " + table +
				         " SET " +
				         " guid = @guid," +
				         " correlation_msg_id = @correlationMessageId," +
				         " correlation_msg_guid = @correlationMessageGuid," +
				         " tr_node_id = @trNodeId," +
				         " date_msg = @dateMsg," +
				         " subj = @subj, " +
				         " body = @body, " +
				         " reg_number = @regNumber," +
				         " task_name = @taskName, " +
				         " source = @source, " +
				         " tr_rule_id = @trRuleId" + 
				         " WHERE id = @id"; 
			}

			// This is looked up before the write, so correlation_msg_id points at the
			// opposite-direction row if it already exists, or NULL if not.
			var trCorrelationMessageId = GetMessageCorrelationId(dbCaller, message);

			// Сохраняем информацию о сообщениин
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("guid", message.Id);
				cmd.Parameters.AddWithNullableValue("correlationMessageId", trCorrelationMessageId);
				cmd.Parameters.AddWithNullableValue("correlationMessageGuid", message.CorrelationId);
				cmd.Parameters.AddWithNullableValue("trNodeId", message.NodeId);
				cmd.Parameters.AddWithNullableValue("dateMsg", message.CreationDate);
				cmd.Parameters.AddWithNullableValue("subj", message.Title);
				cmd.Parameters.AddWithNullableValue("body", message.Text);
				cmd.Parameters.AddWithNullableValue("regNumber", message.RegNumber);
				cmd.Parameters.AddWithNullableValue("taskName", message.TaskName);
				cmd.Parameters.AddWithNullableValue("source", message.Serialize());
				cmd.Parameters.AddWithNullableValue("trRuleId", message.RuleId);
				cmd.Parameters.AddWithNullableValue("id", message.DbId);
				cmd.ExecuteNonQuery();
			}

            // Сохраняем информацию о файлах
            if (message.FilesLoaded > 0)
			{
				SaveMessageFiles(dbCaller, message);
			}

			// Если уже все загружено и сообщение принятое - отмечаем, что сообщение принято ПЕРЕДАЮЩЕЙ стороной
			if (message.IsInbox)
			{
				// recv_count is increased by 1 only when every attachment is loaded. Otherwise it
				// is increased by 0.
				var isLoaded = (message.Files.Length == message.FilesLoaded) ? 1 : 0;
				// Значение 'is_new' загружается при вызове 'SetMessageReceived' сразу после записи в БД
				sqlStr = "UPDATE " + table + " SET recv_count = recv_count+@rc_inc, is_new = @is_new WHERE id = @id";
				using var cmd = dbCaller.Command(sqlStr);
				cmd.Parameters.AddWithNullableValue("rc_inc", isLoaded);
				cmd.Parameters.AddWithNullableValue("is_new", message.IsNewFlag);
				cmd.Parameters.AddWithNullableValue("id", message.DbId);
				cmd.ExecuteNonQuery();
			}

			// Если исходящее письмо - обновляем локальный идентификатор
			if (!messageIn)
			{
				sqlStr = "UPDATE " + table + " SET local_guid = @local_guid WHERE id = @id";
				using var cmd = dbCaller.Command(sqlStr);
				cmd.Parameters.AddWithNullableValue("local_guid", message.LocalGuid);
				cmd.Parameters.AddWithNullableValue("id", message.DbId);
				cmd.ExecuteNonQuery();
				// message.IsNew is passed as isNewMessage, which forces a full receipt write for a
				// new outgoing message.
				SaveMessageReceipt(dbCaller, message, message.IsNew); // Сохраняем квитанции
			}

            if (message.RequestId.HasValue)
            {
                sqlStr = "UPDATE tr_requests SET tr_msg_id = @msgId, tr_msg_guid = @msgGuid WHERE id = @id";
                using var cmd = dbCaller.Command(sqlStr);
                cmd.Parameters.AddWithNullableValue("msgId", message.DbId);
                cmd.Parameters.AddWithNullableValue("msgGuid", message.Id);
                cmd.Parameters.AddWithNullableValue("id", message.RequestId);
                cmd.ExecuteNonQuery();
            }

			// Обновляем идентификатор корреляции сообщений
			{ 
				// Rows in the opposite table that name this message as correlation parent are
				// linked back to its DbId. This covers replies saved before it.
				if (!string.IsNullOrWhiteSpace(message.Id))
				{
					sqlStr = "UPDATE " + MsgTabName(!messageIn) + 
						     " SET correlation_msg_id = @id WHERE correlation_msg_guid = @guid"; 
					using var cmd = dbCaller.Command(sqlStr);
					cmd.Parameters.AddWithNullableValue("id", message.DbId);
					cmd.Parameters.AddWithNullableValue("guid", message.Id);
					cmd.ExecuteNonQuery();
				}
			}

			if (message.RuleId != null)
			{
				// RuleId is a number, so it is inlined into the SQL.
				sqlStr = $"UPDATE tr_rules SET last_act_time = now() WHERE id = {message.RuleId}"; 
				using var cmd = dbCaller.Command(sqlStr);
				cmd.ExecuteNonQuery();
			}

			dbCaller.CommitTransaction("");
        }

		private static int? GetMessageCorrelationId(DbCaller dbCaller, Message message)
		{
			if (string.IsNullOrEmpty(message.CorrelationId))
			{
				return null;
			}

			// Пробуем найти связанное сообщение среди входящх сообщений
			var trCorrelationMessageId = GetMessageDbId(dbCaller, message.CorrelationId, !message.IsInbox);

			if (trCorrelationMessageId != -1)
			{
				return trCorrelationMessageId;
			}

			return null;
		}

		/// <summary>
		/// Отменить все выполняющиеся/ожидающие задания по обновлению конфигурации узлов
		/// </summary>
		static void CancelUpdateNodeRequestst(DbCaller dbCaller)
		{
			// Update tasks that are waiting or running are moved to Stopped. Tasks in other states
			// are left as they are.
			var sqlStr = $"UPDATE tr_requests SET state = {(int)RequestState.Stopped}, date_upd = now()" +
				         $" WHERE state IN ({(int)RequestState.Pending},{(int)RequestState.Processing})" +
				         $" AND tr_type = {(int)RequestType.UpdatePortalConfig}";
			using var cmd = dbCaller.Command(sqlStr);
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Сменить состояние выполнения запроса
		/// </summary>
		static bool UpdateRequestState(DbCaller dbCaller, Request request, RequestState newState)
		{
			var rowCount = 0;
			var sqlStr = "UPDATE tr_requests SET " +
						 " state = @newState, date_upd = now() " +
						 " WHERE id = @id AND state = @state"; 
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("newState", (int)newState);
				cmd.Parameters.AddWithNullableValue("state", (int)request.State);
				cmd.Parameters.AddWithNullableValue("id", request.DbId);
				rowCount = cmd.ExecuteNonQuery();
			}

			return rowCount == 1;
		}

		/// <summary>
		/// Сохранить задание в БД
		/// </summary>
		/// <param name="dbCaller"></param>
		/// <param name="request"></param>
		/// <returns></returns>
		static long SaveRequest(DbCaller dbCaller, Request request)
		{
			var eventTextPart = request.IsNew ? "добавлено" : "обновлено";
			// When called inside an outer transaction, for example from SaveMessage or
			// SavePortalConfig, no transaction of its own is opened or committed.
			var callerInTransaction = dbCaller.InTransaction();
			if (!callerInTransaction)
			{
				dbCaller.BeginTransaction("");
			}

			string sqlStr;
			if (!request.IsNew)
			{
				sqlStr = "UPDATE tr_requests SET " +
						 " tr_node_id = @trNodeId, tr_type = @trType, state = @state, date_upd = now(), " +
						 " error_desc = @errorDesc, t_params = @tParams WHERE id = @id";
			}
			else
			{
				// The new id is taken from the sequence before the INSERT, so the task's event
				// below can reference it.
				request.DbId = GetNextVal(dbCaller, "tr_requests_id_seq"); 
				sqlStr = "INSERT INTO tr_requests (tr_node_id, tr_type, state, date_create, date_upd, " +
						 "error_desc, t_params, id) " +
						 "VALUES (@trNodeId, @trType, @state, now(), now(), @errorDesc, @tParams, @id)";
			}
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("trNodeId", request.NodeId);
				cmd.Parameters.AddWithNullableValue("trType", (int)request.Type);
				cmd.Parameters.AddWithNullableValue("state", (int)request.State);
				cmd.Parameters.AddWithNullableValue("errorDesc", request.ErrorDesc);
				cmd.Parameters.AddWithNullableValue("tParams", request.GetTrParamsStr());
				cmd.Parameters.AddWithNullableValue("id", request.DbId); // ЗАмена RETURNING id
				cmd.ExecuteNonQuery();
			}

			// Each insert or update of a task also writes an Info event linked to the task.
			SaveEvent(dbCaller, request.NodeId, $"{eventTextPart} {request}", EventType.Info, request.GetMsgGuid(), null, request.DbId);

			if (!callerInTransaction)
			{
				dbCaller.CommitTransaction("");
			}

			return request.DbId; 
		}

		/// <summary>
		/// Sменить состояние выполнения запроса
		/// </summary>
		static bool RequestStateChange(DbCaller dbCaller, long requestId, RequestState oldState, RequestState newState)
		{
			var sqlStr = "UPDATE tr_requests SET " +
						 "state = @newState, date_upd = now() " +
						 "WHERE id = @id AND state = @oldState";
			using var cmd = dbCaller.Command(sqlStr);
			cmd.Parameters.AddWithNullableValue("newState", (int)newState);
			cmd.Parameters.AddWithNullableValue("oldState", (int)oldState);
			cmd.Parameters.AddWithNullableValue("id", requestId);
			// False means the state had already moved on, so the caller falls back to reading the
			// current state.
			return cmd.ExecuteNonQuery() > 0;
		}

		/// <summary>
		/// Остановить выполнение запроса
		/// </summary>
		static RequestState RequestStop(DbCaller dbCaller, Request request, out string errorDesc)
		{
			errorDesc = "";
			if (!request.CanBeStopped)
			{
				errorDesc = request.CantBeStoppedMessage;
				return RequestState.Error;
			}
			// A pending task is stopped at once. A running one only moves to Stopping, and its
			// worker has to finish the stop.
			if (RequestState.Pending.Equals(request.State)
				&& RequestStateChange(dbCaller, request.DbId, request.State, RequestState.Stopped))
			{
				SaveEvent(dbCaller, request.NodeId, $"задание {request.StateStr} пользователем: {request}",
					EventType.Info, request.GetMsgGuid(), null, request.DbId);
				return RequestState.Stopped;
			} 
			if (RequestStateChange(dbCaller, request.DbId, RequestState.Processing, RequestState.Stopping))
			{
				SaveEvent(dbCaller, request.NodeId, $"задание {request.StateStr} пользователем: {request}",
					EventType.Info, request.GetMsgGuid(), null, request.DbId);
				return RequestState.Stopping; 
			}
			// Нарушение синхронизации - сообщаем состояние задания и уходим 
			var curState = GetRequest(dbCaller, request.DbId);
			errorDesc = curState.CantBeStoppedMessage;
			return RequestState.Error;
		}

		/// <summary>
		/// Запустить выполнение запроса
		/// </summary>
		static RequestState RequestStart(DbCaller dbCaller, Request request, out string errorDesc)
		{
			errorDesc = "";
			if (!request.CanBeStarted)
			{
				var curState = GetRequest(dbCaller, request.DbId);
				errorDesc = curState.CantBeStartedMessage;
				return RequestState.Error;
			}
			
			// The switch to Pending happens only if the state is still the one the caller saw.
			if (RequestStateChange(dbCaller, request.DbId, request.State, RequestState.Pending))
			{
				SaveEvent(dbCaller, request.NodeId, $"задание запущено повторно пользователем: {request}",
					EventType.Info, request.GetMsgGuid(), null, request.DbId);
				return RequestState.Pending;
			}
			// Нарушение синхронизации - сообщаем состояние задания и уходим 
			var curState2 = GetRequest(dbCaller, request.DbId);
			errorDesc = curState2.CantBeStartedMessage;
			return RequestState.Error;
		}


		/// <summary>
		/// Сменить состояние выполнения запроса
		/// </summary>
		static void SetRequestState(DbCaller dbCaller, long requestId, RequestState newState, string errorDesc = null)
		{
			var sqlStr = "UPDATE tr_requests SET " +
						 " state = @newState, error_desc = @errorDesc, date_upd = now() " +
						 " WHERE id = @id";
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("newState", (int)newState);
				cmd.Parameters.AddWithNullableValue("errorDesc", errorDesc);
				cmd.Parameters.AddWithNullableValue("id", requestId);
				cmd.ExecuteNonQuery();
			}

			// The task is re-read only to build the event text. If the task is missing, no event
			// is written.
			var request = GetRequest(dbCaller, requestId);
			if (request == null) return;

			// Для удобства обработки на вызывающей стороне записываем новое состояние и описание ошибки в объект
			request.State = newState;
			request.ErrorDesc = errorDesc;

			// The Error state is logged as an Error event. Every other state is logged as Info.
			var evtType = RequestState.Error.Equals(newState) ? EventType.Error : EventType.Info;
			SaveEvent(dbCaller, request.NodeId, $"задание {request.StateStr}: {request}", 
						evtType, request.GetMsgGuid(), null, request.DbId);
		}

		/// <summary>
		/// Получить задания
		/// </summary>
		static List<Request> GetRequests(DbCaller dbCaller, string conditon)
		{
			List<Request> requestsList = new List<Request>();

			// The condition is appended after a newline, so it must begin with WHERE or ORDER BY.
			var sqlStr = new StringBuilder("SELECT id, tr_node_id, tr_type, state, tr_msg_guid, error_desc, t_params," +
												" date_create, date_upd FROM tr_requests\n");

			if (!string.IsNullOrEmpty(conditon))
			{
				sqlStr.Append(conditon);
			}

			using (var cmd = dbCaller.Command(sqlStr.ToString()))
			using (IDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					var request = new Request
					{
						DbId = reader.GetInt32(0),
						NodeId = reader.GetStringSafe(1),
						Type = ((RequestType)reader.GetInt16(2)),
						State = (RequestState)reader.GetInt16(3),
						MsgGuid = reader.GetStringSafe(4),
						ErrorDesc = reader.GetStringSafe(5),
						DateCreate = reader.GetDateTime(7),
						DateUpd = reader.GetDateTime(8)
					};
					request.SetParam(reader.GetStringSafe(6));
					requestsList.Add(request);
				}
			}
			return requestsList;
		}

		/// <summary>
		/// Получить заданий по состолнию и идентификатору конфигурации узла
		/// </summary>
		static List<Request> GetRequests(DbCaller dbCaller, RequestState state, string nodeId)
        {
            // Reading tasks by state marks the live timestamp first, so every call here updates
            // live_ts.
            SaveLiveTs(dbCaller); // Вызов со стороны портального модуля - отметить обращение

			var condition = new StringBuilder();

			if (state != RequestState.All)
			{
				condition.Append("state=" + (int)state);
			}

			if (!string.IsNullOrEmpty(nodeId))
			{
				if (condition.Length > 0)
				{
					condition.Append(" AND ");
				}
				// The node id is inlined with its single quotes doubled. For example, a'b becomes
				// 'a''b'.
				condition.Append("tr_node_id = '" + nodeId.Replace("'", "''") + "'");
			}

			if (condition.Length > 0) // Присутствуют критерии - дополняем запрос
			{
				condition.Insert(0, "WHERE ");
			}

			// Tasks are always returned in id order, which is creation order.
			condition.Append(" ORDER BY id");
			return GetRequests(dbCaller, condition.ToString());
		}

		/// <summary>
		/// Получить информацию о заданиях по фильтру
		/// </summary>
		static List<Request> GetRequests(DbCaller dbCaller, RequestSqlFilter sqlFilter, bool serviceCall = false)
		{
            if (serviceCall) // Вызов со стороны порталього модуля - отметить обращение
            {
                SaveLiveTs(dbCaller);
            }
			return GetRequests(dbCaller, sqlFilter != null ? sqlFilter.ToString() : null);
		}

		/// <summary>
		/// Получить задание по идентификатору 
		/// </summary>
		static Request GetRequest(DbCaller dbCaller, long requestId)
		{
			var requests = GetRequests(dbCaller, $"WHERE id = {requestId}");
			// Zero rows, and more than one, both give null.
			if (requests.Count != 1) return null;
			return requests[0];
		}

		/// <summary>
		/// Сохранить информацию о событии в БД
		/// </summary>
		static void SaveEvent(DbCaller dbCaller, string nodeId, string text, EventType evtType, 
								string msgGuid, long? trRuleId, long? trTaskId)
		{
			var sqlStr = "INSERT INTO tr_events (tr_node_id, category, evt_msg, msg_guid, tr_rule_id, tr_request_id) " +
					     "VALUES (@trNodeId, @evtType, @evtMsg, @msgGuid, @trRuleId, @trTaskId)";

			using var cmd = dbCaller.Command(sqlStr);
			cmd.Parameters.AddWithNullableValue("trNodeId", nodeId);
			cmd.Parameters.AddWithNullableValue("evtType", (int)evtType);
			cmd.Parameters.AddWithNullableValue("evtMsg", text);
			cmd.Parameters.AddWithNullableValue("msgGuid", msgGuid);
			// An id of 0 is stored as NULL, so no zero foreign key is written.
			cmd.Parameters.AddWithNullableValue("trRuleId", Utils.GetNullIfZero(trRuleId));
			cmd.Parameters.AddWithNullableValue("trTaskId", Utils.GetNullIfZero(trTaskId));
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Получить список событий 
		/// </summary>
		static List<AgentEvent> GetEventsList(DbCaller dbCaller, EventsSqlFilter sqlFilter)
		{
			var list = new List<AgentEvent>();
    
			var cmdText = new StringBuilder("SELECT id, tr_node_id, category, evt_time, evt_msg, msg_guid, tr_rule_id, tr_request_id FROM tr_events");
			if (sqlFilter != null)
			{
				cmdText.Append(sqlFilter);
			}

			// Читаем список событий
			using (var cmd = dbCaller.Command(cmdText.ToString()))
			using (var qRes = cmd.ExecuteReader())
			{
				while (qRes.Read())
				{
					var record = new AgentEvent
					{
						DbId = qRes.GetInt32(0), 
						NodeId = qRes.GetStringSafe(1), 
						Type = ((EventType)qRes.GetInt16(2)), 
						Date = qRes.GetDateTime(3), 
						Info = qRes.GetStringSafe(4), 
						MessageGuid = qRes.GetStringSafe(5), 
						RuleId = qRes.GetInt32Safe(6), 
						RequestId = qRes.GetInt32Safe(7)
					};
					list.Add(record);
				}
			}
			return list;
		}

		/// <summary>
		/// Сохранить информацию о событиях по входящим сообщениям
		/// </summary>
		static void SaveMsgRuleEvent(DbCaller dbCaller, long messageId, long trRuleId)
		{
			var sqlStr = "INSERT INTO s_tr_msg_in_rules (msg_in_id, tr_rule_id) VALUES (@messageId, @trRuleId) " +
						 "ON CONFLICT (msg_in_id, tr_rule_id) DO UPDATE SET is_new = true, cr_date = now()";

			using var cmd = dbCaller.Command(sqlStr);
			cmd.Parameters.AddWithNullableValue("messageId", messageId);
			cmd.Parameters.AddWithNullableValue("trRuleId", trRuleId);
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Преобразование правил сообщений
		/// </summary>
		/// <param name="dbCaller"></param>
		/// <returns></returns>
		static int UpgradeMsgRules(DbCaller dbCaller)
		{
			var rulesList = new List<MessageRule>();

			var sqlStr = "SELECT tr_rules.id, tr_rules.filter_param, tr_rules.action_param, tr_filters.param, tr_rules.action FROM tr_rules " +
				"LEFT JOIN tr_filters ON tr_rules.tr_filter_id = tr_filters.id";

			using (var cmd = dbCaller.Command(sqlStr))
			using (IDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					var needUpg = false;
					var messageRule = new MessageRule
					{
						DbId = reader.GetInt32(0),
						Filters = XmlSerializible<MsgFiltersList>.Deserialize(reader.GetStringSafe(1)),
						Actions = XmlSerializible<MsgActionsList>.Deserialize(reader.GetStringSafe(2))
					};
					// Подлежат преобразованию только те строки, в которых фильтры и/или действия отсутствуют 
					if (messageRule.Filters == null)
					{
						messageRule.Filters = new MsgFiltersList();
						// The old filter becomes a task-name filter. A rule with no joined
						// tr_filters row gets an empty name.
						messageRule.Filters.List.Add(new MsgFilter(FilterKey.Taskname, reader.GetStringSafe(3)));
						needUpg = true;
					}
					if (messageRule.Actions == null)
					{
						messageRule.Actions = new MsgActionsList();
						// The legacy action code and the raw action_param text become a single
						// action.
						messageRule.Actions.List.Add(new MsgAction((ActionKey)reader.GetInt16(4), reader.GetStringSafe(2)));
						needUpg = true;
					}
					if (needUpg)
					{
						rulesList.Add(messageRule);
					}
				}
			}

			// Returns how many rules were rewritten, 0 when none needed it.
			if (rulesList.Count < 1)
				return rulesList.Count;

			// Обновляем состояние записей, нуждающихся в обновлении в БД
			sqlStr = "UPDATE tr_rules SET filter_param = @filter_param, action_param = @action_param WHERE id = @id";
			foreach (var messageRule in rulesList)
			{
				using var cmd = dbCaller.Command(sqlStr);
				cmd.Parameters.AddWithNullableValue("filter_param", messageRule.Filters.Serialize());
				cmd.Parameters.AddWithNullableValue("action_param", messageRule.Actions.Serialize());
				cmd.Parameters.AddWithNullableValue("id", messageRule.DbId);
				cmd.ExecuteNonQuery();
			}

			return rulesList.Count;
		}

		/// <summary>
		/// Получить информацию о правилах фильтрации/действиях по сообщениям из БД
		/// </summary>
		static List<MessageRule> GetMsgRules(DbCaller dbCaller, string nodeId, bool? activeFilter = null)
		{
			var messageRulesList = new List<MessageRule>();

			var sqlCommand = new StringBuilder();
			sqlCommand.Append("SELECT id, io_type, name, filter_param, action_param, pr, rc_shared, active FROM tr_rules WHERE tr_node_id = @nodeId");
			if (activeFilter != null)
			{
				sqlCommand.Append(" AND active = @active");
			}
			// Rules come back in ascending pr order.
			sqlCommand.Append(" ORDER BY pr");

			using (var cmd = dbCaller.Command(sqlCommand.ToString()))
			{
				cmd.Parameters.AddWithNullableValue("nodeId", nodeId);
				if (activeFilter != null)
				{
					// With activeFilter null, no condition is added, so active and inactive rules
					// are both returned.
					cmd.Parameters.AddWithNullableValue("active", activeFilter);
				}
				using (IDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var messageRule = new MessageRule
						{
							DbId = reader.GetInt32(0),
							NodeId = nodeId,
							IoType = ((RuleIoType)reader.GetInt16(1)),
							Name = reader.GetStringSafe(2),
							Filters = XmlSerializible<MsgFiltersList>.Deserialize(reader.GetStringSafe(3)),
							Actions = XmlSerializible<MsgActionsList>.Deserialize(reader.GetStringSafe(4)),
							Priority = reader.GetInt16(5),
							RcShared = reader.GetBoolean(6),
							IsActive = reader.GetBoolean(7)
						};
						messageRulesList.Add(messageRule);
					}
				}
			}
			return messageRulesList;
		}

		/// <summary>
		/// Сохранить информацию о правиле фильтрации/действиях по сообщениям в БД
		/// </summary>
		static void SaveMsgRule(DbCaller dbCaller, MessageRule messageRule)
		{
			string sqlStr;
			if (messageRule.IsNew)
			{
				messageRule.DbId = GetNextVal(dbCaller, "tr_rules_id_seq");
				sqlStr = "INSERT INTO tr_rules (tr_node_id, name, io_type, filter_param, action_param, pr, rc_shared, active," +
						 " id) VALUES (@tr_node_id, @name, @io_type, @filter_param, @action_param, @pr, @rc_shared, @active, @id)"; 
			}
			else
			{
				sqlStr = "UPDATE tr_rules SET " +
						 " tr_node_id = @tr_node_id, name = @name, io_type = @io_type, filter_param = @filter_param, action_param = @action_param, " +
						 " pr = @pr, rc_shared = @rc_shared, active = @active WHERE id = @id";
			}

			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("tr_node_id", messageRule.NodeId);
				cmd.Parameters.AddWithNullableValue("name", messageRule.Name);
				cmd.Parameters.AddWithNullableValue("io_type", (int)messageRule.IoType);
				cmd.Parameters.AddWithNullableValue("filter_param", messageRule.Filters.Serialize());
				cmd.Parameters.AddWithNullableValue("action_param", messageRule.Actions.Serialize());
				cmd.Parameters.AddWithNullableValue("pr", messageRule.Priority);
				cmd.Parameters.AddWithNullableValue("rc_shared", messageRule.RcShared);
				cmd.Parameters.AddWithNullableValue("active", messageRule.IsActive);
				cmd.Parameters.AddWithNullableValue("id", messageRule.DbId);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Удалить информацию о правиле фильтрации/действиях по сообщениям из БД
		/// </summary>
		static void DeleteMsgRule(DbCaller dbCaller, MessageRule messageRule)
		{
			var sqlStr = "DELETE FROM tr_rules WHERE id = @Id";

			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("Id", messageRule.DbId);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Сохранить правило фильтрации входящих сообщений, по которым будет сделан запрос писем
		/// </summary>
		static void SaveCheckupFilter(DbCaller dbCaller, CheckupFilter filter)
		{
			var sqlStr = "INSERT INTO tr_checkup (tr_node_id, filter, active, name) " +
					 "VALUES (@trNodeId, @sqlFilter, @active, @name)";

			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("trNodeId", filter.NodeId);
				cmd.Parameters.AddWithNullableValue("sqlFilter", filter.Serialize());
				cmd.Parameters.AddWithNullableValue("active", filter.IsActive);
				cmd.Parameters.AddWithNullableValue("name", filter.Name);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Получить список правил фильтрации входящих сообщений, по которым будет сделан запрос писем
		/// </summary>
		static List<CheckupFilter> GetCheckupFilters(DbCaller dbCaller)
		{
			List<CheckupFilter> filtersList = new List<CheckupFilter>();
			// Error events are saved once the reader is closed: the connection runs one command at a time.
			var errEvents = new List<KeyValuePair<string, string>>();

			// Only active filters are read.
			var sqlStr = "SELECT id, tr_node_id, filter, active FROM tr_checkup WHERE active = true";
			using (var cmd = dbCaller.Command(sqlStr))
			using (IDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					var trNodeId = reader.GetStringSafe(1);
					// Пропускаем записи без узла
					if (string.IsNullOrEmpty(trNodeId))
					{
						// Rows with no node are skipped without an event.
						continue;
					}

					// Преобразовываем из строки формата SqlFilter в логическую переменную и запоминаем
					var s = reader.GetStringSafe(2);
					var filter = XmlSerializible<CheckupFilter>.Deserialize(s);
					Result result = null;
					// An invalid or unreadable filter is logged, recorded as an error event for
					// its node, and left out of the list.
					if (filter == null || !filter.IsValid(out result))
					{
						var errDesc = $"Неверный формат фильтра запроса сообщений [id={reader.GetInt32(0)}], " +
								$"фильтр: '{s}', ({result})";
						AnLogger.Error(false, errDesc);
						errEvents.Add(new KeyValuePair<string, string>(trNodeId, errDesc));
						continue; 
					} 
					
					filter.Id = reader.GetInt32(0);
					filter.NodeId = trNodeId;
					filter.IsActive = reader.GetBoolean(3);
					filtersList.Add(filter);
				}
			}
			foreach (var errEvent in errEvents)
				SaveEvent(dbCaller, errEvent.Key, errEvent.Value, EventType.Error, null, null, null);
			return filtersList;
		}

		/// <summary>
		/// Получить информацию о портальном узле из записи
		/// </summary>
		static PortalConfig ReadPortalConfig(DbCaller dbCaller, string nodeId)
		{
			var nodes = GetNodesList(dbCaller, nodeId);
			// Returns null unless exactly one node matches.
			if (nodes.Count != 1) return null;
			return nodes[0];
		}

		/// <summary>
		/// Поиск конфигурации по логину юзера
		/// </summary>
		static PortalConfig FindPortalConfigByUsername(DbCaller dbCaller, string checkLogin)
		{
			List<PortalConfig> nodes = GetNodesList(dbCaller);
			// The login is compared ignoring case. checkLogin must not be null.
			return nodes.Find(n => checkLogin.Equals(n.Username, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Получить информацию об узлах системы «Электронная почта»
		/// </summary>
		static List<PortalConfig> GetNodesList(DbCaller dbCaller, string nodeId = null)
		{
			List<PortalConfig> nodes = new List<PortalConfig>();

			// The node settings come from the serialized node_val. The columns then override its
			// id, flags, time and quota check.
			var sqlStr = "SELECT node_val, id, receive_active, send_active, last_recv_time, quota_check FROM tr_nodes" +
						 (nodeId != null ? " WHERE id=@nodeId" : "");

			using (var cmd = dbCaller.Command(sqlStr))
			{
				if (nodeId != null)
				{
					cmd.Parameters.AddWithNullableValue("nodeId", nodeId);
				}
				using (IDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var node = XmlSerializible<PortalConfig>.Deserialize(reader.GetStringSafe(0));
						if (node != null)
						{
							// A row whose node_val cannot be deserialized is left out of the list.
							node.NodeId = reader.GetString(1); 
							node.ReceiveActive = reader.GetBoolean(2);
							node.SendActive = reader.GetBoolean(3);
							// A NULL last_recv_time falls back to
							// PortalConfig.DefaultLastRecvTime.
							node.LastRecvTime = reader.GetDateTimeSafe(4) ?? PortalConfig.DefaultLastRecvTime;
							node.QuotaCheck = reader.GetBoolean(5);
							nodes.Add(node);
						}
					}
				}
			}

			return nodes;
		}

		/// <summary>
		/// Удалить информацию о подключении с порталу/ядру агентства из БД
		/// </summary>
		static void DeletePortalConfig(DbCaller dbCaller, string nodeId)
		{
			dbCaller.BeginTransaction("");
			var sqlStr = "DELETE FROM tr_nodes WHERE id = @NodeId";
			bool deleted;
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("NodeId", nodeId);
				deleted = 0 < cmd.ExecuteNonQuery();
			}

			// A Pending UpdatePortalConfig task is queued only if a row was actually deleted. The
			// task commits together with the delete.
			if (deleted)
			{
				var request = new Request
				{
					State = RequestState.Pending,
					Type = RequestType.UpdatePortalConfig,
					NodeId = nodeId,
				}; 
				SaveRequest(dbCaller, request);
			}
			dbCaller.CommitTransaction("");
		}

		private static string GetParameter(DbCaller dbCaller, string paramName)
		{
			var sqlStr = "SELECT param_value FROM tr_params WHERE param_key=@paramName";
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("paramName", paramName);
				using IDataReader reader = cmd.ExecuteReader();
				if (reader.Read())
				{
					return reader.GetStringSafe(0);
				}
			}
			// Null means the key is absent. A NULL value gives "".
			return null;
		}

		/// <summary>
		/// Сохранить параметр
		/// </summary>
		/// <param name="dbCaller"></param>
		/// <param name="pName"></param>
		/// <param name="pValue"></param>
		private static void SaveParameter(DbCaller dbCaller, string pName, string pValue)
		{
			// Пробуем вставить, если нет, то обновляем.
			var sqlStr = "INSERT INTO tr_params (param_key, param_value) VALUES (@pName, @pValue) " +
						 "ON CONFLICT (param_key) DO UPDATE SET param_value = @pValue";
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("pName", pName);
				cmd.Parameters.AddWithNullableValue("pValue", pValue);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Сохранить время вызова GetMessagesList от модуля приема данных
		/// </summary>
		static void SaveLastRecvTime(DbCaller dbCaller, PortalConfig portalConfig)
		{
			var sqlStr = "UPDATE tr_nodes SET last_recv_time = @LastRecvTime WHERE id = @NodeId";
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("LastRecvTime", portalConfig.LastRecvTime);
				cmd.Parameters.AddWithNullableValue("NodeId", portalConfig.NodeId);
				cmd.ExecuteNonQuery();
			}
		}

        /// <summary>
        /// Сохранить время последнего обращения
        /// </summary>
        static void SaveLiveTs(DbCaller dbCaller)
        {
            // This has no WHERE clause, so every node row gets the same live_ts.
            var sqlStr = "UPDATE tr_nodes SET live_ts = now()";
            using (var cmd = dbCaller.Command(sqlStr))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Получить время последнего обращения
        /// </summary>
        static DateTime GetLiveTs(DbCaller dbCaller)
        {
            // max over all nodes. NULL or no rows gives DateTime.MinValue.
            var sqlStr = "SELECT max(live_ts) FROM tr_nodes";
            using (var cmd = dbCaller.Command(sqlStr))
			using (IDataReader reader = cmd.ExecuteReader())
			{
				if (reader.Read())
				{
					return reader.GetDateTimeSafe(0) ?? DateTime.MinValue;
				}
			}
            return DateTime.MinValue;
        }

		/// <summary>
		/// Проверить, что конфигурацию подключения можно сохранить
		/// (отсутствуют запись с таким же node_id или биллинговым кодом + типом приложения)
		/// </summary>
		/// <param name="dbCaller"></param>
		/// <param name="portalConfig"></param>
		/// <returns></returns>
		static Result CheckNodeCanBeSaved(DbCaller dbCaller, PortalConfig portalConfig)
		{
			var result = new Result();
			var nodeByName = ReadPortalConfig(dbCaller, portalConfig.NodeId); // Поиск записи с таким же ключом
			var nodeByLogin = FindPortalConfigByUsername(dbCaller, portalConfig.Username); // Поиск записи с таким логином

			if (portalConfig.IsNew)
			{
				if (nodeByName != null) // Запись с таким ключом(именем конфигурации) имеется
				{
					result.Set(ErrorCode.User, $"Конфигурация с таким названием уже существует {nodeByName}");
				}
				else if (nodeByLogin != null && nodeByLogin.IsMain == portalConfig.IsMain) // Запись с таким реквизитом имеется
				{
					result.Set(ErrorCode.User, $"Конфигурация с таким логином уже существует {nodeByLogin}");
				}
			} 
			else if (nodeByLogin != null 
					&& nodeByLogin.IsMain == portalConfig.IsMain 
					&& !nodeByLogin.NodeId.Equals(portalConfig.NodeId))
			{
				result.Set(ErrorCode.User, $"Конфигурация с таким логином уже существует {nodeByLogin}");
			}
			return result;
		}

		/// <summary>
		/// Сохранить конфигурацию подключения к порталу/ядру агентства в БД
		/// </summary>
		static void SavePortalConfig(DbCaller dbCaller, PortalConfig portalConfig)
		{
			var sqlStr = portalConfig.IsNew 
				? "INSERT INTO tr_nodes (id, node_val, receive_active, send_active, quota_check) " +
				  "VALUES (@NodeId, @NodeVal, @ReceiveActive, @SendActive, @QuotaCheck)"
				: "UPDATE tr_nodes SET node_val = @NodeVal, receive_active = @ReceiveActive, send_active = @SendActive, " +
				  "quota_check = @QuotaCheck WHERE id = @NodeId";

			// The node write and its UpdatePortalConfig task commit together.
			dbCaller.BeginTransaction("");
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("NodeVal", portalConfig.Serialize());
				cmd.Parameters.AddWithNullableValue("ReceiveActive", portalConfig.ReceiveActive);
				cmd.Parameters.AddWithNullableValue("SendActive", portalConfig.SendActive);
				cmd.Parameters.AddWithNullableValue("QuotaCheck", portalConfig.QuotaCheck);
				cmd.Parameters.AddWithNullableValue("NodeId", portalConfig.NodeId);
				cmd.ExecuteNonQuery();
			}
			var request = new Request
            {
                State = RequestState.Pending,
                Type = RequestType.UpdatePortalConfig,
                NodeId = portalConfig.NodeId,
            };
			SaveRequest(dbCaller, request);

			dbCaller.CommitTransaction("");
			// IsNew is cleared only after commit, so a later save becomes an UPDATE.
			portalConfig.IsNew = false;
		}

		/// <summary>
		/// Обновить информацию о квоте обмена с порталом
		/// </summary>
		static void UpdateQuotaInfo(DbCaller dbCaller, string nodeId, Quota quota)
		{
			var sqlStr = "UPDATE tr_nodes SET quota = @Quota, quota_ts = now() WHERE id = @NodeId";
			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("Quota", quota.Serialize());
				cmd.Parameters.AddWithNullableValue("NodeId", nodeId);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Получить информацию о квоте обмена с порталом
		/// </summary>
		static Quota GetQuotaInfo(DbCaller dbCaller, string nodeId)
		{
			var sqlStr = "SELECT quota, quota_ts FROM tr_nodes WHERE id = @NodeId";

			Quota quota = null;

			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("NodeId", nodeId);
				using (IDataReader reader = cmd.ExecuteReader())
				{
					if (reader.Read())
					{
						quota = XmlSerializible<Quota>.Deserialize(reader.GetStringSafe(0));
						if (quota != null)
						{
							quota.Ts = reader.GetDateTimeSafe(1) ?? DateTime.MinValue;
						}
					}
				}
			}

			// A missing row or unreadable XML gives a zero quota with Ts = MinValue instead of
			// null.
			return quota ?? new Quota { MessageSize = 0, TotalQuota = 0, UsedQuota = 0, Ts = DateTime.MinValue };
		}

		/// <summary>
		/// Получить информацию о справочнике из БД
		/// </summary>
		static DictionaryInfo GetDictionaryInfo(DbCaller dbCaller, string nodeId, string dicId)
		{
			DictionaryInfo info = null;

			string sqlStr =
				"SELECT name, date_actual FROM tr_dictionaries WHERE guid = @guid AND tr_node_id = @trNodeId";

			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("guid", dicId);
				cmd.Parameters.AddWithNullableValue("trNodeId", nodeId);
				using (IDataReader reader = cmd.ExecuteReader())
				{
					if (reader.Read())
					{

						// Items are not loaded here. Only the name and date are read.
						info = new DictionaryInfo
						{
							Id = dicId, 
							Text = reader.GetStringSafe(0), 
							Date = reader.GetDateTimeSafe(1)
						};
					}
				}
			}

			return info;
		}

		/// <summary>
		/// Сохранить информацию о справочнике в БД
		/// </summary>
		static void UpdateDictionary(DbCaller dbCaller, string nodeId, DictionaryInfo dictionaryInfo)
		{
			string sqlStr =
				"INSERT INTO tr_dictionaries (guid, tr_node_id, name, date_actual, data) " +
				"VALUES (@guid, @trNodeId, @name, @dateActual, @data) " +
				"ON CONFLICT (guid, tr_node_id) DO UPDATE SET date_actual = @dateActual, data = @data, update_ts = now()";

			using (var cmd = dbCaller.Command(sqlStr))
			{
				cmd.Parameters.AddWithNullableValue("guid", dictionaryInfo.Id);
				cmd.Parameters.AddWithNullableValue("trNodeId", nodeId);
				cmd.Parameters.AddWithNullableValue("name", dictionaryInfo.Text);
				cmd.Parameters.AddWithNullableValue("dateActual", dictionaryInfo.Date);
				var dataStr = Utils.Dictionary2XmlItemsString(dictionaryInfo.Items);
				cmd.Parameters.AddWithNullableValue("data", dataStr);
				cmd.ExecuteNonQuery();
			}
		}

		#endregion РЕАЛИЗАЦИЯ
	}
}

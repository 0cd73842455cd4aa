using System;
using Npgsql;

namespace AgentCore;

internal class DbCaller : IDisposable
{
	public static DbConfig Config { get; private set; }

	private const string ReadOnlyCode = "25006";
	private const string ReadOnlyMsg = "read-only transaction";

	private NpgsqlTransaction transaction;
	private NpgsqlConnection dbConn;

	/// <summary>
	/// dbConn is set only while dbCall runs, so Command and BeginTransaction work only inside it.
	/// Exceptions from dbCall other than PostgresException reach the outer catch and are reported
	/// as connection errors.
	/// </summary>
	public void Process(out Result result, RunDbCall dbCall)
	{
		result = new Result();

		try
		{
			using (var cn = dbConn = new NpgsqlConnection(Config.ConnString))
			{
				cn.Open();

				try
				{
					dbCall(this);
				}
				catch (PostgresException dbException)
				{
					string ex_msg = dbException.MessageText?.ToLower();
					// Read-only state is detected by SqlState 25006 or by that code or phrase in
					// the lower-cased message text.
					if (ReadOnlyCode.Equals(dbException.SqlState) || (ex_msg != null && (ex_msg.Contains(ReadOnlyCode) || ex_msg.Contains(ReadOnlyMsg))))
					{
						string msg = $"Ошибка состояния БД (только для чтения) {Config.ShortStr}";
						result.Set(ErrorCode.DbConnect, msg, Result.GetFullMessage(dbException));
						AnLogger.Error(true, msg, dbException);
					}
                    else
                    {
						result.Set(ErrorCode.DbData, dbException.Message, dbException.StackTrace);
						// Any open transaction is rolled back here.
						ProcessDbError(dbException);
					}
				}

				cn.Close();
				dbConn = null;
			}
		}
		catch (Exception ex)
		{
			string msg = $"Ошибка подключения к БД {Config.ShortStr}";
			result.Set(ErrorCode.DbConnect, msg, Result.GetFullMessage(ex));
			AnLogger.Error(true, msg, ex);
		}
	}

	private void ProcessDbError(Exception dbException)
	{
		AnLogger.Error(false, "Ошибка при работе с БД", dbException);

		try { RollbackTransaction(); }
		catch (Exception ex) { AnLogger.Error(false, "Ошибка при работе с БД", ex); }
	}
		
	public NpgsqlCommand Command(string sqlStr)
	{
		return new NpgsqlCommand(sqlStr, dbConn);
	}

	public bool InTransaction()
	{ return transaction != null; }

	/// <summary>
	/// Nesting is not supported; a second call before commit or rollback throws.
	/// </summary>
	public void BeginTransaction(string marker = "")
	{
		if (transaction != null)
		{ throw new RctException(ErrorCode.DbData, "Повторный вызов начала транзакции"); }
		transaction = dbConn.BeginTransaction();
	}

	private void RollbackTransaction()
	{
		if (transaction == null) return;
		transaction.Rollback();
		transaction = null;
	}

	public void CommitTransaction(string marker = "")
	{
		if (transaction == null) return;
		transaction.Commit();
		transaction = null;
	}

	public static void SetConfig(DbConfig newConfig)
	{
		if (newConfig == null || !newConfig.IsValid())
			throw new RctException(ErrorCode.User, "Ошибка настройки", "Не корректная конфигурация подключения к БД");

		// Stores a clone, so later changes to the caller's object do not affect connections.
		Config = (DbConfig)newConfig.Clone();
	}

	public void Dispose()
	{
		dbConn?.Close();
		dbConn = null;
	}
}

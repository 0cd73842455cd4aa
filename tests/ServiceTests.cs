/*
 * Drives the service through HostedService against the shared test database. Start, stop, shutdown
 * and rejected starts are checked by log text, event entries and TrGlobal state. Each test removes
 * the calendar file, and Dispose stops any worker it started. The messages of
 * TelretiaDbQueryException and its effect on app_stater are checked too.
 */
using System;
using System.IO;
using System.Linq;
using AgentCore;
using ixvobex;
using Npgsql;
using quaritix;
using Xunit;

/// <summary>
/// The service as its host runs it: OnStart, a stop through Stop, OnShutdown. Mono's
/// RequestAdditionalTime throws NotImplementedException, which ends OnStop and OnShutdown there
/// under mono-service as here.
/// </summary>
class HostedService : ServiceRColl
{
	/// <summary>
	/// StopCalls counts OnStop calls. WorkerEndedAtStop records whether the worker had ended by the
	/// time OnStop was entered.
	/// </summary>
	public int StopCalls;
	public bool WorkerEndedAtStop;

	public void Start() => OnStart(new string[0]);

	public void Shutdown()
	{
		try { OnShutdown(); } catch (NotImplementedException) { }
	}

	protected override void OnStop()
	{
		StopCalls++;
		WorkerEndedAtStop = TrGlobal.is_worker_ended;
		try { base.OnStop(); } catch (NotImplementedException) { }
	}
}

public class ServiceTests : IDisposable
{
	private readonly string dbConfigPath = Path.Combine(TrGlobal.program_folder, TrGlobal.db_config_name);
	private readonly string calendarPath = Path.Combine(TrGlobal.program_folder, TrGlobal.work_calendar_name);
	private readonly DateTime since = DateTime.Now;
	private readonly HostedService service = new HostedService();

	public ServiceTests()
	{
		// A fresh TrAppState keeps is_db_off set by an earlier test from carrying over.
		TrGlobal.app_stater = new TrAppState();
		File.Delete(calendarPath);
	}

	private bool workerStarted;

	/// <summary>
	/// A worker left running would stop the next test's one when it ends, so each is stopped and
	/// given the second it takes to see the stop.
	/// </summary>
	public void Dispose()
	{
		if (workerStarted)
		{
			service.Stop();
			System.Threading.Thread.Sleep(1500);
		}
		File.Delete(calendarPath);
	}

	private void StartWithSharedDb()
	{
		workerStarted = true;
		TestEnv.SavedNode();
		// Start reads this file, so it must be written before Start.
		TestEnv.SharedDb().SaveConfig(dbConfigPath, DbConfigPasswordSaveType.Encrypted);
		service.Start();
	}

	private int WorkerEntries() => TestEnv.EventEntries("ServiceLog", since).Count(e => e.Source == "RCollector");

	[Fact]
	public void StartReadsConfigChecksDatabaseLoadsCalendarAndStartsWorker()
	{
		// The empty line is skipped, which leaves two dates.
		File.WriteAllLines(calendarPath, new[] { "2026-01-01", "", "2026-05-09" });
		StartWithSharedDb();

		Assert.Equal(0, service.StopCalls);
		Assert.False(TrGlobal.is_worker_ended);
		Assert.Equal(RCollProgType.RC_TYPE_SC_SERVICE, TrGlobal.app_type);
		Assert.Same(service, TrGlobal.p_serv_base);
		Assert.Equal(2, TrGlobal.non_working_dates.Count);
		Assert.Contains(new DateTime(2026, 5, 9), TrGlobal.non_working_dates);
		Assert.InRange(DbWorker.GetLiveTs(out _), since.AddSeconds(-5), DateTime.Now.AddSeconds(5));
		string log = TestEnv.MainLogText();
		Assert.Contains("Запуск службы, учетная запись: " + Environment.UserName, log);
		Assert.Contains("Загружен рабочий календарь: нерабочих дат 2", log);
		TestEnv.WaitFor(() => WorkerEntries() >= 2, 5);
		// Two to four entries show the worker is running but not done, since it writes fifty.
		Assert.InRange(WorkerEntries(), 2, 4);
	}

	[Theory]
	[InlineData("missing", "Не найден файл настроек подключения к БД")]
	[InlineData("plain", "Не корректная конфигурация подключения к БД")]
	[InlineData("unreachable", "БД недоступна: DbConnect Ошибка подключения к БД")]
	public void RejectedStartLogsTheReasonAndStopsTheService(string config, string reason)
	{
		File.Delete(dbConfigPath);
		DbConfig dbConfig = TestEnv.ServerConfig("agent_none");
		// plain stores the password unencrypted and is rejected. unreachable points at a closed
		// local port, which also marks the database off.
		if (config == "plain")
			dbConfig.SaveConfig(dbConfigPath, DbConfigPasswordSaveType.Plain);
		if (config == "unreachable")
		{
			dbConfig.Address = "127.0.0.1:1023";
			dbConfig.SaveConfig(dbConfigPath, DbConfigPasswordSaveType.Encrypted);
		}

		service.Start();

		// A rejected start calls Stop once, after the worker has ended, and logs the reason to the
		// main log and the Application log.
		Assert.Equal(1, service.StopCalls);
		Assert.True(service.WorkerEndedAtStop);
		Assert.Equal(config == "unreachable", TrGlobal.app_stater.is_db_off);
		Assert.Contains(reason, TestEnv.MainLogText());
		Assert.Contains("Остановка службы после неудачного запуска", TestEnv.MainLogText());
		Assert.Contains(TestEnv.EventEntries("Application", since), e => e.Message.Contains(reason));
	}

	[Fact]
	public void CalendarLineThatIsNotADateFailsTheStart()
	{
		// A line in another format fails the start after the database check has passed.
		File.WriteAllLines(calendarPath, new[] { "2026-01-01", "09.05.2026" });
		StartWithSharedDb();
		Assert.Equal(1, service.StopCalls);
		Assert.Contains("Неверная дата в рабочем календаре", TestEnv.MainLogText());
		TestEnv.WaitFor(() => TrGlobal.is_worker_ended, 2);
		Assert.True(TrGlobal.is_worker_ended);
	}

	[Fact]
	public void WorkerWritesFiftyEntriesThenEndsAndStopsTheService()
	{
		StartWithSharedDb();
		TestEnv.WaitFor(() => service.StopCalls > 0, 60);
		Assert.Equal(1, service.StopCalls);
		Assert.True(service.WorkerEndedAtStop);
		var texts = TestEnv.EventEntries("ServiceLog", since).Where(e => e.Source == "RCollector").Select(e => e.Message).ToList();
		Assert.Equal(Enumerable.Range(0, 50).Select(i => "сервис работает " + i), texts);
	}

	[Fact]
	public void StopEndsTheWorkerWithinASecond()
	{
		StartWithSharedDb();
		TestEnv.WaitFor(() => WorkerEntries() >= 1, 3);
		DateTime stop = DateTime.Now;
		service.Stop();
		TestEnv.WaitFor(() => TrGlobal.is_worker_ended, 3);
		Assert.True(TrGlobal.is_worker_ended);
		// The worker sees a stop within 1.5 seconds, and the stop message is the last log line.
		Assert.InRange((DateTime.Now - stop).TotalSeconds, 0, 1.5);
		Assert.EndsWith("Остановка службы", TestEnv.MainLogText().Trim());
	}

	[Fact]
	public void ShutdownTracesAndEndsTheWorker()
	{
		StartWithSharedDb();
		service.Shutdown();
		TestEnv.WaitFor(() => TrGlobal.is_worker_ended, 3);
		Assert.True(TrGlobal.is_worker_ended);
		// Shutdown ends the worker without going through OnStop.
		Assert.Equal(0, service.StopCalls);
		string log = TestEnv.MainLogText();
		Assert.Contains("[trace] prepare_shutdown", log);
		Assert.Contains("Остановка службы при завершении работы системы", log);
	}

	[Fact]
	public void QueryExceptionCarriesCodeAndQueryMarksDatabaseOffAndLogsItself()
	{
		TestEnv.SharedDb();
		const string query = "SELECT no_column FROM tr_nodes";
		TelretiaDbQueryException failed = null;
		// The missing column makes PostgreSQL return SQLSTATE 42703. Building the exception marks
		// the database off and logs its long text.
		new DbCaller().Process(out Result result, db =>
		{
			try { db.Command(query).ExecuteNonQuery(); }
			catch (PostgresException ex) { failed = new TelretiaDbQueryException(query, db, ex); }
		});

		Assert.Equal("Ошибка выполнения sql запроса: 42703", failed.Message);
		Assert.Contains("Код ошибки: 42703", failed.long_message);
		Assert.Contains("Текст запроса: " + query, failed.long_message);
		Assert.True(TrGlobal.app_stater.is_db_off);
		Assert.Contains(failed.long_message, TestEnv.MainLogText());
		Assert.Contains(TestEnv.EventEntries("Application", since), e => e.Message.Contains("Код ошибки: 42703"));

		// Without a PostgresException there is no code, so the text ends in dots and has no code
		// line.
		var other = new TelretiaDbQueryException(query, null, new TimeoutException("долго"));
		Assert.Equal("Ошибка выполнения sql запроса...", other.Message);
		Assert.DoesNotContain("Код ошибки", other.long_message);
	}
}

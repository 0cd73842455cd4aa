using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using AgentCore;
using quaritix;

namespace ixvobex {
	/// <summary>
	/// Общее состояние службы: ее настройки, рабочий календарь и рабочий поток
	/// </summary>
	static class TrGlobal {
		public const string db_config_name = "db.config";
		/// <summary>
		/// Нерабочие даты, по одной в строке в формате yyyy-MM-dd
		/// </summary>
		public const string work_calendar_name = "work_calendar.txt";

		public static RCollProgType app_type;
		public static ServiceRColl p_serv_base;
		/// <summary>
		/// Ставит рабочий поток (или OnStart при неудачном запуске), читает OnStop.
		/// </summary>
		public static volatile bool is_worker_ended;
		public static TrAppState app_stater = new TrAppState();
		public static HashSet<DateTime> non_working_dates = new HashSet<DateTime>();

		static TestSrvThread worker;

		public static string program_folder => Path.GetDirectoryName( typeof( TrGlobal ).Assembly.Location );

		/// <summary>
		/// Логи, db.config и проверка БД. false - запуск невозможен, причина в info и в логе.
		/// </summary>
		public static bool load_local_config_srv( out string info ) {
			AnLogger.ConfigureServiceLogger( program_folder );
			AnLogger.Info( true, "Запуск службы, учетная запись: " + CRAuthModel.user_name );
			DbConfig db_config;
			try {
				db_config = DbConfig.ReadConfig( Path.Combine( program_folder, db_config_name ) );
				DbWorker.SetConfig( db_config );
			}
			catch( Exception ex ) {
				info = "Ошибка чтения настроек подключения к БД: " + Result.GetFullMessage( ex );
				AnLogger.Error( true, info );
				return false;
			}
			AnLogger.SwitchDebug( db_config.GetDebugLogDays() );

			if( !DbWorker.CheckDatabaseConnection( out Result result, true ) ) {
				info = "БД недоступна: " + result;
				app_stater.set_db_off();
				AnLogger.Error( true, info );
				return false;
			}
			info = "Подключение к БД " + db_config.ShortStr;
			AnLogger.Info( info );
			return true;
		}

		public static void init_main_objects_srv() {
			is_worker_ended = false;
			worker = new TestSrvThread { pServiceEntry = p_serv_base };
			worker.start();
		}

		/// <summary>
		/// Нет файла - календарь пуст; строка, которая не дата, срывает запуск.
		/// </summary>
		public static void load_work_calendar() {
			var dates = new HashSet<DateTime>();
			string path = Path.Combine( program_folder, work_calendar_name );
			if( File.Exists( path ) ) {
				foreach( string line in File.ReadAllLines( path ) ) {
					if( line.Trim() == "" ) continue;
					if( !DateTime.TryParseExact( line.Trim(), Utils.DateFormatSql, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date ) ) {
						throw new Exception( "Неверная дата в рабочем календаре '" + path + "': '" + line + "'" );
					}
					dates.Add( date );
				}
			}
			non_working_dates = dates;
			AnLogger.Info( "Загружен рабочий календарь: нерабочих дат " + dates.Count );
		}

		public static void prepare_closing( bool abnormal ) {
			if( worker != null ) worker.to_stop = true;
			AnLogger.Info( true, abnormal ? "Остановка службы после неудачного запуска" : "Остановка службы" );
		}

		public static void prepare_shutdown() {
			new REventTraceDisk( "prepare_shutdown" );
			if( worker != null ) worker.to_stop = true;
			AnLogger.Info( true, "Остановка службы при завершении работы системы" );
		}
	}
}

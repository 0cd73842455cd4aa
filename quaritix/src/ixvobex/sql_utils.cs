using System;
using Npgsql;

namespace ixvobex {
	/// <summary>
	/// Разбор ошибок выполнения sql запросов
	/// </summary>
	static class sql_utils {
		/// <summary>
		/// Код ошибки (SQL state) исключения сервера БД, иначе пустая строка
		/// </summary>
		public static string get_err_string_by_exc( Exception ex ) {
			return ( ex as PostgresException )?.SqlState ?? "";
		}
	}
}

using System;
using PsDb = AgentCore.DbCaller;

namespace ixvobex {

	/// <summary>
	/// Исключение связанное БД, ошибка выполнения запроса.
	/// </summary>
	class TelretiaDbQueryException : TelretiaDbException {
		/// <summary>
		/// The base constructor marks the database off; the messages set below are flushed once.
		/// </summary>
		public TelretiaDbQueryException( string q_str, PsDb db, System.Exception ex ) :
		base ( true ) {
			
			//получим код ошибки
				string err_str = sql_utils.get_err_string_by_exc( ex );
				// An empty code string means no error code was extracted, so the detailed message
				// leaves out the code line.
				if( err_str != "" ) {
					short_message = "Ошибка выполнения sql запроса: " + err_str;
					long_message  = "Ошибка выполнения sql запроса:\r\n" +
									"    Код ошибки: "  +  err_str + "\r\n"  + 
									"    Текст исключения: " + ex.Message + "\r\n" +
									"     Текст запроса: "    + q_str ;
				}
				else {
					short_message = "Ошибка выполнения sql запроса...";
					long_message  = "Ошибка выполнения sql запроса:\r\n" +
									"     Текст исключения: " + ex.Message + "\r\n" +
									"     Текст запроса: "    + q_str ;
				}	
			flush();
		}
	}
}

using System;
using AgentCore;

namespace ixvobex {
	/// <summary>
	/// Базовое исключение приложения: краткое и подробное сообщения, которые flush пишет в лог
	/// </summary>
	class TelretiaBaseException : Exception {
		public string short_message;
		public string long_message;
		/// <summary>
		/// flush пишет сообщения в лог
		/// </summary>
		protected bool to_log;
		/// <summary>
		/// flush пишет их и системной записью (в журнал событий)
		/// </summary>
		protected bool to_system;

		public TelretiaBaseException( string _short_mess, string _long_mess, bool _to_log, bool _to_system ) {
			short_message = _short_mess;
			long_message = _long_mess;
			to_log = _to_log;
			to_system = _to_system;
		}

		public override string Message => short_message;

		public void flush() {
			if( !to_log ) return;
			AnLogger.Error( to_system, long_message == "" ? short_message : short_message + "\r\n" + long_message );
		}
	}
}

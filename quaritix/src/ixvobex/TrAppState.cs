using AgentCore;

namespace ixvobex {
	/// <summary>
	/// Состояние приложения
	/// </summary>
	class TrAppState {
		public volatile bool is_db_off;

		/// <summary>
		/// Отмечает БД недоступной
		/// </summary>
		public void set_db_off() {
			is_db_off = true;
			AnLogger.Error( true, "БД отмечена как недоступная" );
		}
	}
}

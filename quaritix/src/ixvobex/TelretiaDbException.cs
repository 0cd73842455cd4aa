namespace ixvobex {
	/// <summary>
	/// Исключение связанное БД - ошибка работы с базой данных
	/// </summary>
	class TelretiaDbException : TelretiaBaseException {
		public TelretiaDbException( bool reset_s, string _short_mess, string _long_mess ) :
		base( "Ошибка выполнения запроса к БД: " + _short_mess, _long_mess, true, true ) {
			// Marking the database off happens before the error is recorded, so a true flag always
			// leaves the database marked unavailable.
			if( reset_s ) TrGlobal.app_stater.set_db_off();
			flush(); 
		}
		
	
		/// <summary>
		/// No flush here; a subclass must set its messages and call flush itself.
		/// </summary>
		protected TelretiaDbException( bool reset_s ) : base( "", "", true, true ) {
			if( reset_s ) TrGlobal.app_stater.set_db_off();
		}
		
	}
}

using AgentCore;

namespace ixvobex {
	/// <summary>
	/// Одна трассировочная запись в дисковый лог
	/// </summary>
	class REventTraceDisk {
		public REventTraceDisk( string text ) {
			AnLogger.Info( "[trace] " + text );
		}
	}
}

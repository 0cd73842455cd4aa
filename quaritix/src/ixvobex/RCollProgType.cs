namespace ixvobex {
	/// <summary>
	/// Тип запущенного приложения
	/// </summary>
	enum RCollProgType {
		RC_TYPE_SC_SERVICE
	}
}

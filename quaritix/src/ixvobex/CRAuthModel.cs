using System;

namespace ixvobex {
	/// <summary>
	/// Модель авторизации процесса: служба работает под учетной записью, от которой запущена
	/// </summary>
	static class CRAuthModel {
		public static string user_name = "";

		public static void init() {
			user_name = Environment.UserName;
		}
	}
}

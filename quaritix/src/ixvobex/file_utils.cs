using System.IO;

namespace ixvobex {
	static class file_utils {
		/// <summary>
		/// Ставит файл from на место файла to (он может существовать и лежать на другом диске) и
		/// удаляет from. Копия сначала пишется рядом с to, так что to заменяется только целым файлом.
		/// </summary>
		public static void safely_move_file( string from, string to ) {
			string tmp = to + ".tmp";
			File.Copy( from, tmp, true );
			File.Delete( to );
			File.Move( tmp, to );
			File.Delete( from );
		}
	}
}

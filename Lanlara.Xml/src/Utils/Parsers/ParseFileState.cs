namespace Lanlara.Utils.Parsers
{
	/// <summary>
	/// Состояние прогонки файла
	/// </summary>
	public enum ParseFileState
	{
		/// <summary>
		/// Нормальное завершение обработки файла
		/// </summary>
		ОК,
		/// <summary>
		/// Файл обработан не до конца. В данный момент поддерживается обработка файлов с шаблонами запросов.
		/// </summary>
		Partial,
		/// <summary>
		/// Ошибка при обработке файла
		/// </summary>
		Failed,
	}
}

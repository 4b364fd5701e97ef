using System;

using System.Collections.Generic;
using amazon.lib;

namespace DorviLin
{
	public static class SLog
	{
		/// <summary>
		/// Exceptions from OnMsg subscribers are swallowed so that a failing listener cannot break
		/// logging.
		/// </summary>
		private static Log.WriteLogEventHandler tv = ( string logMsg ) => {
			try {
				if (OnMsg != null) {
					OnMsg( logMsg );
				}
			}
			catch {

			}
		};
		static SLog( ) {
			Log.writeLogEvent += tv;
        }

		/// <summary>
		/// Action, вызываемое при выводе сообщения в лог
		/// </summary>


		public static System.Action<string> OnMsg;

		/// <summary>
		/// Получить всё содержимое лога
		/// </summary>
		public static System.Collections.Generic.List<string> GetLog() {
			return Log.GetLog();
		}
		/// <summary>
		/// Вставка ошибочного сообщения в лог
		/// </summary>
		/// <param name="format">строка формата</param>
		/// <param name="prms">параметры для строки</param>
		public static void Error(string format, params object[] prms)
		{
			write( format, "Error: ", prms );
		}
		/// <summary>
		/// Вставка ошибочного сообщения в лог
		/// </summary>
		/// <param name="str">строка сообщения</param>
		public static void Error(string str)
		{
			write( "{0}", "Error: ", str );
		}
		/// <summary>
		/// Вставка предупреждающего сообщения в лог
		/// </summary>
		/// <param name="format">строка формата</param>
		/// <param name="prms">параметры для строки</param>
		public static void Warning(string format, params object[] prms)
		{
			write( format, "Warning: ", prms );
		}
		/// <summary>
		/// Вставка предупреждающего сообщения в лог
		/// </summary>
		/// <param name="str">строка сообщения</param>
		public static void Warning(string str)
		{
			write( "{0}", "Warning: ", str );
		}
		/// <summary>
		/// Вставка сообщения в лог по формату
		/// </summary>
		/// <param name="format">строка формата</param>
		/// <param name="prms">параметры для строки</param>
		public static void Write(string format, params object[] prms)
		{
			write( format, string.Empty, prms );
		}
		/// <summary>
		/// Вставка сообщения в лог
		/// </summary>
		/// <param name="str">строка</param>
		public static void Write(string str)
		{
			write( "{0}", string.Empty, str );
		}
		/// <summary>
		/// классовая реализация записи в лог
		/// </summary>
		/// <param name="format">строка форматс</param>
		/// <param name="prefix">префикс записи</param>
		/// <param name="prms">параметры строки формата</param>
		static void write(string format, string prefix, params object[] prms)
		{
			// The prefix goes in front of the format string, so it must contain no braces.
			Log.Write( prefix + format, prms );
		}
	}
}

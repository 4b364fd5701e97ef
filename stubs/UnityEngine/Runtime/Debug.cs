// Stand-in for the game engine's API: Debug, writing log messages to the console and raising Application.logMessageReceived.
using System;
using System.Diagnostics;

namespace UnityEngine {
	public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

	public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }

	public static class Debug {
		public static bool isDebugBuild {
			get { return false; }
		}

		public static void Log(object message) {
			Write(LogType.Log, message, null);
		}

		public static void Log(object message, Object context) {
			Write(LogType.Log, message, context);
		}

		public static void LogFormat(string format, params object[] args) {
			Write(LogType.Log, string.Format(format, args), null);
		}

		public static void LogFormat(Object context, string format, params object[] args) {
			Write(LogType.Log, string.Format(format, args), context);
		}

		public static void LogWarning(object message) {
			Write(LogType.Warning, message, null);
		}

		public static void LogWarning(object message, Object context) {
			Write(LogType.Warning, message, context);
		}

		public static void LogWarningFormat(string format, params object[] args) {
			Write(LogType.Warning, string.Format(format, args), null);
		}

		public static void LogWarningFormat(Object context, string format, params object[] args) {
			Write(LogType.Warning, string.Format(format, args), context);
		}

		public static void LogError(object message) {
			Write(LogType.Error, message, null);
		}

		public static void LogError(object message, Object context) {
			Write(LogType.Error, message, context);
		}

		public static void LogErrorFormat(string format, params object[] args) {
			Write(LogType.Error, string.Format(format, args), null);
		}

		public static void LogErrorFormat(Object context, string format, params object[] args) {
			Write(LogType.Error, string.Format(format, args), context);
		}

		public static void LogException(Exception exception) {
			LogException(exception, null);
		}

		public static void LogException(Exception exception, Object context) {
			string text = exception == null ? "null" : exception.GetType().FullName + ": " + exception.Message;
			string trace = exception == null ? string.Empty : exception.ToString();
			Emit(LogType.Exception, text, trace);
		}

		private static void Write(LogType type, object message, Object context) {
			string text = message == null ? "Null" : message.ToString();
			// A trace is captured only when there is a listener and this type's setting is not
			// None; ScriptOnly and Full then give the same .NET trace, unlike Unity, where Full
			// also shows the engine's native frames.
			bool traced = Application.HasLogListener && Application.GetStackTraceLogType(type) != StackTraceLogType.None;
			string trace = traced ? new StackTrace(2, false).ToString() : string.Empty;
			Emit(type, text, trace);
		}

		private static void Emit(LogType type, string text, string trace) {
			if(type == LogType.Log) {
				Console.Out.WriteLine(text);
			} else {
				Console.Error.WriteLine(type + ": " + text);
				if(type == LogType.Exception && trace.Length > 0) {
					Console.Error.WriteLine(trace);
				}
			}
			Application.RaiseLog(text, trace, type);
		}
	}
}

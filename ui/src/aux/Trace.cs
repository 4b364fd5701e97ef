using System;

namespace aux
{
    /// <summary>
    /// Tracing messages thrown out into appropriate output channel.
    /// </summary>
    public static class Trace
    {
        #region Changing the receivers

        /// <summary>
        /// Clear output window content
        /// </summary>
        /// <remarks>!!!Use only on debug/tools during develop/test builds!!!</remarks>
        public static event Action ClearReceiver;
        /// <summary>
        /// Channel for confirmations
        /// </summary>
        public static event Action<string, string, string, Func<bool, bool>> ConfermationReceiver;
        /// <summary>
        /// Channel for information messages
        /// </summary>
        public static event Action<string, string> InformationReceiver;
        /// <summary>
        /// Channel for warnings
        /// </summary>
        public static event Action<string, string> WarningReceiver;
        /// <summary>
        /// Channel for error messages
        /// </summary>
        public static event Action<string, string> ErrorReceiver;

        #endregion

        #region Implementation

        /// <summary>
        /// Throw a confirmation messages into the appropriate output channel.
        /// </summary>
        /// <remarks>At the moment default and fallback output channel is the message box</remarks>
        /// <param name="message"></param>
        public static void Confirmation(string message, string titleContinue, string titleCancel)
        {
            // With no confirmation receiver subscribed, the message box is used and the
            // continue/cancel titles are dropped, since only the message is passed on.
            if (ConfermationReceiver == null)
                MessageBoxWindow.Instance.ShowConfirmation(message, null);
            else
                ConfermationReceiver(message, titleContinue, titleCancel, null);
        }
        /// <summary>
        /// Throw a confirmation messages into the appropriate output channel.
        /// </summary>
        /// <remarks>At the moment default and fallback output channel is the message box</remarks>
        /// <param name="message"></param>
        public static void Confirmation(string message, string titleContinue, string titleCancel, Func<bool, bool> handler)
        {
            // The fallback wraps the handler in an Action<bool> and discards its bool result; a
            // null handler is passed through unchecked on both paths.
            if (ConfermationReceiver == null)
                MessageBoxWindow.Instance.ShowConfirmation(message, titleContinue, titleCancel,
                    result => { handler(result); });
            else
                ConfermationReceiver(message, titleContinue, titleCancel, handler);
        }

        /// <summary>
        /// Throw a warning message into the application default output channel.
        /// </summary>
        /// <remarks>At the moment default output channel is message box, but it might be changed later</remarks>
        /// <param name="message"></param>
        public static void Warning(string message)
        {
            // A subscribed warning receiver always gets UserText.OK as its button title; without
            // one, warnings use the information box, not an error box.
            if (WarningReceiver == null)
                MessageBoxWindow.Instance.ShowInformation(message);
            else
                WarningReceiver(message, UserText.OK);
        }

        /// <summary>
        /// Throw an information message into the application default output channel.
        /// </summary>
        /// <remarks>At the moment default output channel is message box, but it might be changed later</remarks>
        /// <param name="message"></param>
        public static void Information(string message)
        {
            // Information falls back to the warning receiver before the message box, so
            // subscribing only a warning receiver also routes information messages there.
            if (InformationReceiver != null)
                InformationReceiver(message, UserText.OK);
            else if (WarningReceiver != null)
                WarningReceiver(message, UserText.OK);
            else
                MessageBoxWindow.Instance.ShowInformation(message);
        }

        /// <summary>
        /// Throw an error message into the application default output channel.
        /// </summary>
        /// <remarks>At the moment default output channel is message box, but it might be changed later</remarks>
        /// <param name="message"></param>
        public static void Error(string message)
        {
            // Forwards with UserText.OK so both overloads share one routing rule.
            Error(message, UserText.OK);
        }
        /// <summary>
        /// Throw an error message into the application default output channel.
        /// </summary>
        /// <remarks>At the moment default output channel is message box, but it might be changed later</remarks>
        /// <param name="message"></param>
        public static void Error(string message, string buttonTitle)
        {
            // A caller's button title reaches only a subscribed error receiver; the message box
            // fallback ignores it.
            if (ErrorReceiver == null)
                MessageBoxWindow.Instance.ShowError(message);
            else
                ErrorReceiver(message, buttonTitle);
        }

        /// <summary>
        /// Clear output window content
        /// </summary>
        /// <remarks>!!!Use only on debug/tools during develop/test builds!!!</remarks>
        public static void Clear()
        {
            // Clearing has no message box fallback; with no subscriber this call does nothing.
            if (ClearReceiver != null)
                ClearReceiver();
        }

        #endregion
    }
}

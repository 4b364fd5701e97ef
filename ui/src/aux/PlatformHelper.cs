using System;

namespace aux
{
    /// <summary>
    /// Platform services the viewer cannot do itself. Clipboard images come from the desktop
    /// helper application through DorviLin.ViewerMaster; answer gets null when there is no
    /// helper (or no ViewerMaster). Written from its caller (ChatMessageController).
    /// </summary>
    public static class PlatformHelper
    {
        public static void RequestClipboardGetImage(Action<byte[]> answer)
        {
            if (answer == null)
                return;
            var master = DorviLin.ViewerMaster.instance;
            if (master == null)
            {
                answer(null);
                return;
            }
            master.RequestClipboardGetImage(answer);
        }
    }
}

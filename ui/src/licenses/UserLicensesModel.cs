using System;
using System.Collections.Generic;

using UnityEngine;

using amazon.lib;
using aux;

using vim;
using ui5;

using trace = aux.Trace;

namespace licenses
{
    /// <summary>
    /// An id of -1 means no license is chosen. IsValid and the refresh logic test for that value.
    /// </summary>
    public sealed class UserLicensesModel : IDisposable             // класс, в котором предудусмотрена инкапсуляция необходимых данных о лицензиях
    {
        public UserLicensesModel ()
        {
            _currentLicense.id = -1;
        }

        public bool IsValid { get { return (CurrentLicense.id != -1); } }

        public UserInfo.License CurrentLicense { get { return _currentLicense; } }
        private UserInfo.License _currentLicense;
        public void SetCurrentLicense (UserInfo.License license)
        {
            _currentLicense = license;
            // Listeners are notified on every call, even when the same license is set again.
            FierOnModelWasChanges();
        }

        public IList<UserInfo.License> Licenses { get; private set; }

        public void FierRequestToRefresh ()                                         // Метод отсыла запроса на получение доступных лицензий, должен вызываться только с расчетом, что модель потом обновится
        {
            // With nobody signed in, no request is sent and the model is reset to empty.
            if (UserInfo.CurrentUser == null)
            {
                Dispose();
                return;
            }

            // The user is captured now so that a response arriving after a user switch can be
            // recognised and ignored.
            var user = UserInfo.CurrentUser;
            Action<Result> refreshCallback = (Result res) =>
            {
                // This is cleared before the user check, so a response that gets dropped still
                // clears the flag.
                WasRequestSent = false;                 // Когда в любом случае получили ответ живое ли, помер ли  объект модели
                
                if(user != UserInfo.CurrentUser)        //В случае если изменился пользователь, нужно разорвать цепочку обратного вызова(Он получили ответ слишком поздно)
                    return;

                if (res == Result.Ok)
                {
                    // Removal below works on this new list, not on the collection returned by
                    // GetLicenses.
                    Licenses = new List<UserInfo.License>(UserInfo.CurrentUser.GetLicenses());
                    var l = Licenses;

                    // The loop walks backwards so RemoveAt does not shift items still to be
                    // visited. For example, removing index 2 leaves indices 0 and 1 unchanged.
                    for (int i = l.Count - 1; i >= 0; i --)                        // Если роль не равняется позволенной или лицензия заморожена, то удаляем её из списка разрешенных
                    {
                        var license = l[i];
                        bool isValidRole = !(license.role < UserInfo.License.Role.viewer);
                        bool isLicenseUsable = isValidRole && !license.frozen;
                        bool removeLicense = !isLicenseUsable;
                        if (removeLicense)
                            l.RemoveAt(i);
                    }

                    if (_currentLicense.id == -1 && l.Count > 0)                   //Если только прежняя лицензия была пустая, то берем готовую
                    {
                        _currentLicense = l[0];
                    }

                    if(_currentLicense.id == -1)                                    //Если лицензия не определилась то сообщение, что там данных не нашлось
                    {
                        var errorMessage = UserText.YouDdontHaveAValidEvvirelLicense;
                        trace.Error(errorMessage);
                    }

                    // Listeners are notified even when no usable license was found, so the view
                    // can clear itself.
                    FierOnModelWasChanges();
                }
                else
                {
                    // By default the text shows the Result name. Two results get specific messages
                    // instead.
                    var text = string.Format("{0} {1}", UserText.Error, res);
                    if (res == Result.UnknownError)
                    {
                        text = UserText.GetLocalizedString("Failed to receive license list. Check your Internet connection.");
                    }
                    if (res == Result.LicenseNotAvailable)
                    {
                        text = UserText.YouDdontHaveAValidEvvirelLicense;
                    }
                    trace.Error (text);

                    Dispose();
                }
            };

            using (new ActionDisposer (() => { WasRequestSent = true; }))                       // На время отсыла сообщения мы будем считать, что запрос отправлен. Как только ответ получили, значит запрос больше не отправяется
            {
                amazon.lib.RevisionControl.UpdateUserLicensesAsync (refreshCallback);
            }

        }

        /// <summary>
        /// The model stays usable after this call. Subscribers are kept, and a later
        /// FierRequestToRefresh fills it again.
        /// </summary>
        public void Dispose ()                                                              // Метод, отрицающий действие модели
        {
            _currentLicense.id = -1;
            Licenses = null;
            FierOnModelWasChanges();
        }


       // Определения метода, расчитанный на вид

        public event Action OnModelWasChanges;
        void FierOnModelWasChanges() { if (OnModelWasChanges != null) OnModelWasChanges(); }


        // Так как обновление лицензий описывается активностью сервера, следующие функции - для контроля за отсылом сообщений

        public bool WasRequestSent
        {
            get
            {
                return _wasRequestSent;
            }
            private set
            {
                // OnRequestWasSend is raised only when the flag changes from false to true.
                if (_wasRequestSent == value)
                    return;

                _wasRequestSent = value;
                if(_wasRequestSent)
                    FierOnRequestWasSend();
            }
        }
        bool _wasRequestSent;
        
        public event Action OnRequestWasSend;
        void FierOnRequestWasSend() {if(OnRequestWasSend != null) OnRequestWasSend();}
            
    }
}

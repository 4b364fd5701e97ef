using System;
using System.Windows;
using amazon.lib.Notifier;
using Notifier.protocol;
using LitJson;

namespace DorviLin
{
    /// <summary>
    /// Компонент отвечает за взаимодействие с сервером Evvirel Online. Реализует низкоуровневый протокол обмена.
    /// </summary>
    internal class NetworkClient : global::amazon.lib.Notifier.NetworkBaseClient
    {
        #region Const Data

        // Низкоуровневые команды синхронизации между клиентами, при работе через сервер.
        private const string onCmd = "onCmd";
        private const string opCmd = "opCmd";

        // команды контроля за камерой
        private const string remoteControl            = "remote";
        private const string cameraPosition           = "campos";

        #endregion
        #region Data & Properties

        // set/get
        private float[] cameraPos = null;
        #endregion
        #region Compose part
        /// <summary>
        /// Компонент собран как одиночка, Клиент доступен в статической переменной 
        /// </summary>
        public static NetworkClient Client
        {
            // Instance belongs to the base class; the cast yields null if no client was created or
            // it is of another type.
            get { return Instance as NetworkClient; }
        }

        /// <summary>
        /// Компонент создает специализованого пользователя с расширенной функциональностью:
        /// Ревизто пользователь UserId на сервере, аватар Url на сервере
        /// </summary>
        public override NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
        {
            // The base calls this for every user, so the handlers below cast users to
            // NetworkUserExt with "as".
            return new NetworkUserExt(userId, firstName, lastName, avatarUrl, eMail);
        }

        /// <summary>
        /// При подключении нового пользователя обновить его данные с сервера
        /// </summary>
        protected override void OnNetworkUser_Joined(global::amazon.lib.Notifier.NetworkUser user)
        {
            // Users with an empty UserId are not refreshed.
            NetworkUserExt u = user as NetworkUserExt;
            if (!String.IsNullOrEmpty(u.UserId))
            {
                JsonData userData;
                u.update(out userData);
            }
        }

        /// <summary>
        /// При выходе пользователя обновить его данные с сервера
        /// </summary>
        protected override void OnNetworkUser_Leaved(global::amazon.lib.Notifier.NetworkUser user)
        {
            NetworkUserExt u = user as NetworkUserExt;
            if (!String.IsNullOrEmpty(u.UserId))
            {
                JsonData userData;
                u.update(out userData);
            }
        }
      
        /// <summary>
        /// Когда в комнату войдет новый пользователь, с удаленного сервера получить данные о других пользователях
        /// </summary>
        protected override void OnNetworkUser_SyncStates()
        {
            if (CurrentEvvirelRoom != null)
            {
                foreach (NetworkUser user in CurrentEvvirelRoom.Users.Values)
                {
                    NetworkUserExt u = user as NetworkUserExt;
                    JsonData userData;
                    u.update(out userData);
                }
            }
        }

        /// <summary>
        /// Dispatches a low-level operation; the command number is read from the opCmd field.
        /// </summary>
        protected internal void _OpEvent(JsonData data)
        {
            // The number is cast to _OpCmd without a check; numbers with no case below are
            // ignored.
            _OpCmd cmd = (_OpCmd)data[opCmd].GetInt();
            string userId = null;
            NetworkUser user = null;
            // user stays null when userId is absent, when there is no room, or when the id is not
            // in the room; the handlers then receive null.
            if (data.TryGetValue("userId", out userId) && CurrentEvvirelRoom != null)
                CurrentEvvirelRoom.Users.TryGetValue(userId, out user);

            switch (cmd)
            {
                // Join and swap requests are followed by a refresh of every user in the room.
                case _OpCmd.OpCameraShare_Request_Join:
                    OpCameraShare_Request_Join(user);
                    OnNetworkUser_SyncStates();
                    break;
                case _OpCmd.OpCameraShare_Answer_Join_Cancel:
                    OpCameraShare_Answer_Join_Cancel(user);
                    break;

                case _OpCmd.OpCameraShare_Request_Swap:
                    OpCameraShare_Request_Swap(user);
                    OnNetworkUser_SyncStates();
                    break;
                case _OpCmd.OpCameraShare_Answer_Swap_Cancel:
                    OpCameraShare_Answer_Swap_Cancel(user);
                    break;
                case _OpCmd.OpCameraShare_JoinToMaster:
                    OpCameraShare_JoinToMaster(user);
                    break;

                case _OpCmd.OpCameraShare_BreakFromMaster:
                    OpCameraShare_BreakFromMaster(user);
                    break;

                case _OpCmd.OpCameraShare_BreakSlave:
                    OpCameraShare_BreakSlave(user);
                    break;
                case _OpCmd.OpCameraShare_BreakMaster:
                    OpCameraShare_BreakMaster();
                    break;
                case _OpCmd.OpCameraShare_SwapSlave:
                    OpCameraShare_SwapSlave(user);
                    break;

                // The position handler gets the whole message, not the user.
                case _OpCmd.OpCameraPosition:
                    OpCameraPosition(data);
                    break;
            }

        }

        public enum _OnCmd
        {
            OnNetworkUser_SyncStates,                    // при подключении новых пользователей всем остальным нужно запросить их состояния
            OnNetworkUser_Joined,                        // пользователь присоединился
            OnNetworkUser_Leaved,                        // пользователь вышел
            OnNetworkUser_Sync,                          // пользователь синхронизировал свое состояние
            OnCameraShare_LocalUser_State,               // локальный пользователь изменил состояние
            OnCameraShare_RequestJoin,                   // появился новый запрос от клиента Guest на кооперацию камеры + запрос от вьювера
            OnCameraShare_AnswerJoin_Ok,                 // ответ из состояния RequestJoin от Master OK
            OnCameraShare_AnswerJoin_Cancel,             // ответ из состояния RequestJoin от Master Cancel
            OnCameraShare_RequestSwap,                   // появился новый запрос от клиента Slave на замену камер + запрос от вьювера
            OnCameraShare_AnswerSwap_Ok,                 // ответ из состояния RequestSwap от Slave Ok
            OnCameraShare_AnswerSwap_Cancel,             // ответ из состояния RequestSwap от Slave Cancel
            OnSetCameraControl,                          // установить право контроля за камерой
            OnGetCameraPosition,                         // получить камеру  от сервера 
        }

        /// <summary>
        /// The numbers are fixed explicitly because they travel in the opCmd field and must match
        /// what other clients send.
        /// </summary>
        public enum _OpCmd
        {
            OpCameraShare_Request_Join = 0,             // запрос отдать камеру
            OpCameraShare_Answer_Join_Cancel = 1,
            OpCameraShare_Request_Swap = 2,             // запрос на присоединение к мастеру и обмен камерами
            OpCameraShare_Answer_Swap_Cancel = 3,
            OpCameraShare_JoinToMaster = 4,

            OpCameraShare_BreakFromMaster = 5,          // выйти из СlientCameraMaster
            OpCameraShare_BreakSlave = 6,               // breakCameraShare(master.Uuid, slave.Uuid)
            OpCameraShare_BreakMaster = 7,              // breakCameraShare(master.Uuid, null)
            OpCameraShare_SwapSlave = 8,                // swapCameraShare(master.Uuid, slave.Uuid)


            OpCameraPosition = 9,                       // установить виртуальную камеру для текущих пользователей и в лог записи
        }


        #endregion
        #region Base implementation

        protected override void OnCameraShare_LocalUser_State(global::amazon.lib.Notifier.NetworkUser.CameraShareState state)
        {
            // Refreshes the local user's data after its share state changes; the state argument is
            // not read.
            NetworkUserExt user = LocalUser as NetworkUserExt;
            JsonData userData;
            user.update(out userData);
        }


        protected override void OnCameraShare_RequestJoin(global::amazon.lib.Notifier.NetworkUser master)
        {
        }

        protected override void OnCameraShare_AnswerJoin_Ok(global::amazon.lib.Notifier.NetworkUser slave)
        {
        }

        protected override void OnCameraShare_AnswerJoin_Cancel(global::amazon.lib.Notifier.NetworkUser slave)
        {
        }

        protected override void OnCameraShare_RequestSwap(global::amazon.lib.Notifier.NetworkUser slave)
        {
        }

        protected override void OnCameraShare_AnswerSwap_Ok(global::amazon.lib.Notifier.NetworkUser master)
        {
        }

        protected override void OnCameraShare_AnswerSwap_Cancel(global::amazon.lib.Notifier.NetworkUser master)
        {
        }

        protected override void OnSetCameraControl(bool bRemoteControl)
        {

        }

        protected override void OnGetCameraPosition(float[] raw)
        {
        }

        private void OpCameraPosition(JsonData args)
        {
        }

        protected override void OnPostCameraPosition()
        {
            // Nothing is posted while cameraPos is null.
            if (cameraPos == null) return;
            PostCameraPosition(cameraPos);

        }

        protected override bool IsConnectionEnable
        {
            // Reports the connection as disabled to the base class.
            get { return false; }
        }
        #endregion
        #region Decompose part

        #endregion
        #region Compose local user

        /// <summary>
        /// Fills in the local player's properties when the client is constructed.
        /// </summary>
        public NetworkClient() : base()
        {
            // ApplicationId
            LocalEvvirelPlayer.CustomProperties[(int)amazon.lib.EPropertyKey.METACAM_WINDOW_ID].asInt.val = (int)vim.HostApp.Id.DorviLin;

            // TeleportCamera, BitsList
            LocalEvvirelPlayer.Flags = ActorFlag.Editor;
            // Eight 0xff bytes, so all 64 bits are set.
            byte[] bits = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_MASK_REMOTE_MODIFIER, new Obj(bits));

            // CameraParams
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_SPEED_TURN, new Obj(60f));
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_SPEED_ZOOM, new Obj(1000f));
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_SPEED_ROLL, new Obj(5.5f));

            // ClientId, UserId
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_INDEX, new Obj(-1));
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_SUM_STEPS, new Obj(0));
        }

        #endregion
    }
}

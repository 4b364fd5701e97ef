/*
 * Tracks whether the current user holds a license that allows collaboration. A request is started
 * on revision-control ticket changes, on web connection and at Start. Each request pushes the
 * current user, marks the state as verifying and asks RevisionControl to update licenses, and the
 * callback turns the result into Valid or Invalid. Results that arrive for a user who is no longer
 * current are dropped.
 */
namespace licenses {
    using System;
    using System.Collections.Generic;
    using aux;
    using UnityEngine;
    using vim;
    using Result = amazon.lib.Result;
    using RevisionControl = amazon.lib.RevisionControl;
    using Web = amazon.lib.Web;

    public sealed class LicensesHelper : MonoBehaviour {
        public static LicensesHelper Instance { get { return aux.Singleton<LicensesHelper>.Instance; } }
        [Flags]
        public enum LicenseStateEnum {
            Uninitialized = 0,
            IsVerifying   = 1 << 0,
            Invalid       = 1 << 1,
            Valid         = 1 << 2
        }
        
        private LicenseStateEnum _licenseState;
        /// <summary>
        /// Holds the users that requests were made for, and only the top entry is matched against
        /// the current user when a result arrives.
        /// </summary>
        private readonly Stack<UserInfo> licenseRequests = new Stack<UserInfo>(3);
        private Coroutine requestRoutine;
        
        private void Start() {
            // Stays EZErrorLast until a result is dispatched.
            LastRequestResult = Result.EZErrorLast;
            // A ticket change requests at once, while connection events and startup go through the
            // half-second delayed path.
            Singleton<global::RevisionControl>.Instance.TicketChanged += ticket => RequestLicenses();
            Web.OnConnectionEstablished += RequestLicensesWithDelay;
            if (UserInfo.CurrentUser != null && LicenseState == LicenseStateEnum.Uninitialized) RequestLicensesWithDelay();
        }

        public void Initialize() {}

        public Result LastRequestResult { get; private set; }
        
        public LicenseStateEnum LicenseState {
            get { return _licenseState; }
            set {
                if (_licenseState == value) return;
                // IsVerifying is masked out on both sides, so toggling only that bit stores the
                // value but raises no event. For example, Valid to Valid|IsVerifying is silent,
                // while Invalid|IsVerifying to Valid reports (Invalid, Valid).
                var oldState = _licenseState & ~LicenseStateEnum.IsVerifying;
                _licenseState = value;
                var newState = _licenseState & ~LicenseStateEnum.IsVerifying;
                if (oldState == newState)
                    return;
                var userInfo = UserInfo.CurrentUser == null
                    ? "null"
                    : $"{UserInfo.CurrentUser.FullName} (email: {UserInfo.CurrentUser.EMail})";
                Debug.LogFormat("_______________ license was changed: {0} => {1}\nfor user: {2}", oldState,
                                _licenseState, userInfo);
                if (OnLicenseStateWasChanged != null)
                    OnLicenseStateWasChanged(oldState, newState);
            }
        }

        public event Action<LicenseStateEnum, LicenseStateEnum> OnLicenseStateWasChanged;
        public bool DoesUserHaveAValidLicense => LicenseState.Has(LicenseStateEnum.Valid);

        private void RequestLicenses() {
            if (UserInfo.CurrentUser == null) {
                LicenseState = LicenseStateEnum.Uninitialized;
                licenseRequests.Clear();
                return;
            }
            licenseRequests.Push(UserInfo.CurrentUser);
            Action<Result> action = res => DispatchResult(res);
            Debug.LogFormat("------------------- request licenses ---------------\nfor user: {0}, email: {1}",
                            UserInfo.CurrentUser.FullName, UserInfo.CurrentUser.EMail);
            // The plain assignment of Valid or Invalid in DispatchResult clears this bit again.
            LicenseState |= LicenseStateEnum.IsVerifying;
            amazon.lib.RevisionControl.UpdateUserLicensesAsync(action);
        }

        private void DispatchResult(Result res) {
            // Skips callbacks when no request is pending or when the request was for a user other
            // than the current one. The Clear below then sends any later callback from an older
            // request into the empty-stack check.
            if (licenseRequests.Count == 0 || licenseRequests.Peek() != UserInfo.CurrentUser) return;
            licenseRequests.Clear();
            // A successful request still yields Invalid unless CheckLicensesToCollaborate finds a
            // collaborator license.
            LastRequestResult = res == Result.Ok ? CheckLicensesToCollaborate : res;
            LicenseState = LastRequestResult == Result.Ok ? LicenseStateEnum.Valid : LicenseStateEnum.Invalid;
        }
        
        
        private void RequestLicensesWithDelay() {
            // Calls made during the half-second wait join the one pending coroutine rather than
            // queuing another request.
            if (requestRoutine != null)
                return;
            requestRoutine = StartCoroutine(RequestLicensesWithDelayImpl());
        }
        
        private System.Collections.IEnumerator RequestLicensesWithDelayImpl() {
            yield return new WaitForSeconds(.5f);
            RequestLicenses();
            requestRoutine = null;
        }
        
        public static Result CheckLicensesToCollaborate {
            get {
                // CurrentUser is not null when reached from DispatchResult, because only a
                // non-null current user is pushed and it must match the top of the stack.
                var licences = UserInfo.CurrentUser.GetLicenses();
                foreach (var license in licences) {
                    // Frozen licenses never count, and any other license whose role is at least
                    // COLLABORATOR is enough.
                    if (license.frozen) continue;
                    if (license.role >= vim.UserInfo.UserRole.COLLABORATOR)
                        return Result.Ok;
                }
                return Result.EZErrorLicenseToCollaborateIsNotAcquired;
            }
        }
    }
}

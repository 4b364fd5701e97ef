/*
 * Two static helpers about users. One reads the display name and avatar out of a ticket, falling
 * back to the current ticket. The other fetches a user record from the web API and delivers it on
 * the main thread.
 */
using System;
using LitJson;


namespace amazon.lib
{
    public class AccountManager
    {
		public static Result GetUserNameFromTicket(ITicket ticket, out string name, out string avatar)
        {
            // With both the argument and CurrentTicket null, the result is E_Fail and name and
            // avatar stay null.
            if (ticket == null)
                ticket = vim.UserInfo.CurrentTicket;
            name = avatar = null;
            string email, id, avatar_file_name, email_md5, token;
            Result res = 
                (ticket != null && vim.UserInfo.ExtractUserNameAndToken(ticket.Value, out name, out email, out avatar, out avatar_file_name, out email_md5, out token, out id))
                ? Result.S_OK : Result.E_Fail;
            return res;
        }

        //user info
        public static void RequestGetUserInfo(string userId, Action<ResultInfo, vim.UserInfo /*result*/, bool /*CompletedSynchronously*/> answer)
        {
            // A null or empty id answers synchronously with E_InvalidArg and
            // CompletedSynchronously true, without a web call.
            if (string.IsNullOrEmpty(userId))
            {
                if (answer != null)
                    answer(new ResultInfo(Result.E_InvalidArg, null, null), null, true);
                return;
            }

            // The answer is queued through MainThreadActions rather than called from the web
            // callback, and it carries the web layer's CompletedSynchronously flag.
            Web.RequestTry(Web.Methods.userGet, (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) =>
            {
                vim.UserInfo user = null;
                try
                {
                        if (resInfo.res == Result.S_OK)
                        {
                            user = new vim.UserInfo(data);
                        }
                        else if (data != null)
                        {
                            // On failure, the returned JSON text is kept in info.
                            resInfo.info = data.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception while building the user becomes the result info, and user
                        // stays null.
                        resInfo = RevisionControl.ProcessAsyncExceptonInfo(e);
                    }

                    //call back on main thread
                if (answer != null)
                    vim.MainThreadActions.Add(() => { answer(resInfo, user, CompletedSynchronously); });
                },
                "id", userId
            );
        }
        
    }


}

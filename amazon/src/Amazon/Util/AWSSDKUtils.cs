// Stand-in for the part of the AWS SDK copy the engine build carried (Amazon.Util.AWSSDKUtils): the mark of an
// exception that a user's cancel raised, which the uploads do not retry. Within this library it takes the place
// of the SDK's own AWSSDKUtils, whose members nothing here calls.
namespace Amazon.Util
{
    public static class AWSSDKUtils
    {
        public interface IUserCancelException
        {
        }
    }
}

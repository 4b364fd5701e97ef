// Stand-in for a member the AWS SDK copy of the engine build made public: the bytes a transfer
// event adds (the SDK keeps this property internal).
using System.Reflection;
using Amazon.S3.Model;

namespace amazon.lib
{
    static class TransferProgressArgsExtensions
    {
        static readonly PropertyInfo incrementTransferred =
            typeof(TransferProgressArgs).GetProperty("IncrementTransferred", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        extension(TransferProgressArgs args)
        {
            public long IncrementTransferred
            {
                get { return (long)incrementTransferred.GetValue(args, null); }
            }
        }
    }
}

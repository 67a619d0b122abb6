// Stand-in for Google Sign-In for Unity (plugin): the status codes a sign-in call ends with. Plain: no sign-in runs.
namespace Google
{
    public enum GoogleSignInStatusCode
    {
        SUCCESS_CACHE = -1,
        SUCCESS = 0,
        SIGN_IN_REQUIRED = 4,
        INVALID_ACCOUNT = 5,
        NETWORK_ERROR = 7,
        INTERNAL_ERROR = 8,
        DEVELOPER_ERROR = 10,
        ERROR = 13,
        INTERRUPTED = 14,
        TIMEOUT = 15,
        CANCELED = 16,
    }
}

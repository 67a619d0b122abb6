/*
 * Read-only contract for a pending operation's sign-in status and typed result.
 */
namespace Google
{
    internal interface FutureAPIImpl<T>
    {
        bool Pending { get; }
        GoogleSignInStatusCode Status { get; }
        T Result { get; }
    }
}

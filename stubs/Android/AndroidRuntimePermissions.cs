// Stand-in for the Android Runtime Permissions plugin: off an Android device the plugin reports every permission as
// granted, and so does this stand-in.
public static class AndroidRuntimePermissions
{
    public enum Permission { Denied = 0, Granted = 1, ShouldAsk = 2 }

    public static Permission CheckPermission(string permission) => Permission.Granted;

    public static Permission RequestPermission(string permission) => Permission.Granted;
}

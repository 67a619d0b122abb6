// Stand-in for the Firebase Unity SDK core (Firebase.FirebaseApp, DependencyStatus, FirebaseException) and
// Firebase.Extensions (ContinueWithOnMainThread). Plain: there is no Firebase project behind it; the app always
// reports its dependencies available, and main-thread continuations run at the end of the next engine frame.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase
{
    public enum DependencyStatus { Available, UnavailableDisabled, UnavailableInvalid, UnavilableMissing, UnavailablePermission, UnavailableUpdating, UnavailableUpdaterequired, UnavailableOther }

    public sealed class AppOptions
    {
        public Uri DatabaseUrl { get; set; }
        public string StorageBucket { get; set; }
        public string ProjectId { get; set; }
        public string ApiKey { get; set; }
        public string AppId { get; set; }
    }

    public sealed class FirebaseApp
    {
        static FirebaseApp s_Default;
        static readonly object s_Lock = new object();

        public string Name { get; }
        public AppOptions Options { get; } = new AppOptions();

        FirebaseApp(string name) { Name = name; }

        public static FirebaseApp DefaultInstance
        {
            // The default app is created here with an empty options object, whereas Firebase fills
            // the default app's options from the project's configuration file.
            get { lock (s_Lock) return s_Default ??= new FirebaseApp("__FIRAPP_DEFAULT"); }
        }

        /// <summary>
        /// Both dependency checks return Available at once without inspecting anything, whereas
        /// Firebase on Android verifies Google Play services and can try to update them.
        /// </summary>
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync() => Task.FromResult(DependencyStatus.Available);
        public static DependencyStatus CheckDependencies() => DependencyStatus.Available;

        static bool s_Hooked;
        /// <summary>Forgets the app, the accounts, the database and the storage when the engine is reset (a fresh run).</summary>
        internal static void HookReset()
        {
            lock (s_Lock)
            {
                if (s_Hooked) return;
                s_Hooked = true;
            }
            Engine.Resetting += () =>
            {
                lock (s_Lock) s_Default = null;
                Auth.FirebaseAuth.ResetAll();
                Database.FirebaseDatabase.ResetAll();
                Storage.FirebaseStorage.ResetAll();
                Analytics.FirebaseAnalytics.ResetAll();
                MainThread.Clear();
            };
        }
    }

    public class FirebaseException : Exception
    {
        public int ErrorCode { get; }
        public FirebaseException(int code, string message) : base(message) { ErrorCode = code; }
        public FirebaseException(int code, string message, Exception inner) : base(message, inner) { ErrorCode = code; }
    }

    /// <summary>Runs work on the engine's main thread, at the end of each frame.</summary>
    internal static class MainThread
    {
        static readonly ConcurrentQueue<Action> s_Queue = new ConcurrentQueue<Action>();
        static bool s_Hooked;
        static readonly object s_Lock = new object();

        public static void Post(Action a)
        {
            lock (s_Lock)
            {
                if (!s_Hooked) { s_Hooked = true; Engine.FrameEnded += Drain; }
            }
            s_Queue.Enqueue(a);
        }

        public static void Clear() { while (s_Queue.TryDequeue(out _)) { } }

        static void Drain()
        {
            int n = s_Queue.Count;
            for (int i = 0; i < n && s_Queue.TryDequeue(out Action a); i++)
            {
                try { a(); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }

    /// <summary>Creates tasks that complete later, off the caller's thread, as the SDK's do.</summary>
    internal static class Tasks
    {
        public static Task<T> Run<T>(Func<T> work)
        {
            FirebaseApp.HookReset();
            return Task.Run(work);
        }
        public static Task Run(Action work)
        {
            FirebaseApp.HookReset();
            return Task.Run(work);
        }
    }
}

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        public static Task ContinueWithOnMainThread(this Task task, Action<Task> continuation)
        {
            var done = new TaskCompletionSource<bool>();
            task.ContinueWith(t => MainThread.Post(() =>
            {
                try { continuation(t); done.SetResult(true); } catch (Exception e) { done.SetException(e); throw; }
            }));
            return done.Task;
        }

        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            var done = new TaskCompletionSource<bool>();
            task.ContinueWith(t => MainThread.Post(() =>
            {
                try { continuation(t); done.SetResult(true); } catch (Exception e) { done.SetException(e); throw; }
            }));
            return done.Task;
        }

        public static Task<TResult> ContinueWithOnMainThread<TResult>(this Task task, Func<Task, TResult> continuation)
        {
            var done = new TaskCompletionSource<TResult>();
            task.ContinueWith(t => MainThread.Post(() =>
            {
                try { done.SetResult(continuation(t)); } catch (Exception e) { done.SetException(e); throw; }
            }));
            return done.Task;
        }

        public static Task<TResult> ContinueWithOnMainThread<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuation)
        {
            var done = new TaskCompletionSource<TResult>();
            task.ContinueWith(t => MainThread.Post(() =>
            {
                try { done.SetResult(continuation(t)); } catch (Exception e) { done.SetException(e); throw; }
            }));
            return done.Task;
        }
    }
}

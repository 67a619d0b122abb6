// Stand-in for Unity's Android Java bridge (AndroidJavaObject, AndroidJavaClass). This machine runs no Android Java
// VM: as in the Unity player off Android, creating a Java object fails with an exception, which the game's callers
// catch. The members exist so that the calls compile.
using System;

namespace UnityEngine
{
    public class AndroidJavaObject : IDisposable
    {
        protected AndroidJavaObject() { }

        public AndroidJavaObject(string className, params object[] args)
        {
            throw new Exception("AndroidJavaObject " + className + ": no Android Java VM on this platform");
        }

        public void Call(string methodName, params object[] args) => throw NoVm(methodName);
        public T Call<T>(string methodName, params object[] args) => throw NoVm(methodName);
        public T GetStatic<T>(string fieldName) => throw NoVm(fieldName);
        public T CallStatic<T>(string methodName, params object[] args) => throw NoVm(methodName);

        static Exception NoVm(string member) => new Exception("Android Java " + member + ": no Android Java VM on this platform");

        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className)
        {
            throw new Exception("AndroidJavaClass " + className + ": no Android Java VM on this platform");
        }
    }
}

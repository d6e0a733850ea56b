// Stand-in for Il2CppInterop: in this managed stand-in there is no IL2CPP runtime, so types need
// no injection, Il2CppType.Of gives the managed type, and a delegate is converted by binding the
// target delegate type to the source delegate's Invoke. Not Il2CppInterop's code.
using System;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>() => typeof(T);
    }

    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Delegate
            => (TIl2Cpp)Delegate.CreateDelegate(typeof(TIl2Cpp), @delegate, "Invoke");
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Managed types are already known to the stand-in engine, so nothing is registered.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

/*
 * Keeps one IServiceProvider in static fields set by Init; Resolve reads _provider and casts
 * GetService's result to T, so Init must run first.
 */
using System;

public static class MyServiceLocator
{
    private static IServiceProvider _provider;

    public static IServiceProvider ServiceProvider;


    public static void Init(IServiceProvider provider)
    {
        _provider = provider;
        ServiceProvider = provider;
    }

    // Optional convenience method
    public static T Resolve<T>() => (T)_provider.GetService(typeof(T));
}

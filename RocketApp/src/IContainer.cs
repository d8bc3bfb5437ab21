using System;

namespace RocketApp
{
    // This is extremely simple container interface we use just to minimize the dependensies and app
    // startup time. Everything is temporary - this should be easy to replace with a proper container
    // if we need to.
    public interface IContainer
    {
        /// <summary>
        /// Per-request registrations yield a new instance on each GetInstance call.
        /// </summary>
        IContainer RegisterPerRequest<TService, TImplementation>();
        IContainer RegisterPerRequest<TService>(Func<TService> factory);
        /// <summary>
        /// Singleton registrations yield the same instance on every GetInstance call.
        /// </summary>
        IContainer RegisterSingleton<TService, TImplementation>();
        IContainer RegisterSingleton(Type serviceType, Type implementationType);
        IContainer RegisterSingleton<TService>(Func<TService> factory);
        /// <summary>
        /// Registers the implementation type as its own service type.
        /// </summary>
        IContainer RegisterSingleton<TImplementation>();
        /// <summary>
        /// The given object is returned as is, so it behaves as a singleton created by the caller.
        /// </summary>
        IContainer RegisterInstance<TService>(TService implementation);

        TService GetInstance<TService>();
        object GetInstance(Type serviceType);
    }
}

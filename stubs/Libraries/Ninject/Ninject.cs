// Ninject: a small working replacement of the Ninject library for the BeInTouch plug-in (container work handed on to Microsoft.Extensions.DependencyInjection).
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Ninject.Modules;

namespace Ninject
{
    public interface IKernel { T Get<T>(); }

    public interface IContext { }

    public interface IBindingToSyntax<T>
    {
        IBindingInSyntax<T> To<TImplementation>() where TImplementation : T;
        IBindingInSyntax<T> ToMethod(Func<IContext, T> method);
    }

    public interface IBindingInSyntax<T> { IBindingInSyntax<T> InSingletonScope(); }

    public class ActivationException : Exception { public ActivationException(string message, Exception inner = null) : base(message, inner) { } }

    internal interface IBinding { void Register(IServiceCollection services); }

    // Holds an instance apart from the container's own services (the container has an IServiceProvider of its own).
    internal sealed class Slot<T>
    {
        public Slot(object value) => Value = (T)(value ?? throw new ActivationException($"Error activating {typeof(T).Name}: the provider returned null."));
        public T Value { get; }
    }

    internal sealed class Binding<T> : IBinding, IBindingToSyntax<T>, IBindingInSyntax<T>, IContext
    {
        private Type _implementation = typeof(T);
        private Func<IContext, T> _method;
        private bool _singleton;

        public IBindingInSyntax<T> To<TImplementation>() where TImplementation : T { _implementation = typeof(TImplementation); return this; }
        public IBindingInSyntax<T> ToMethod(Func<IContext, T> method) { _method = method; return this; }
        public IBindingInSyntax<T> InSingletonScope() { _singleton = true; return this; }

        // The slot (singleton or transient) makes the instance, with constructor injection for To<>; T itself forwards to the slot.
        public void Register(IServiceCollection services)
        {
            services.Add(new ServiceDescriptor(typeof(Slot<T>),
                sp => new Slot<T>(_method != null ? _method(this) : ActivatorUtilities.CreateInstance(sp, _implementation)),
                _singleton ? ServiceLifetime.Singleton : ServiceLifetime.Transient));
            services.AddTransient(typeof(T), sp => sp.GetRequiredService<Slot<T>>().Value);
        }
    }

    public class StandardKernel : IKernel
    {
        private readonly ServiceProvider _provider;

        public StandardKernel(params NinjectModule[] modules)
        {
            var services = new ServiceCollection();
            foreach (var module in modules)
                foreach (var binding in module.OnLoad())
                    binding.Register(services);
            _provider = services.BuildServiceProvider();
        }

        public T Get<T>()
        {
            try
            {
                // An unbound concrete class gives ActivationException here, unlike Ninject, whose
                // StandardKernel binds such a class to itself and builds it; and when T has two
                // bindings, the one registered last wins, where Ninject throws ActivationException
                // for more than one matching binding.
                if (_provider.GetService<Slot<T>>() is Slot<T> slot)
                    return slot.Value;
            }
            catch (ActivationException) { throw; }
            catch (Exception e) { throw new ActivationException($"Error activating {typeof(T).Name}: {e.Message}", e); }
            throw new ActivationException($"Error activating {typeof(T).Name}: no matching bindings are available.");
        }
    }
}

namespace Ninject.Modules
{
    public abstract class NinjectModule : IDisposable
    {
        private readonly List<IBinding> _bindings = new List<IBinding>();

        public abstract void Load();

        public IBindingToSyntax<T> Bind<T>()
        {
            var binding = new Binding<T>();
            _bindings.Add(binding);
            return binding;
        }

        internal IBinding[] OnLoad() // each kernel loads the module afresh
        {
            _bindings.Clear();
            Load();
            return _bindings.ToArray();
        }

        public virtual void Dispose() => _bindings.Clear();
    }
}

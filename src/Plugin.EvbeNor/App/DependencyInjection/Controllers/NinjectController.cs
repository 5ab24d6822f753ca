/*
 * Wraps a Ninject kernel built from a module. The constructor stores the module and builds the
 * first kernel through ResetModule, and SetModule swaps in a kernel built from a different module.
 * Disposal releases only the module passed to the constructor.
 */
using Ninject;
using Ninject.Modules;
using System;

namespace Plugin.EvbeNor.App.DependencyInjection.Controllers
{
    public class NinjectController : IDisposable
    {
        public IKernel Kernel { get; private set; }

        private readonly NinjectModule Module;

        public NinjectController(NinjectModule module)
        {
            this.Module = module;

            this.ResetModule();
        }

        public void ResetModule()
        {
            // Each call builds a new StandardKernel, so singletons resolved from the previous
            // kernel are not shared with the new one.
            Kernel = new StandardKernel(Module);
        }

        public void SetModule(NinjectModule ninjectModule)
        {
            Kernel = new StandardKernel(ninjectModule);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Module?.Dispose();
            }
        }

        ~NinjectController()
        {
            Dispose(false);
        }
    }
}

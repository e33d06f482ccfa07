// Stand-in for the module framework's CalTestModule (Agilent.CalTest.ModuleCommon): the base of a
// module, which holds the services that the module and its host share and runs its operations.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Agilent.CalTest.ModuleCommon
{
    public abstract class CalTestModule
    {
        #region Member Variables
        private List<object> mServices = new List<object>();
        private ServiceSites mSites;
        #endregion

        /// <summary>
        /// Raised with the operation's number when an operation ends, even by a throw.
        /// </summary>
        public event Action<int> OperationComplete;

        protected CalTestModule()
        {
            mSites = new ServiceSites(this);
            AddService(new ConfigurationService());
            AddService(new StatusService());
        }

        /// <summary>
        /// A component is sited here, so that its own GetService reaches the module's services.
        /// </summary>
        public void AddService(object service)
        {
            mServices.Add(service);
            if (service is IComponent)
                mSites.Add((IComponent)service);
        }

        /// <summary>
        /// The first service that is of the type asked for, so that a framework base type and the
        /// host's subclass of it give the same object; null when none is.
        /// </summary>
        public object GetService(Type serviceType)
        {
            foreach (object service in mServices)
            {
                if (serviceType.IsInstanceOfType(service))
                    return service;
            }
            return null;
        }

        public CalTestStatusEnum Perform(int operationID, object[] args)
        {
            try
            {
                return PerformOperation(operationID, args);
            }
            finally
            {
                if (OperationComplete != null)
                    OperationComplete(operationID);
            }
        }

        protected abstract CalTestStatusEnum PerformOperation(int operationID, object[] args);

        /// <summary>
        /// The container's sites ask it for services, and it hands the question on to the module.
        /// </summary>
        private class ServiceSites : Container
        {
            private CalTestModule mModule;

            public ServiceSites(CalTestModule module)
            {
                mModule = module;
            }

            protected override object GetService(Type service)
            {
                return mModule.GetService(service) ?? base.GetService(service);
            }
        }
    }
}

/*
 * Client proxy for the main update service; each operation forwards straight to the WCF channel,
 * so its faults and timeouts come from the binding that ConnectToHost sets up.
 */
using System;
using MsiGen.Core;
using UpdaterService;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ZalleTec
{
    class UpdaterServiceProxy : ClientBase<IUpdaterService>, IUpdaterService
    {
        #region IUpdaterService Members

        public UpdaterServiceProxy(string endpointName) : base(endpointName)
        {
        }
        public UpdaterServiceProxy(string endpointName, EndpointAddress endpointAddress) : base(endpointName, endpointAddress)
        {
        }
        /// <summary>
        /// The constructor InstallClientCore uses, with the binding and address built in code
        /// rather than read from configuration.
        /// </summary>
        public UpdaterServiceProxy(Binding binding, EndpointAddress endpointAddress) : base(binding, endpointAddress)
        {
        }
        public Collection<InstallationSet> GetInstallationSets()
        {
            return Channel.GetInstallationSets();
        }

        public Collection<InstallationSetFile> GetInstallationSetFiles(Guid installationSetId)
        {
            return Channel.GetInstallationSetFiles(installationSetId);
        }

        /// <summary>
        /// Returns the whole installer as one buffered array, limited by the binding's message and
        /// array quotas.
        /// </summary>
        public byte[] GetInstallationFile(Guid installationSetId)
        {
            return Channel.GetInstallationFile(installationSetId);
        }

        public string GetInstallationFileStatus(Guid installationSetId)
        {
            return Channel.GetInstallationFileStatus(installationSetId);
        }

        public void LogClientMessage(string message)
        {
            Channel.LogClientMessage(message);
        }

        #endregion
    }
}

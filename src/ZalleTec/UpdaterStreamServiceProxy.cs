/*
 * Client proxy for the streamed download service; it forwards each call to the channel and is
 * built by InstallClientCore over a streamed binding at the "/stream" address.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using UpdaterService;

namespace ZalleTec
{
    class UpdaterStreamServiceProxy : ClientBase<IUpdaterStreamService>, IUpdaterStreamService
    {
        #region IUpdaterStreamService Members
        
        public UpdaterStreamServiceProxy(string endpointName) : base(endpointName)
        {
        }
        public UpdaterStreamServiceProxy(string endpointName, EndpointAddress endpointAddress) : base(endpointName, endpointAddress)
        {
        }
        public UpdaterStreamServiceProxy(Binding binding, EndpointAddress endpointAddress) : base(binding, endpointAddress)
        {
        }
        /// <summary>
        /// Fetched separately because Download needs this total to turn bytes read into a
        /// percentage.
        /// </summary>
        public long GetInstallationFileStreamLength(Guid installationSetId)
        {
            return Channel.GetInstallationFileStreamLength(installationSetId);
        }

        public Stream GetInstallationFileStream(Guid installationSetId)
        {
            return Channel.GetInstallationFileStream(installationSetId);
        }
        #endregion
    }
}

// Stand-in for the update server's service contracts (namespace UpdaterService), whose
// assembly can't be had. Only the operations that the client calls are declared.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.ServiceModel;
using MsiGen.Core;

namespace UpdaterService
{
    [ServiceContract]
    public interface IUpdaterService
    {
        [OperationContract]
        Collection<InstallationSet> GetInstallationSets();

        [OperationContract]
        Collection<InstallationSetFile> GetInstallationSetFiles(Guid installationSetId);

        [OperationContract]
        byte[] GetInstallationFile(Guid installationSetId);

        [OperationContract]
        string GetInstallationFileStatus(Guid installationSetId);

        [OperationContract]
        void LogClientMessage(string message);
    }

    [ServiceContract]
    public interface IUpdaterStreamService
    {
        [OperationContract]
        long GetInstallationFileStreamLength(Guid installationSetId);

        [OperationContract]
        Stream GetInstallationFileStream(Guid installationSetId);
    }
}

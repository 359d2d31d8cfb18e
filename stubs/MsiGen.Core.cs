// Stand-in for the update server's data contracts (namespace MsiGen.Core), whose assembly
// can't be had. Only the members that the client reads are declared.
using System;
using System.Runtime.Serialization;

namespace MsiGen.Core
{
    [DataContract]
    public class InstallationSet
    {
        [DataMember]
        public Guid ID { get; set; }

        [DataMember]
        public string Product { get; set; }

        [DataMember]
        public Version Version { get; set; }

        [DataMember]
        public string ProductWithDesc { get; set; }
    }

    [DataContract]
    public class InstallationSetFile
    {
    }
}

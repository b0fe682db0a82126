/*
 * Serializable connection and logging preferences, read from and saved to the preferences file.
 * Every member is always written, and the field initializers are the defaults used when no file
 * can be read.
 */
using System;
using System.Runtime.Serialization;

namespace XPlane10
{

    [DataContract(Namespace = "http://schemas.spadnext.com/")]    
    [Serializable]
    public class ServiceWorkerPrefs
    {
        [DataMember(EmitDefaultValue = true)]
        public bool LocalConnection = true;
        [DataMember(EmitDefaultValue = true)]
        public string ServerHost = "127.0.0.1";
        [DataMember(EmitDefaultValue = true)]
        public int ServerPort = 8181;
        [DataMember(EmitDefaultValue = true)]
        public string LogLevel = "Info";
        [DataMember(EmitDefaultValue = true)]
        public bool NoShoutout = false;

    }
}

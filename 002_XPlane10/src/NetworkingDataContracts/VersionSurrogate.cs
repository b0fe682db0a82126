using System;

namespace NetworkingDataContracts
{
    public class VersionSurrogate
    {
        public static implicit operator VersionSurrogate(Version value)
        {
            return new VersionSurrogate
            {
                Version = value != null ? value.ToString() : "0.0.0.0"
            };
        }

        /// <summary>
        /// Parse throws if Version holds text that is not a version string.
        /// </summary>
        public static implicit operator Version(VersionSurrogate value)
        {
            return System.Version.Parse(value.Version);
        }

        public string Version
        {
            get;
            set;
        }
    }
}

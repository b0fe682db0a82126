using System;

namespace NetworkingDataContracts
{
    public class VersionSurrogate
    {
        public string Version { get; set; }

        public static implicit operator VersionSurrogate(Version value)
        {
            return new VersionSurrogate
            {
                Version = value != null ? value.ToString() : "0.0.0.0"
            };
        }

        public static implicit operator Version(VersionSurrogate value)
        {
            // This throws if value or its string is null or not a version.
            return System.Version.Parse(value.Version);
        }
    }
}

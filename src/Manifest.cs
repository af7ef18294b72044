using System.Runtime.Serialization;

namespace ValriVio
{
    /// <summary>The signed update manifest; Package is the zip form of the same version.</summary>
    [DataContract]
    sealed class Manifest
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "url")] public string Url;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "signature")] public string Signature;
        /// <summary>
        /// The same shape nested once, so the zip form carries its own url, hash, size and
        /// signature.
        /// </summary>
        [DataMember(Name = "package")] public Manifest Package;
    }
}

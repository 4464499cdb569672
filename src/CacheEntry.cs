/*
 * Holds one cache record's relative path, serialized under JSON key relativePath.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

[DataContract]
internal sealed class CacheEntry {
    [DataMember(Name = "relativePath")] public string RelativePath { get; set; }
}

/*
 * Data record for one process: its file path, ids, parent id, timestamp and name. Because the
 * class carries DataContract, both Newtonsoft.Json and data contract serialization pick up only
 * the DataMember properties, under the camelCase names given.
 */
using System;

using Newtonsoft.Json;

using System.Runtime.Serialization;

namespace Ixtelin.GameScannerCommon
{
    [DataContract]
    public class ProcessInfo
    {
        public ProcessInfo(string filePath, int processId, int parentProcessId, DateTime timestamp, string windowTitle, string initialProcessName)
        {
            FilePath = filePath;
            ProcessId = processId;
            ParentProcessId = parentProcessId;
            Timestamp = timestamp;
            // ProcessName is filled from the windowTitle argument.
            ProcessName = windowTitle;
            InitialProcessName = initialProcessName;
        }

        [DataMember]
        [JsonProperty(PropertyName = "filePath")]
        public string FilePath { get; set; }
        /// <summary>
        /// Without DataMember this property is not serialized, and ToString leaves it out too.
        /// </summary>
        public string InitialProcessName { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "parentProcessId")]
        public int ParentProcessId { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "processId")]
        public int ProcessId { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "processName")]
        public string ProcessName { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "timestamp")]
        public DateTime Timestamp { get; set; }
        public override string ToString()
        {
            return $"FilePath: {FilePath}, ParentProcessId: {ParentProcessId}, ProcessId: {ProcessId}, ProcessName: {ProcessName}, Timestamp: {Timestamp}";
        }
    }
}

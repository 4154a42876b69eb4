/*
 * A data contract named "postdata" whose lowercase member names are also its serialized keys,
 * since no DataMember sets a Name. Every field, date and setup_version included, is kept as a raw
 * string.
 */
using System.Runtime.Serialization;

namespace GalsaTix.Updates
{
    [DataContract(Name = "postdata")]
    class postdata
    {
        [DataMember]
        public int id { get; set; }

        [DataMember]
        public string title { get; set; }

        [DataMember]
        public string permalink { get; set; }

        [DataMember]
        public string content { get; set; }

        [DataMember]
        public string date { get; set; }

        [DataMember]
        public string author { get; set; }

        [DataMember]
        public string setup_version { get; set; }

        [DataMember]
        public string setup_file { get; set; }
    }
}

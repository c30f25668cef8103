/*
 * A data-contract holder for six strings describing an error reply (status, title, cause, action,
 * error and its description), with no logic of its own.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider
{
    [DataContract]
    public class HereMapExceptionData
    {
        [DataMember]
        public string Status { get; set; }
        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Cause { get; set; }

        [DataMember]
        public string Action { get; set; }

        [DataMember]
        public string Error { get; set; }
        
        [DataMember]
        public string Error_Description { get; set; }

    }
}

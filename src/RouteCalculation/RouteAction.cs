/*
 * One step of a route: action and instruction text, an ActionDirection, and integer duration,
 * length and offset.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]
    public class RouteAction
    {
        [DataMember]
        public string action { get; set; }

        [DataMember]
        public int duration { get; set; }

        [DataMember]
        public string instruction { get; set; }

        [DataMember]
        public int offset { get; set; }

        [DataMember]
        public ActionDirection direction { get; set; }

        [DataMember]
        public int length { get; set; }
    }
}

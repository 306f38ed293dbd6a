// Stand-in for FluorineFx, which no package registry here serves: only what AmfFileDecoder calls.
using System.Collections.Generic;

namespace FluorineFx.IO
{
    /// <summary>
    /// The bodies of one AMF message; its headers are read and dropped.
    /// </summary>
    public class AMFMessage
    {
        public List<AMFBody> Bodies { get; } = new List<AMFBody>();

        public int BodyCount
        {
            get { return Bodies.Count; }
        }
    }

    /// <summary>
    /// One body of an AMF message: the value it carries.
    /// </summary>
    public class AMFBody
    {
        public object Content { get; set; }
    }
}

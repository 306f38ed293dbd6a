// Stand-in for FluorineFx, which no package registry here serves: only what AmfFileDecoder calls.
using System.Collections.Generic;

namespace FluorineFx
{
    /// <summary>
    /// An AMF object keyed by field name. Reading a missing key throws, as a dictionary does.
    /// </summary>
    public class ASObject : Dictionary<string, object>
    {
    }
}

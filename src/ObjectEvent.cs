using System;

namespace System.SmProPub.Event {
    /// <summary>
    /// The base of every event's data that the network classes raise.
    /// </summary>
    public class ObjectEvent : EventArgs {
    }
}

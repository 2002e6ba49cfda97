/*
 * The states a SerialHelper's port can be in. Open and Close follow the port itself; callers set
 * Reading or Operating to keep the idle timer from closing the port.
 */
namespace RealProtocolSelector.Models;

public enum SerialState
{
    Close,
    Open,
    Reading,
    Operating
}

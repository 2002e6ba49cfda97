/*
 * The byte order of a multi-byte value in a meter reply, as BytesExtension reads it.
 */
namespace RealProtocolSelector.Models;

public enum Endian
{
    Big,
    Little
}

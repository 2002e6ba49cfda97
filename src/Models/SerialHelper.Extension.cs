/*
 * Byte-array helpers that decode meter replies into hex text, a four-byte custom float, BCD
 * integers, signed magnitudes and big- or little-endian IEEE values. They also compute the Modbus
 * CRC that the query builders append. Offsets count from the first byte of the whole reply.
 */
using System;
using System.Linq;
using System.Text;

namespace RealProtocolSelector.Models;

static class BytesExtension
{
    public static string ConvertToString(this byte[] data, int offset, int length)
    {
        StringBuilder str = new StringBuilder();
        for (int i = 0; i < length; i++)
        {
            str.Append(data[offset + i].ToString("X2"));
        }

        return str.ToString();
    }

    public static float ConvertToValtatiaSingle(this byte[] data, int offset)
    {
        float exp = 0;
        float mant = 0;
        // Byte 0 is a two's-complement exponent, so 0xFE gives -2. Bytes 1 to 3 hold a sign bit
        // and a 23-bit magnitude divided by 8388608, which is 2^23. For example, 01 40 00 00 gives
        // exp 1 and mant 0x400000 / 2^23 = 0.5, and 0.5 × 2 = 1.0.
        exp = (data[offset] & 0x80) >= 0x80 ? (0xFF - data[offset] + 1) * -1 : data[offset];
        mant = ((data[offset + 1] & 0x80) >= 0x80)
            ? (-1 * (data[offset + 3] + (data[offset + 2] << 0x08) + ((data[offset + 1] & 0x7F) << 0x10)))
            : (data[offset + 3] + (data[offset + 2] << 0x08) + (data[offset + 1] << 0x10));
        return mant / 8388608.0f * (float)Math.Pow(2, exp);
    }

    public static long ConvertToBcd(this byte[] data, int offset, int length, Endian endian = Endian.Big)
    {
        byte[] buff;
        if (endian == Endian.Big)
        {
            buff = data.Skip(offset).Take(length).ToArray();
        }
        else
        {
            buff = data.Skip(offset).Take(length).Reverse().ToArray();
        }

        // Treats each nibble as a decimal digit: 12 34 becomes "1234" and then 1234. A nibble
        // above 9 makes the text non-decimal, and ToInt64 throws.
        return Convert.ToInt64(ConvertToString(buff, 0, buff.Length));
    }

    public static double ConvertToBcdValtatiaSingle(this byte[] data, int offset)
    {
        // The two BCD bytes count millions: 00 05 followed by a float of 12.5 gives 5000012.5.
        return ConvertToBcd(data, offset, 2) * 1000000.0 + ConvertToValtatiaSingle(data, offset + 2);
    }

    public static byte[] CalculateCrc(this byte[] data, int offset, int length)
    {
        // CRC-16/MODBUS: it starts at 0xFFFF, uses the reflected polynomial 0xA001, and is
        // returned low byte first as Modbus frames place it.
        int crc = 0xffff;
        for (int n = 0; n < length; n++)
        {
            crc = crc ^ data[offset + n];
            for (int i = 0; i < 8; i++)
            {
                int lowBit = crc & 1;
                crc = crc >> 1;
                crc = crc & 0x7fff;
                if (lowBit == 1)
                    crc = crc ^ 0xa001;
            }
        }

        return new[] { (byte)crc, (byte)(crc >> 8) };
    }

    public static long ConvertToMargin(this byte[] data, int offset, int length)
    {
        int sign = (data[offset] == 0) ? 1 : -1;
        var buff = data.Skip(offset + 1).Take(length - 1).ToArray();
        long ret = buff[0];
        for (int i = 1; i < buff.Length; i++)
        {
            ret <<= 8;
            ret += buff[i];
        }

        return sign * ret;
    }

    public static float ConvertToSingle(this byte[] data, int offset, Endian endian = Endian.Big)
    {
        if (endian == Endian.Little)
            return BitConverter.ToSingle(data, offset);
        // BitConverter reads in host byte order. On a little-endian host, this reversal turns
        // big-endian reply bytes into the right value.
        return BitConverter.ToSingle(data.Skip(offset).Take(4).Reverse().ToArray(), 0);
    }

    public static double ConvertToDouble(this byte[] data, int offset, Endian endian = Endian.Big)
    {
        if (endian == Endian.Little)
            return BitConverter.ToDouble(data, offset);
        return BitConverter.ToDouble(data.Skip(offset).Take(8).Reverse().ToArray(), 0);
    }
}

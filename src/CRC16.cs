/// <summary>
/// CRC-16 with polynomial 0x1021 and start value 0, fed bit by bit with the most significant bit
/// first.
/// </summary>
public static class CRC16
{
    public static ushort Update(ushort crcIn, byte byteIn)
    {
        uint crc = crcIn;
        // The 0x100 bit is a sentinel. The loop ends after exactly 8 shifts, when it reaches bit
        // 16.
        uint indata = (uint)(byteIn | 0x100);
        do
        {
            crc <<= 1;
            indata <<= 1;
            if ((indata & 0x100) > 0)
                crc++;
            if ((crc & 0x10000) > 0)
                crc ^= 0x1021;
        }
        while (!((indata & 0x10000) > 0));

        return (ushort)(crc & 0xffff);
    }

    // processes the specified block of memory through the Update()
    // mechanism and zero terminates the end.
    public static ushort Compute(byte[] data, int offset, int length)
    {
        ushort crc = 0x0000;     // initial value

        // calculate for given block
        for (int i = 0; i < length; i++) crc = Update(crc, data[offset + i]);

        // forcibly input a 16-bit null
        crc = Update(crc, 0);
        // Feeding two zero bytes flushes the register, so the result is the augmented CRC as
        // YModem expects it.
        crc = Update(crc, 0);
        return crc;               // return final CRC register value
    }
}

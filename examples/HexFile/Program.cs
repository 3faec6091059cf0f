/*
 * Converts a raw binary into Intel HEX rows of 32 bytes each, addressed from 0x08000000, and
 * writes both OUT.hex and OUT.bin. It then reads the hex back and prints the byte count, the start
 * address and whether the result equals the padded data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SerialOperation;

namespace HexFile
{
    /// <summary>
    /// 例子：把 .bin 文件写成 Intel HEX（起始地址 0x08000000）和 .bin，再读回 hex 比较
    /// 用法：HexFile IN.bin OUT（写出 OUT.hex 与 OUT.bin）
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: HexFile IN.bin OUT");
                return 2;
            }
            FileOperation fileOperation = new FileOperation();
            byte[] bin = fileOperation.ReadFile(args[0], new byte[4]);
            //按 32 字节一行补齐 0xFF
            byte[] data = Enumerable.Repeat((byte)0xFF, (bin.Length + 31) / 32 * 32).ToArray();
            // Rounds up to whole rows. For example, a 70-byte image gives (70+31)/32*32 = 96
            // bytes, and only the last 26 keep the 0xFF fill after the copy.
            bin.CopyTo(data, 0);

            List<string> lines = new List<string>();
            uint address = 0x08000000;
            for (int pos = 0; pos < data.Length; pos += 32)
            {
                // Reversing gives big-endian bytes on a little-endian host, so pos 0x40 yields
                // {08,00,00,40}: add[0..1] are the upper 16 bits and add[2..3] the lower.
                byte[] add = BitConverter.GetBytes(address + (uint)pos).Reverse().ToArray();
                //高 16 位地址变化时写 04 记录
                if (pos == 0 || (add[2] == 0 && add[3] == 0))
                {
                    // The lower 16 bits are zero only at each 64 KiB boundary. For example, pos
                    // 0x10000 gives 0x08010000 and a new type-04 record carrying 08 01.
                    lines.Add(fileOperation.GetPageHead(new byte[] { 0x02, 0x00, 0x00, 0x04, add[0], add[1] }));
                }
                lines.Add(fileOperation.GetPageStr(data, add, pos));
            }
            fileOperation.WriteHexFile(args[1] + ".hex", lines);
            // The .bin gets the unpadded image, while the .hex rows carry the 0xFF padding.
            fileOperation.WriteBinFile(args[1] + ".bin", new List<byte[]> { bin });

            byte[] startAdd = new byte[4];
            // The read-back is compared with data, not bin, because the hex includes the padding.
            byte[] readBack = fileOperation.ReadFile(args[1] + ".hex", startAdd);
            Console.WriteLine(readBack.Length + " bytes at 0x" + BitConverter.ToString(startAdd).Replace("-", "")
                + (readBack.SequenceEqual(data) ? ", match" : ", no match"));
            // Returns 0 even on a mismatch; only the printed line tells.
            return 0;
        }
    }
}

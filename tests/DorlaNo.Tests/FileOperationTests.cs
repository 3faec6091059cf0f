/*
 * Checks FileOperation against hand-written Intel HEX files in the shared temporary directory. It
 * covers 0xFF gap filling, type-04 base-address records, the start address returned through the
 * startAdd buffer, the two error messages, and that hex and bin files written by FileOperation
 * read back unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SerialOperation;
using Xunit;

namespace DorlaNo.Tests
{
    public class FileOperationTests
    {
        private FileOperation fileOperation = new FileOperation();

        private string Write(string name, params string[] lines)
        {
            string path = Path.Combine(TestBoard.Dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void ReadFileFillsGapsPadsAndFollowsEachBaseAddress()
        {
            // Data spans 0x0800FFF8 to 0x08010004, crossing a 64 KiB boundary through the second
            // 04 record. Two 2-byte gaps (FFFC–FFFD and 0x08010000–01) become 0xFF.
            string hex = Write("rules.hex",
                ":020000040800F2",
                ":04FFF800112233445B",
                ":02FFFE00556646",
                ":020000040801F1",
                ":0300020077889963",
                ":00000001FF");
            byte[] startAdd = new byte[4];

            byte[] data = fileOperation.ReadFile(hex, startAdd);

            Assert.Equal(new byte[] { 0x08, 0x00, 0xFF, 0xF8 }, startAdd);
            // 13 bytes of span come back as 16, the last three 0xFF, while the 4-byte file below
            // comes back at 4.
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0xFF, 0xFF, 0x55, 0x66, 0xFF, 0xFF, 0x77, 0x88, 0x99, 0xFF, 0xFF, 0xFF }, data);

            //首行就是数据记录：没有 04 记录，高 16 位为 0
            string plain = Write("plain.hex", ":0400100011223344AE", ":00000001FF");
            startAdd = new byte[4];
            // With no 04 record, offset 0x0010 alone gives start address 00000010.
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, fileOperation.ReadFile(plain, startAdd));
            Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x10 }, startAdd);
        }

        [Fact]
        public void ReadFileRejectsAnEmptyFileAndALineWithoutColon()
        {
            string empty = Write("empty.hex");
            string bad = Write("bad.hex", ":020000040800F2", "10100000");

            // ThrowsAny accepts any exception type, so only the message is pinned. The second file
            // fails on its data line, which has no ':'.
            Assert.Equal("文件为空", Assert.ThrowsAny<System.Exception>(() => fileOperation.ReadFile(empty, new byte[4])).Message);
            Assert.Equal("文件格式不正确", Assert.ThrowsAny<System.Exception>(() => fileOperation.ReadFile(bad, new byte[4])).Message);
        }

        [Fact]
        public void WrittenFilesReadBackToTheSameBytes()
        {
            byte[] data = Enumerable.Range(0, 64).Select(i => (byte)(i * 7)).ToArray();
            string head = fileOperation.GetPageHead(new byte[] { 0x02, 0x00, 0x00, 0x04, 0x08, 0x00 });
            // F2 is the two's complement of 02+00+00+04+08+00 = 0x0E.
            Assert.Equal(":020000040800F2\r\n", head);
            string hex = Path.Combine(TestBoard.Dir, "written.hex");
            string bin = Path.Combine(TestBoard.Dir, "written.bin");

            // Two 32-byte rows from offsets 0 and 32, at 0x08001000 and 0x08001020, cover all 64
            // bytes, so reading back adds no padding.
            fileOperation.WriteHexFile(hex, new List<string>
            {
                head,
                fileOperation.GetPageStr(data, new byte[] { 0x08, 0x00, 0x10, 0x00 }, 0),
                fileOperation.GetPageStr(data, new byte[] { 0x08, 0x00, 0x10, 0x20 }, 32),
            });
            // The bin is written in two chunks and must read back as one contiguous image.
            fileOperation.WriteBinFile(bin, new List<byte[]> { data.Take(32).ToArray(), data.Skip(32).ToArray() });

            byte[] startAdd = new byte[4];
            Assert.Equal(data, fileOperation.ReadFile(hex, startAdd));
            Assert.Equal(new byte[] { 0x08, 0x00, 0x10, 0x00 }, startAdd);
            Assert.Equal(data, fileOperation.ReadFile(bin, new byte[4]));
        }
    }
}

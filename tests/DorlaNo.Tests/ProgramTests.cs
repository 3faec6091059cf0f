using System.IO;
using System.Linq;
using SerialOperation;
using Xunit;

namespace DorlaNo.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Base 0x0800 with 16 bytes at 0x1000 and 12 at 0x1028, leaving a 24-byte gap from 0x1010
        /// to 0x1027.
        /// </summary>
        private static readonly string[] AppHex =
        {
            ":020000040800F2",
            ":10100000000102030405060708090A0B0C0D0E0F68",
            ":0C10280028292A2B2C2D2E2F303132339A",
            ":00000001FF",
        };

        [Fact]
        public void MainFlashesTheApplicationAtItsStartAddress()
        {
            string kernel = Path.Combine(TestBoard.Dir, "kernel.bin");
            string app = Path.Combine(TestBoard.Dir, "app.hex");
            File.WriteAllBytes(kernel, TestBoard.Kernel(40));
            File.WriteAllLines(app, AppHex);
            var board = TestBoard.Start(out string link, out string flash);

            // The baud rate is left at its default, and -q suppresses progress output.
            Assert.Equal(0, Program.Main(new[] { "-p", link, "-k", kernel, "-a", app, "-q" }));

            byte[] startAdd = new byte[4];
            // The expected image comes from ReadFile, so the gap filling is not restated here.
            byte[] expected = new FileOperation().ReadFile(app, startAdd);
            Assert.Equal(expected, File.ReadAllBytes(flash));
            Assert.Equal(0x08001000, board.Flash.Keys.First());
            Assert.Equal(new byte[] { 0x08, 0x00, 0x10, 0x00 }, startAdd);
        }

        [Fact]
        public void MainReportsAPortThatCannotOpenAndAKernelThatIsNotABootImage()
        {
            string kernel = Path.Combine(TestBoard.Dir, "notkernel.bin");
            File.WriteAllBytes(kernel, new byte[] { 0xAA, 0x09, 0x00, 0x00 });
            TestBoard.Start(out string link, out _);
            StringWriter error = new StringWriter();
            // Standard error is captured in one writer and restored in finally; each Contains
            // checks for the newest message.
            TextWriter standardError = System.Console.Error;
            System.Console.SetError(error);
            try
            {
                // The port path does not exist. The kernel file doubles as the application because
                // Main stops before reading it.
                Assert.NotEqual(0, Program.Main(new[] { "-p", Path.Combine(TestBoard.Dir, "none"), "-k", kernel, "-a", kernel }));
                Assert.Contains("Could not open port", error.ToString());
                Assert.NotEqual(0, Program.Main(new[] { "-p", link, "-k", kernel, "-a", kernel }));
                Assert.Contains("Kernel format is not supported", error.ToString());
            }
            finally
            {
                System.Console.SetError(standardError);
            }
        }
    }
}

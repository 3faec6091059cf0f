using System.Collections.Generic;
using System.IO;
using System.Linq;
using SerialOperation;
using Stubs;
using Xunit;

namespace DorlaNo.Tests
{
    public class FlasherCtrlTests
    {
        private SerialPortClient rS232 = new SerialPortClient();

        [Fact]
        public void JudgKernelFormatNeedsKeyAA08AndEnd0000()
        {
            // A null client suffices, since only the image bytes are inspected here.
            FlasherCtrl ctrl = new FlasherCtrl(null);
            Assert.True(ctrl.JudgKernelFormat(TestBoard.Kernel(5)));
            // Wrong key (AA 09) with a proper 00 00 end, then the right key with an end of 01
            // instead of 00.
            Assert.False(ctrl.JudgKernelFormat(new byte[] { 0xAA, 0x09, 0x01, 0x00, 0x00 }));
            Assert.False(ctrl.JudgKernelFormat(new byte[] { 0xAA, 0x08, 0x01, 0x00, 0x01 }));
        }

        [Fact]
        public void DownLoadBinFileSendsTheLastShortBlock()
        {
            // Kernel(60) is 30 + 2*60 = 150 bytes; Connect without a kernel leaves the board
            // echoing kernel bytes.
            byte[] image = TestBoard.Kernel(60);    //150 字节
            FlasherCtrl ctrl = TestBoard.Connect(rS232, false, out Board board, out _);
            List<string> progress = new List<string>();
            ctrl.updatePrgBar = (current, total) => progress.Add(current + "/" + total);

            ctrl.DownLoadBinFile(image);
            //板子已在 flash 内核里，回的是 ACK 而不是回显
            System.Exception wrongEcho = Assert.ThrowsAny<System.Exception>(() => ctrl.DownLoadBinFile(new byte[] { 0x00 }));
            rS232.ClosePort();

            Assert.Equal(image, board.Kernel);
            Assert.Equal("flash", board.Stage);
            Assert.Equal(new[] { "1/2", "2/2" }, progress);
            Assert.StartsWith("WriteFileFail", wrongEcho.Message);
        }

        [Fact]
        public void DownLoadHexFileWritesEveryByteAtItsAddress()
        {
            byte[] data = new byte[70];
            new System.Random(1).NextBytes(data);
            FlasherCtrl ctrl = TestBoard.Connect(rS232, true, out Board board, out string flash);
            ctrl.speed = 2;

            // The flash file spans the lowest to highest stored address, so equality with the 70
            // bytes shows each byte landed at 0x08002000 plus its offset with no gap.
            ctrl.DownLoadHexFile(data, new byte[] { 0x08, 0x00, 0x20, 0x00 });
            rS232.ClosePort();

            Assert.Equal(data, File.ReadAllBytes(flash));
            Assert.Equal(0x08002000, board.Flash.Keys.First());
        }

        [Fact]
        public void StopRunReturnsBeforeABlockIsSent()
        {
            FlasherCtrl ctrl = TestBoard.Connect(rS232, false, out Board board, out _);
            // stopRun is static and is reset in finally so later tests run normally.
            FlasherCtrl.stopRun = true;
            try
            {
                ctrl.DownLoadBinFile(TestBoard.Kernel(0));
                ctrl.DownLoadHexFile(new byte[16], new byte[4]);
            }
            finally
            {
                FlasherCtrl.stopRun = false;
                rS232.ClosePort();
            }
            // The board is still in its kernel stage, so any byte sent by either call would have
            // appeared in board.Kernel.
            Assert.Empty(board.Kernel);
        }

        [Fact]
        public void DownLoadFileEchoesTheImageAndFailsOnAWrongEcho()
        {
            byte[] image = TestBoard.Kernel(3);
            FlasherCtrl ctrl = TestBoard.Connect(rS232, false, out Board board, out _);
            List<string> progress = new List<string>();
            ctrl.updatePrgBar = (current, total) => progress.Add(current + "/" + total);

            // Kernel(3) is 36 bytes, so the single progress report is 100+36 = 136 out of 1000.
            Assert.True(ctrl.DownLoadFile(image, 1000, 100));
            Assert.Equal(image, board.Kernel);
            Assert.Equal(new[] { (100 + image.Length) + "/1000" }, progress);
            //板子已在 flash 内核里，回的是 ACK 而不是回显
            Assert.False(ctrl.DownLoadFile(new byte[] { 0x00 }, 1, 0));
            rS232.ClosePort();
        }
    }
}

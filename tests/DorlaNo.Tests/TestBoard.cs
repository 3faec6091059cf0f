using System;
using System.IO;
using SerialOperation;
using Stubs;
using Xunit;

// SerialPortClient 的串口是静态的：用到串口的测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorlaNo.Tests
{
    /// <summary>
    /// 每个测试一块新的板子替身，开在临时目录里
    /// </summary>
    public static class TestBoard
    {
        /// <summary>
        /// Created once when the class is first used; every test writes its files here.
        /// </summary>
        public static string Dir = Directory.CreateTempSubdirectory("dorlano").FullName;

        /// <summary>
        /// 引导映像：key AA 08、保留字、入口地址，一个 words 个字的块（words 为 0 时没有块，共 24 字节），大小 0 结束
        /// </summary>
        public static byte[] Kernel(int words)
        {
            // With words 0, bytes 22–23 stay zero, so the header itself ends the kernel. Otherwise
            // the image is 24 header + 4 address + 2*words + 2 zero end bytes, e.g. 60 words gives
            // 150.
            byte[] image = new byte[words == 0 ? 24 : 30 + 2 * words];
            image[0] = 0xAA;
            image[1] = 0x08;
            if (words != 0)
            {
                // The size word is little-endian, as Board reads it.
                image[22] = (byte)words;
                image[23] = (byte)(words >> 8);
                // Seeding with words makes equal sizes give equal content; the last two bytes stay
                // zero as the end marker.
                new Random(words).NextBytes(image.AsSpan(24, 4 + 2 * words));
            }
            return image;
        }

        public static Board Start(out string link, out string flash)
        {
            // A fresh name per board keeps links and flash files from colliding.
            string name = Guid.NewGuid().ToString("N");
            link = Path.Combine(Dir, name + ".tty");
            flash = Path.Combine(Dir, name + ".flash");
            return Board.Start(link, flash);
        }

        /// <summary>
        /// 开一块板子、打开串口并锁定波特率；loadKernel 时再加载最短内核，使板子进入 flash 内核
        /// </summary>
        public static FlasherCtrl Connect(SerialPortClient rS232, bool loadKernel, out Board board, out string flash)
        {
            board = Start(out string link, out flash);
            rS232.OpenPort(link, "115200", 3);
            Assert.True(rS232.SerialPortConnected);
            FlasherCtrl ctrl = new FlasherCtrl(rS232);
            // The handshake moves the board from its rom stage to echoing kernel bytes.
            ctrl.SendHandShakeCode();
            if (loadKernel)
            {
                // Kernel(0)'s zero size word switches the board to its flash stage.
                ctrl.DownLoadBinFile(Kernel(0));
            }
            return ctrl;
        }
    }
}

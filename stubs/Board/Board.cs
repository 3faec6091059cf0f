/*
 * Answers the flashing protocol itself over a pseudo-terminal. Received kernel bytes are only
 * echoed and counted until the zero-size block that ends them, and are never run. The write frames
 * that follow are checked and stored by this class, which rewrites the whole flash file after each
 * accepted frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// 替身：控制板的串口引导程序，开在一个伪终端上（没有板子时代替它）。
    /// 引导 ROM 锁定波特率（回显 'A'），加载内核时逐字节回显，然后像 flash 内核那样应答写命令 0x31，
    /// 把写入的数据存进它的 flash 并写到一个文件里。它不执行内核。
    /// 用法：Board LINK FLASHFILE
    /// </summary>
    public class Board
    {
        private const byte ACK = 0x79;
        private const byte NACK = 0x1F;

        /// <summary>
        /// 当前阶段："rom"、"kernel"、"flash"
        /// </summary>
        public string Stage = "rom";
        /// <summary>
        /// 加载内核时收到的字节
        /// </summary>
        public List<byte> Kernel = new List<byte>();
        public SortedDictionary<long, byte> Flash = new SortedDictionary<long, byte>();
        private List<byte> frame = new List<byte>();
        private int sizeEnd = 24;    //下一个块大小字的结束位置：key 2 + 保留字 16 + 入口地址 4 + 大小 2
        private int master;
        private string flashFile;

        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termp, IntPtr winp);
        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")]
        private static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc")]
        private static extern nint write(int fd, byte[] buf, nint count);

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Board LINK FLASHFILE");
                return 2;
            }
            Start(args[0], args[1]);
            Console.WriteLine("Board ready on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// 打开伪终端，把它的名字链接到 link，在后台线程里应答
        /// </summary>
        public static Board Start(string link, string flashFile)
        {
            Board board = new Board();
            byte[] name = new byte[256];
            if (openpty(out board.master, out int slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed: " + Marshal.GetLastPInvokeError());
            }
            //原始模式：字节原样通过，不回显（slave 一直开着，master 才不会读到 EIO）
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            board.flashFile = flashFile;
            File.Delete(link);
            File.CreateSymbolicLink(link, Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0)));
            Thread thread = new Thread(board.Run);
            thread.IsBackground = true;
            thread.Start();
            return board;
        }

        private void Run()
        {
            byte[] buf = new byte[1];
            while (read(master, buf, 1) == 1)
            {
                byte b = buf[0];
                if (Stage == "rom")
                {
                    if (b == 0x41)
                    {
                        Stage = "kernel";
                        Reply(b);
                    }
                }
                else if (Stage == "kernel")
                {
                    Kernel.Add(b);
                    if (Kernel.Count == sizeEnd)
                    {
                        int size = Kernel[sizeEnd - 2] | Kernel[sizeEnd - 1] << 8;
                        if (size == 0)
                            Stage = "flash";
                        else
                            sizeEnd += 4 + 2 * size + 2;
                    }
                    Reply(b);
                }
                else
                {
                    Reply(WriteCommand(b));
                }
            }
        }

        /// <summary>
        /// 写命令的一个字节：命令与反码、4 字节地址与异或、N、N+1 个数据与校验
        /// </summary>
        private byte WriteCommand(byte b)
        {
            frame.Add(b);
            int n = frame.Count;
            bool bad = (n == 2 && (frame[0] != 0x31 || b != (byte)~frame[0]))
                || (n == 7 && b != (frame[2] ^ frame[3] ^ frame[4] ^ frame[5]));
            bool end = n > 8 && n == frame[7] + 10;
            if (end)
            {
                byte check = 0;
                for (int i = 7; i < n - 1; i++)
                {
                    check ^= frame[i];
                }
                bad = b != check;
                if (!bad)
                    Store();
            }
            if (bad || end)
            {
                frame.Clear();
            }
            return bad ? NACK : ACK;
        }

        private void Store()
        {
            long address = (long)frame[2] << 24 | (long)frame[3] << 16 | (long)frame[4] << 8 | frame[5];
            for (int i = 0; i <= frame[7]; i++)
            {
                Flash[address + i] = frame[8 + i];
            }
            Console.WriteLine("0x" + address.ToString("X8") + " " + (frame[7] + 1));

            long first = Flash.Keys.First();
            byte[] image = new byte[Flash.Keys.Last() - first + 1];
            Array.Fill(image, (byte)0xFF);
            foreach (KeyValuePair<long, byte> pair in Flash)
            {
                image[pair.Key - first] = pair.Value;
            }
            File.WriteAllBytes(flashFile, image);
        }

        private void Reply(byte b)
        {
            write(master, new byte[1] { b }, 1);
        }
    }
}

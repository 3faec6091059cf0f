/*
 * Command-line flasher that opens a serial port, validates a boot kernel image, sends the
 * handshake and the kernel, then sends the application read from its file to the start address
 * that file yields. The two flags g_bQuiet and g_bVerbose only control console output. Once the
 * port is open, every exit path closes it.
 */
using System;
using SerialOperation;

namespace DorlaNo
{
    /// <summary>
    /// 程序入口：DorlaNo -p PORT [-b BAUD] -k KERNEL -a APP [-q] [-v]
    /// </summary>
    public class Program
    {
        /// <summary>
        /// 只输出错误
        /// </summary>
        public static bool g_bQuiet = false;
        /// <summary>
        /// 另外输出大小与起始地址
        /// </summary>
        public static bool g_bVerbose = false;

        public static int Main(string[] args)
        {
            string port = null, baud = "115200", kernel = null, app = null;
            g_bQuiet = false;
            g_bVerbose = false;
            for (int i = 0; i < args.Length; i++)
            {
                // value is null when an option is the last argument. For example, a trailing "-k"
                // leaves kernel null, and the check below then prints the usage line.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "-p": port = value; i++; break;
                    case "-b": baud = value; i++; break;
                    case "-k": kernel = value; i++; break;
                    case "-a": app = value; i++; break;
                    case "-q": g_bQuiet = true; break;
                    case "-v": g_bVerbose = true; break;
                    // An unknown argument clears port and ends parsing, which sends the call to
                    // the usage message.
                    default: port = null; i = args.Length; break;
                }
            }
            // baud is checked too, because a trailing "-b" sets it to null.
            if (port == null || baud == null || kernel == null || app == null)
            {
                Console.Error.WriteLine("Usage: DorlaNo -p PORT [-b BAUD] -k KERNEL -a APP [-q] [-v]");
                return 2;
            }

            SerialPortClient rS232 = new SerialPortClient();
            // Whether the open succeeded is read afterwards from SerialPortConnected.
            rS232.OpenPort(port, baud, 3);
            if (!rS232.SerialPortConnected)
            {
                Console.Error.WriteLine("Could not open port " + port);
                return 1;
            }
            // The finally closes the port on every exit from here, including the early return for
            // an unsupported kernel. Any exception becomes exit code 1 with its message on
            // standard error.
            try
            {
                FileOperation fileOperation = new FileOperation();
                FlasherCtrl flasher = new FlasherCtrl(rS232);
                // The kernel's start-address buffer is discarded; the kernel is sent with
                // DownLoadBinFile, which takes no address.
                byte[] kernelData = fileOperation.ReadFile(kernel, new byte[4]);
                if (!flasher.JudgKernelFormat(kernelData))
                {
                    Console.Error.WriteLine("Kernel format is not supported: " + kernel);
                    return 1;
                }
                if (g_bVerbose)
                {
                    Console.WriteLine("Kernel: " + kernelData.Length + " bytes");
                }
                if (!g_bQuiet)
                {
                    // Without -q, each kernel block reports current/total; with -q no callback is
                    // set.
                    flasher.updatePrgBar = (current, total) => Console.WriteLine("Kernel block " + current + "/" + total);
                }
                // Order matters: handshake first, then the kernel, and only after the kernel
                // download returns the application.
                flasher.SendHandShakeCode();
                flasher.DownLoadBinFile(kernelData);

                byte[] startAdd = new byte[4];
                // ReadFile fills startAdd, and the same buffer is handed to DownLoadHexFile as the
                // target address.
                byte[] appData = fileOperation.ReadFile(app, startAdd);
                if (g_bVerbose)
                {
                    Console.WriteLine("Application: " + appData.Length + " bytes at 0x" + BitConverter.ToString(startAdd).Replace("-", ""));
                }
                flasher.DownLoadHexFile(appData, startAdd);
                if (!g_bQuiet)
                {
                    Console.WriteLine("Done");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            finally
            {
                rS232.ClosePort();
            }
        }
    }
}

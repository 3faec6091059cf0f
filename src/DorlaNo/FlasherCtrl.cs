/*
 * Flashes a firmware image to a device over one serial link, using two transfer styles. The echo
 * style (DownLoadBinFile, DownLoadFile) sends bytes one at a time through SendUserData, and each
 * byte must come back unchanged. The acknowledged style (DownLoadHexFile) splits the image into
 * chunks and passes each one to Write. Write sends a command byte pair, a checksummed 4-byte
 * address and a checksummed data frame, and reads an ACK after every byte. All of these methods
 * share the SerialPortClient given to the constructor, the static stopRun flag and the optional
 * updatePrgBar callback.
 */
using System;
using System.Text;
using System.Threading;
using SerialOperation;

namespace DorlaNo
{
    public class FlasherCtrl
    {
        /// <summary>
        /// Serial client given to the constructor. All traffic goes through its SendData/ReadData,
        /// except the autobaud byte, which uses SendData1/ReadData1.
        /// </summary>
        private SerialPortClient rS232 = null;

        /// <summary>
        /// Multiplier for the hex chunk size: DownLoadHexFile sends 16 * speed bytes per Write, so
        /// 1 gives 16-byte chunks and 2 gives 32.
        /// </summary>
        public int speed = 1;
        /// <summary>
        /// Static, so every instance shares it. The download loops check it before each block and
        /// return quietly when it is set, with no error and the transfer only partly sent.
        /// </summary>
        public static bool stopRun;
        /// <summary>
        /// GetAckResult compares this against chip identifiers for which a NACK counts as success.
        /// With this initial value none of them match, so a NACK yields false.
        /// </summary>
        private string PIDInfo = "000";
        /// <summary>
        /// Progress callback taking (done, total), skipped when null. DownLoadBinFile passes block
        /// counts, while DownLoadFile passes byte counts.
        /// </summary>
        public Action<int, int> updatePrgBar = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        public FlasherCtrl(SerialPortClient rS)
        {
            this.rS232 = rS;
        }


        /// <summary>
        /// 判断固件格式是否是芯片支持的固件格式
        /// 返回否是
        /// </summary>
        /// <returns></returns>
        public bool JudgKernelFormat(byte[] fileData)
        {
            bool JudgResult = false;
            // fileData must hold at least two bytes. Each byte renders as two upper-case hex digits;
            // the image is accepted when its first two bytes render as AA08 and its last two as 0000.
            string start = fileData[0].ToString("X2") + fileData[1].ToString("X2");
            // With fewer than two bytes the indexing throws IndexOutOfRangeException. A two-byte
            // image uses the same bytes for start and end, so it can never pass.
            string end = fileData[fileData.Length - 2].ToString("X2") + fileData[fileData.Length - 1].ToString("X2");
            if (start.Contains("AA08")
                && end.Contains("0000"))
            {
                JudgResult = true;
            }
            return JudgResult;
        }

        /// <summary>
        /// 发送自动波特率
        /// </summary>
        private void SendAutoBandRateCode()
        {
            byte[] sendAuto = new byte[1] {0x41};//设定自动波特率发送“A”
            
            rS232.SendData1("Order", sendAuto);
            // d1 must be rendered before ReadData1 overwrites sendAuto with the received byte. d2
            // then holds that byte, so equal strings mean the device echoed 'A' unchanged.
            string d1 = FileOperation.ConvertByteToString(sendAuto);
            rS232.ReadData1(sendAuto, 0, 1);
            string d2 = FileOperation.ConvertByteToString(sendAuto);

            // On a mismatch both values are printed unless quiet mode is on, and execution then
            // stays in the empty loop until the process is stopped.
            if (d1 != d2)
            {
                if (!Program.g_bQuiet)
                {
                    
                    Console.Write(d1 + "==" + d2);
                    
                }
                if (!Program.g_bQuiet)
                {
                    Console.WriteLine("==" + d2);
                    
                }
                if (Program.g_bVerbose)
                {
                    Console.WriteLine("Error with autobaud lock echoback... Please press Ctrl-C to abort.");
                }
                while (true) ;
             }
        }

        /// <summary>
        /// 发送检测请求命令
        /// </summary>
        public void SendHandShakeCode()
        {
            //发送自动波特率
            SendAutoBandRateCode();
        }

        /// <summary>
        /// 直接下载BIN文件
        /// </summary>
        /// <param name="data">数据</param>
        public void DownLoadBinFile(byte[] data)
        {
            // Blocks of 128 bytes are sent; the last block holds what is left.
            int num = 128;
            int offset = 0;

            try
            {
                //每次下载数据数
                int cnt = (data.Length + num - 1) / num;
                // cnt rounds up. For example, 300 bytes gives (300 + 127) / 128 = 3 blocks of 128,
                // 128 and 44 bytes. An empty array gives 0 and sends nothing.
                for (int i = 0; i < cnt; i++)
                {
                    if (stopRun) return;

                    // Math.Min trims only the final block. Adding a full 128 to offset each pass
                    // is exact because only the last pass is short.
                    if (!SendUserData(Math.Min(num, data.Length - offset), data, offset))
                    {
                        // The catch below wraps this, so callers see "WriteFileFail：Error with
                        // echoback".
                        throw new Exception("Error with echoback");
                    }
                    offset += num;
                    if (updatePrgBar != null)
                    {
                        // Progress counts blocks, e.g. 1 of 3 after the first 128 bytes.
                        updatePrgBar(i + 1, cnt);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("WriteFileFail：" + ex.Message);
            }
        }

        /// <summary>
        /// 下载Hex文件
        /// </summary>
        /// <param name="data">固件数据</param>
        /// <param name="startAdd">起始地址</param>
        /// <returns></returns>
        public void DownLoadHexFile(byte[] data, byte[] startAdd)
        {
            bool result = false;
            byte byteNum;   //该次写入字节数-1
            byte perNum = (byte)(16 * speed);    //每次发送字节数
            int offset = 0; //偏移地址
            int iterTime;   //循环次数
            byte[] nowAdd = startAdd;    //当前地址

            // Worked case: 40 bytes with 16-byte chunks gives iterTime 2 and byteNum 8, so one
            // more pass is added for the leftover bytes, giving chunks of 16, 16 and 8.
            iterTime = data.Length / perNum;
            byteNum = (byte)(data.Length % perNum);
            if (byteNum != 0)
            {
                iterTime++;    //还剩有待发送字节
            }

            for (int i = 0; i < iterTime; i++)
            {
                if (stopRun) return;

                // Only the final pass may shrink perNum. When the length divides evenly, byteNum
                // is 0 and the last chunk keeps the full size.
                if (i == iterTime - 1)    //表明还剩下等待发送字节
                {
                    if (byteNum != 0)
                    {
                        perNum = byteNum;
                    }
                }

                // Write takes the count minus one, which becomes the frame's length byte, so a
                // 16-byte chunk is passed as 15.
                result = Write(nowAdd, data, (byte)(perNum - 1), offset);
                if (result == false)
                {
                    throw new Exception("WriteFileFail");
                }

                offset += perNum;   //下一次偏移地址
                // AddressUpdate returns a fresh array, so the caller's startAdd is never changed.
                // For example, 0x08000000 becomes 0x08000010 after a 16-byte chunk.
                nowAdd = AddressUpdate(nowAdd, perNum);
            }
        }

        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="data">输入数据</param>
        /// <returns>返回写入结果</returns>
        public bool DownLoadFile(byte[] data, int total, int current)
        {
            int offset = 0; //实时写入地址
            int remain = data.Length;
            // perCount starts at the full length and can only shrink to remain, so one
            // SendUserData call covers the whole array. An empty array skips the loop and returns
            // true.
            int perCount = remain;
            try
            {
                while (remain > 0)
                {
                    if (remain < perCount)
                    {
                        perCount = remain;
                    }
                    if (false == SendUserData(perCount, data, offset))//发送出现错误
                    {
                        return false;
                    }
                    remain -= perCount;    //更新剩余需要写入的数据长度
                    offset += perCount;    //更新偏移地址
                    if (updatePrgBar != null)
                    {
                        // For example, current 256 with 128 bytes sent reports 384 of total.
                        updatePrgBar(current + perCount, total);
                    }
                }
            }
            catch
            {
                // Any exception during sending becomes a false result instead of propagating.
                return false;
            }
            return true;
        }

        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="num">写入字节数</param>
        /// <param name="data">写入文件数据</param>
        /// <param name="offset">偏移地址</param>
        /// <returns>true:一次写入成功；false：写入失败</returns>
        public bool SendUserData(int num, byte[] data, int offset)
        {
            //声明变量
            byte[] userData = new byte[num];  //初始化发送用户数据 
            try
            {
                // Each byte is sent alone and must be read back before the next one goes out.
                // offset is a local copy, so the caller's value is unaffected.
                for (int i = 0; i < num; i++)
                {
                    userData[i] = data[offset++];
                    byte[] ch = new byte[1] { userData[i] };
                    rS232.SendData("Data", ch);
                    string outD = FileOperation.ConvertByteToString(ch);
                    //必须要加的延迟，否则程序的发送速度会快于电压上升速度，导致无法识别电平
                    System.Threading.Thread.Sleep(10);
                    byte[] recData = new byte[1] { 0x00 };
                    // recData starts as 0x00 and is overwritten by the byte the device returns.
                    rS232.ReadData(recData, 0, 1);

                    string inD = SerialOperation.FileOperation.ConvertByteToString(recData);
                    // Both sides are compared as strings of one byte each. The first mismatch
                    // returns false and leaves the remaining bytes unsent.
                    if(outD != inD)//返回值不相等
                    {
                        return false;
                    }

                }
            }
            catch
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// 地址更新
        /// </summary>
        /// <param name="oldAdd">原始地址</param>
        /// <param name="offset">偏移量</param>
        /// <returns>返回值:更新后地址</returns>
        private byte[] AddressUpdate(byte[] oldAdd, int offset)
        {
            byte[] newAdd;
            byte[] result = new byte[4];

            // Reads four bytes as a big-endian int, so oldAdd needs at least four bytes. For
            // example, 08 00 00 F0 gives 0x080000F0, and adding 16 gives 0x08000100.
            int tmp = (oldAdd[0] << 24) + (oldAdd[1] << 16) + (oldAdd[2] << 8) + oldAdd[3];
            tmp += offset;
            // BitConverter.GetBytes follows the machine byte order. On little-endian hosts the
            // reversal below yields 08 00 01 00, the same big-endian layout as the input.
            newAdd = BitConverter.GetBytes(tmp);

            for (int i = 0; i < newAdd.Length; i++)
            {
                result[i] = newAdd[newAdd.Length - 1 - i];
            }
            return result;
        }

        /// <summary>
        /// 正式发送写出控制指令到MCU
        /// </summary>
        /// <param name="add">地址</param>
        /// <param name="data">数据</param>
        /// <param name="byteNum">当前写入字节数-1</param>
        /// <param name="offset">Hex文件偏移量</param>
        /// <returns></returns>
        public bool Write(byte[] add, byte[] data, byte byteNum, int offset)
        {
            bool writeResult = false;
            int retryTime = 0;  //试探次数

            // At most two attempts are made. Each sends command 0x31, then the address, then the
            // data frame; because && short-circuits, a failed command skips the address and data.
            while (writeResult == false && retryTime < 2)   //写失败且未到最大试探次数
            {
                try
                {
                    //写命令发送成功且地址发送成功
                    if (SendRequest(0x31) == true && SendAddress(add) == true)
                        writeResult = SendUserHexData(byteNum, data, offset);

                    retryTime++;
                }
                catch
                {

                    // An exception counts as a failed attempt, and the next attempt restarts from
                    // the command byte.
                    retryTime++;
                    writeResult = false;
                }
            }

            return writeResult;
        }

        /// <summary>
        /// 发送Hex格式的用户数据
        /// </summary>
        /// <param name="num">发送字节数</param>
        /// <param name="data">文件数据</param>
        /// <param name="offset">偏移地址</param>
        /// <returns></returns>
        private bool SendUserHexData(byte num, byte[] data, int offset)
        {
            bool result = true;
            // The frame is the length byte num, num + 1 data bytes and one checksum, so num 15
            // gives 18 bytes.
            byte[] sendData = new byte[num + 3];  //除去最先发送的num，发送字节数+校验值 = num+3

            try
            {
                //初始化发送数据
                sendData[0] = num;

                // The checksum is the XOR of the num + 1 data bytes, XORed again with num. For
                // example, num 1 with data 0x10, 0x20 gives 0x01 ^ 0x30 = 0x31.
                sendData[sendData.Length - 1] = (byte)(num ^ GetCheckSum(data, num, offset));

                for (int i = 0; i <= num; i++)
                {
                    sendData[i + 1] = data[offset++];
                }

                // Every byte is still sent after a NACK, because the results are only ANDed
                // together.
                for (int i = 0; i < sendData.Length; i++)
                {
                    byte[] send = new byte[1] { sendData[i] };
                    rS232.SendData("Data", send);
                    // An ACK is read after every byte; any NACK makes the return value false.
                    result &= GetAckResult();
                }
            }
            catch
            {
                // Rethrown so Write can count the exception as a failed attempt.
                throw;
            }
            return result;
        }

        /// <summary>
        /// 锁存控制指令到MCU
        /// </summary>
        /// <param name="order">指令</param>
        /// <returns></returns>
        private bool SendRequest(byte order)
        {
            bool writeResult = true;
            // A command is the byte followed by its bitwise complement, each needing its own ACK.
            // For example, 0x31 goes out as 0x31, 0xCE.
            byte[] newOrder = new byte[2] { order, (byte)~order };    //写指令取反
            try
            {
                for (int i = 0; i < newOrder.Length; i++)
                {
                    byte[] send = new byte[1] { newOrder[i] };
                    rS232.SendData("Order", send);
                    writeResult &= GetAckResult();
                }
            }
            catch
            {
                throw;
            }
            return writeResult;
        }

        /// <summary>
        /// 返回读出的确认码或错误码
        /// </summary>
        /// <returns>读出结果</returns>
        private bool GetAckResult()
        {
            bool readResult = false;

            try
            {
                // Reads exactly one byte. 0x79 is success, and any value other than 0x79 or 0x1F
                // yields false.
                byte rev = rS232.ReadData();

                //接收到的是ACK码
                if (rev == 0x79)
                    readResult = true;
                //接收到NACK码
                else if (rev == 0x1F)
                {
                    //对于不支持写保护的芯片当发生写保护错误时会接收到功能性错误ISP返回NACK
                    if (PIDInfo == "0000" || PIDInfo == "0413" ||
                        PIDInfo == "0431")
                        readResult = true;
                    else
                        readResult = false;
                }
            }
            catch
            {
                throw;
            }
            return readResult;
        }

        /// <summary>
        /// 发送地址与校验值
        /// </summary>
        /// <param name="add">地址</param>
        /// <returns></returns>
        private bool SendAddress(byte[] add)
        {

            bool writeResult = true;
            byte[] newAdd = new byte[add.Length + 1];  //地址4bytes+校验值1byte = 5bytes
            try
            {
                for (int i = 0; i < add.Length; i++)//前面4位数据填为地址
                {
                    newAdd[i] = add[i];

                }
                // With num = Length - 1, all four address bytes are XORed. For example, 08 00 00
                // 00 gives checksum 08, so five bytes go out, each acknowledged.
                newAdd[newAdd.Length - 1] = GetCheckSum(add, (byte)(add.Length - 1), 0);//后一位数据填为地址校验值

                for (int i = 0; i < newAdd.Length; i++)
                {
                    byte[] send = new byte[1] { newAdd[i] };
                    rS232.SendData("Data", send);
                    writeResult &= GetAckResult();
                }
            }
            catch
            {
                throw;
            }

            return writeResult;
        }

        /// <summary>
        /// 获取校验值
        /// </summary>
        /// <param name="checkData">待校验数据</param>
        /// <param name="num">异或num + 1个byte</param>
        /// <param name="offset">偏移地址</param>
        /// <returns>返回校验值</returns>
        private byte GetCheckSum(byte[] checkData, byte num, int offset)
        {
            // Folds num + 1 bytes starting at offset by XOR, so checkData must hold offset + num +
            // 1 bytes. For example, 0x12, 0x34 with num 1 give 0x26.
            byte checkResult = checkData[offset];    //先赋值第一个数据，再做异或处理

            for (int i = 1; i <= num; i++)
            {
                offset++;
                checkResult ^= checkData[offset];
            }

            return checkResult;
        }
    }
}

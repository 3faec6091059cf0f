/*
 * Loads firmware images from .bin or Intel HEX files into a flat byte array, and writes images
 * back out as binary or HEX text. For HEX input, ReadFile walks the records in order. It turns
 * extended linear address (04) records into a base address, places each data (00) record's bytes
 * after the previous ones, fills address gaps with 0xFF, pads the result to a multiple of four,
 * and stores the start address in the caller's array through GetHexFileStartAdd. GetPageHead and
 * GetPageStr build checksummed HEX lines for WriteHexFile, which appends an end-of-file record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace SerialOperation
{
    /// <summary>
    /// 数据文件操作类
    /// </summary>
    public class FileOperation
    {
        /// <summary>
        /// Flags passed to _lopen by FileIsOpen: read-write access with no sharing denied, so that
        /// FileIsOpen can treat a HFILE_ERROR result as the file being held elsewhere.
        /// </summary>
        private const int OF_READWRITE = 2;
        private const int OF_SHARE_DENY_NONE = 0x40;
        private const int HFILE_ERROR = -1;

        [DllImport("kernel32.dll")]
        private static extern int _lopen(string lpPathName, int iReadWrite);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// 读取文件
        /// </summary>
        /// <param name="fileName">读取文件的路径</param>
        public byte[] ReadFile(string fileName, byte[] startAdd)
        {
            // Returns the raw bytes for a .bin name and the decoded image for a .hex name; any
            // other extension gives null. Extensions are matched by substring, so "a.bin.txt"
            // counts as bin. startAdd must hold at least four bytes: bytes 0–1 get the upper
            // address half from a leading 04 record and bytes 2–3 the address field of the first
            // data record.
            byte[] readData = null;
            FileStream fs = null;
            StreamReader sr = null;
            try
            {
                //打开文件
                fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                //文件为空则弹出提示
                if (fs.Length == 0)
                {
                    // Closed before throwing because the catch block closes streams only when
                    // FileIsOpen reports 1.
                    fs.Close();
                    throw new System.Exception("文件为空");
                }
                //若为"bin"文件
                if (fileName.Contains(".bin") || fileName.Contains(".BIN"))
                {
                    readData = new byte[fs.Length];
                    //读取文件
                    fs.Read(readData, 0, (int)fs.Length);
                }
                //若为"hex"文件
                else if (fileName.Contains(".hex") || fileName.Contains(".HEX"))
                {
                    List<byte> writeData = new List<byte>();
                    sr = new StreamReader(fs);
                    string lineStr = sr.ReadLine();//读取一行
                    // Only the first line is checked before the address setup; every later line is
                    // checked inside the loop.
                    if (!FileFormatJudge(lineStr))
                    {
                        sr.Close();
                        throw new System.Exception("文件格式不正确");
                    }
                    int baseAdd = 0;
                    int lineAdd = -1;//每行数据的起始地址(转换为10进制)
                    int lineLastAdd = -1;//每行数据的末尾地址(转换为10进制)
                    //读取该行数据存储的地址前16位
                    if (lineStr.Substring(7, 2) == "04")
                    {
                        // Only a 04 record on the first line fills startAdd[0..1]; later 04
                        // records change baseAdd but never startAdd.
                        GetHexFileStartAdd(lineStr, "baseAdd", startAdd);
                        // Example: ":020000040001F9" has 15 characters, Substring(9, 4) is "0001",
                        // so baseAdd = 1 << 16 = 65536.
                        baseAdd = Convert.ToInt32(lineStr.Substring(lineStr.Length - 6, 4), 16) << 16; //有些烧录文件里没有(9, 2) + lineStr.Substring(11, 2)，因此直接从文件末尾位数-6计算，转为10进制，左移16位
                    }
                    byte oneLineDataCount = 0;
                    //首行不是04记录时，循环从首行开始
                    string nextLine = lineStr.Substring(7, 2) == "04" ? null : lineStr;
                    // When the first line is not a 04 record, nextLine feeds it back in so it is
                    // handled as a normal record; a leading 04 line is not parsed again.
                    while ((lineStr = nextLine ?? sr.ReadLine()) != null)
                    {
                        // Cleared so every later pass reads from the stream.
                        nextLine = null;
                        if (!FileFormatJudge(lineStr))
                        {
                            sr.Close();
                            throw new System.Exception("文件格式不正确");
                        }
                        //00代表数据段
                        if (lineStr.Substring(7, 2) == "00")
                        {
                            // Character index of the first data byte, after ':' (1), count (2),
                            // address (4) and type (2).
                            int flag = 9;
                            //读取该行数据存储的地址
                            lineAdd = baseAdd + Convert.ToInt32(lineStr.Substring(3, 4), 16);
                            // The first data record sets the reference point, so no padding comes
                            // before it and the image starts at that record's address rather than
                            // at zero.
                            if (lineLastAdd == -1)
                            {
                                GetHexFileStartAdd(lineStr, "offsetAdd", startAdd);
                                //前一行数据的末尾地址设置为
                                lineLastAdd = lineAdd;
                            }
                            //本行地址与上一行末尾地址差
                            int offset = lineAdd - lineLastAdd;
                            //该行地址与上一行末尾地址之间有无数据(offset>0表示有地址偏移),
                            if (offset > 0)
                            {
                                //添加0xFF
                                for (int i = 0; i < offset; i++)
                                {
                                    // Gap example: a 16-byte record at 0x0000 leaves lineLastAdd
                                    // at 16, and a next record at 0x0014 gives offset 4, so four
                                    // 0xFF bytes go in before its data. A zero or negative offset
                                    // adds nothing and the data is simply appended.
                                    writeData.Add(0xFF);
                                }
                            }
                            //读取该行的字节数
                            oneLineDataCount = Convert.ToByte(lineStr.Substring(1, 2), 16);
                            //读取数据
                            for (int i = 0; i < oneLineDataCount; i++)
                            {
                                // Only the count's worth of data bytes is taken; the checksum pair
                                // after them stays out of the image.
                                writeData.Add(Convert.ToByte(lineStr.Substring(flag, 2), 16));
                                flag = flag + 2;
                            }
                            //将追加数据后写入数据的下一个地址存储在"lineLastAdd"中便于下一次判断
                            lineLastAdd = lineAdd + oneLineDataCount;
                        }
                        else if (lineStr.Substring(7, 2) == "01")
                        {
                            // The end-of-file record is skipped without ending the loop, so lines
                            // are read until the stream runs out; record types other than 00, 01
                            // and 04 also pass with no effect.
                            continue;
                        }
                        //04代表段地址(针对32位固件)
                        else if (lineStr.Substring(7, 2) == "04")
                            baseAdd = Convert.ToInt32(lineStr.Substring(lineStr.Length - 6, 4), 16) << 16;//有些烧录文件里没有(9, 2) + lineStr.Substring(11, 2)，因此直接从文件末尾位数-6计算，转为10进制，左移16位
                    }
                    sr.Close();
                    //补全长度为"4"的倍数
                    if (writeData.Count % 4 != 0)
                    {
                        // Example: 10 bytes give padCount 2, making 12.
                        int padCount = 4 - writeData.Count % 4;
                        for (int i = 0; i < padCount; i++)
                        {
                            writeData.Add(0xFF);
                        }
                    }
                    readData = writeData.ToArray();
                }
                fs.Close();
                return readData;
            }
            catch
            {
                // Streams are closed here only when FileIsOpen returns 1; closing sr also closes
                // fs. The caught exception is then rethrown unchanged.
                if (FileIsOpen(fileName) == 1)
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                    else if (fs != null)
                    {
                        fs.Close();
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="readData">需要写入的数据</param>
        private void WriteLog(byte[] readData)
        {
            try
            {
                //本地文件绝对路径
                string readStr = ConvertByteToString(readData);
                // Inserts a line break after every 32 hex characters, which is 16 bytes per line.
                // The daily file sits in the 日志 folder under the application base directory; that
                // folder must already exist, and FileMode.Create overwrites the file on each call.
                string formateStr = System.Text.RegularExpressions.Regex.Replace(readStr, "(.{32})", "$1" + Environment.NewLine);
                string filelocalDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "日志", "hex解析" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                if (!File.Exists(filelocalDir))
                {
                    File.Create(filelocalDir).Dispose();
                }
                using (FileStream fs = new FileStream(filelocalDir, FileMode.Create, FileAccess.Write))
                {
                    byte[] data = Encoding.Default.GetBytes(formateStr);
                    fs.Write(data, 0, data.Length);
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 读取数据转为字符串,并去除空格
        /// </summary>
        public static string ConvertByteToString(byte[] readData)
        {
            // An empty array gives an empty string.
            string readStr = string.Empty;
            for (int i = 0; i < readData.Length; i++)
            {
                // Each byte gives two lower-case hex digits. For example, 0x0A becomes "0a".
                readStr = readStr + readData[i].ToString("x2");
            }
            return readStr.Trim();
        }

        /// <summary>
        /// Hex文件格式判断(不正确返回false)
        /// </summary>
        private bool FileFormatJudge(string hexStr)
        {
            // A line passes if it is non-empty and starts with ':'; length, digits and checksum
            // are not checked, so a short line fails later in Substring.
            bool res = true;
            if (hexStr == "" || hexStr.Substring(0, 1) != ":")
            {
                res = false;
            }
            return res;
        }
        /// <summary>
        /// "baseAdd" copies the two data bytes at characters 9–12 of a 04 record into
        /// startAdd[0..1]; "offsetAdd" copies the address bytes at characters 3–6 into
        /// startAdd[2..3]; any other addType leaves the array untouched.
        /// </summary>
        private void GetHexFileStartAdd(string str, string addType, byte[] startAdd)
        {
            switch (addType)
            {
                case "baseAdd":
                    startAdd[0] = Convert.ToByte(str.Substring(9, 2), 16);
                    startAdd[1] = Convert.ToByte(str.Substring(11, 2), 16);
                    break;
                case "offsetAdd":
                    startAdd[2] = Convert.ToByte(str.Substring(3, 2), 16);
                    startAdd[3] = Convert.ToByte(str.Substring(5, 2), 16);
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// 数据文件写入
        /// </summary>
        public void WriteBinFile(string fileName, List<byte[]> readData)
        {
            FileStream fs = null;
            try
            {
                // FileMode.Create truncates an existing file, and the chunks are written back to
                // back in list order.
                fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                //将传输的数据写入该文件中
                foreach (byte[] byteOfList in readData)
                {
                    fs.Write(byteOfList, 0, byteOfList.Length);
                }
                fs.Flush();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// HEX数据文件写入
        /// </summary>
        public bool WriteHexFile(string fileName, List<string> readData)
        {
            bool res = true;
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                // Each string is written as given, so callers supply complete lines with their own
                // line endings, such as those from GetPageHead and GetPageStr.
                fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                sw = new StreamWriter(fs);
                //将传输的数据写入该文件中
                foreach (string stringOfList in readData)
                {
                    sw.Write(stringOfList);
                }
                //文件结束符
                string endFlag = ":00000001FF\r\n";
                // Closes the output with the standard Intel HEX end-of-file record.
                sw.Write(endFlag);
                sw.Flush();
            }
            catch
            {
                res = false;
                throw;
            }
            finally
            {
                // Closing the writer also closes fs, so fs is closed directly only when the writer
                // was never created.
                if (sw != null)
                {
                    sw.Close();
                }
                else if (fs != null)
                {
                    fs.Close();
                }
            }
            // Reached only on success, so the method either returns true or throws.
            return res;
        }

        /// <summary>
        /// Builds one HEX line from bytes that already hold count, address, type and payload, then
        /// appends the two's-complement checksum. Example: {02,00,00,04,00,01} sums to 7, ~7+1 is
        /// -7, whose low byte is 0xF9, giving ":020000040001F9\r\n".
        /// </summary>
        public string GetPageHead(byte[] data)
        {
            int sum = 0;

            string lineStr = ":";
            byte cs;
            for (int i = 0; i < data.Length; i++)
            {
                sum += data[i];
                lineStr += data[i].ToString("X2");
            }
            sum = ~sum;
            sum = sum + 1;
            cs = (byte)sum;
            lineStr += cs.ToString("X2");
            lineStr += "\r\n";
            return lineStr;
        }

        /// <summary>
        /// Builds a 32-byte data record (count 0x20, type 00) at the 16-bit address add[2]:add[3]
        /// from readData[startPos..startPos+31], so readData needs at least startPos + 32 bytes.
        /// The checksum covers the count, the address and the data; type 00 adds nothing to it.
        /// </summary>
        public string GetPageStr(byte[] readData, byte[] add, int startPos)
        {
            int sum = 0;
            byte cs;
            string lineStr = ":20";
            sum = 0x20 + add[2] + add[3];
            lineStr += add[2].ToString("X2");
            lineStr += add[3].ToString("X2");
            lineStr += "00";
            for (int i = 0; i < 32; i++)
            {
                sum += readData[startPos];
                lineStr += readData[startPos].ToString("X2");
                startPos++;
            }
            sum = ~sum;
            sum = sum + 1;
            cs = (byte)sum;
            lineStr += cs.ToString("X2");
            lineStr += "\r\n";
            return lineStr;
        }

        /// <summary>
        /// 判断指定文件是否被独占打开
        /// </summary>
        private static int FileIsOpen(string fileName)
        {
            if (!File.Exists(fileName))
                return -1;
            else
            {
                // Returns -1 for a missing file, 1 when _lopen fails and 0 otherwise; the probe
                // handle is closed straight away.
                int vHandle = _lopen(fileName, OF_READWRITE | OF_SHARE_DENY_NONE);
                if (vHandle == HFILE_ERROR)
                    return 1;
                CloseHandle(new IntPtr(vHandle));
                return 0;
            }
        }
    }
}

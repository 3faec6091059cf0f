/*
 * Wraps one serial port shared by every instance. It opens the port as 8 data bits, no parity and
 * one stop bit, with the caller's baud rate and timeout, and offers block writes, exact-length
 * reads and single-byte reads. OpenPort must succeed before any send or read; it reports its
 * result only through SerialPortConnected, never by throwing. The send and read methods rethrow
 * port errors, including read timeouts.
 */
using System;
using System.IO.Ports;

namespace SerialOperation
{
    public class SerialPortClient
    {
        /// <summary>
        /// Static, so all SerialPortClient instances drive the same port, while SerialPortConnected
        /// is kept per instance and can differ between them.
        /// </summary>
        static SerialPort serialPort = new SerialPort();  //创建串口类对象  
        public bool SerialPortConnected = false;
        /// <summary>
        /// 打开串口
        /// </summary>
        /// <param name="portName">端口名</param>
        /// <param name="baudRate">波特率</param>
        /// <param name="timeout">超时时间</param>
        public void OpenPort(string portName, string baudRate, int timeout)
        {
            // The timeout is in seconds: 3 becomes 3000 ms for both reads and writes. Any failure,
            // such as a non-numeric baudRate or a busy port, is swallowed and only clears
            // SerialPortConnected.
            try
            {
                if (serialPort.IsOpen)//串口若被打开则关闭
                    serialPort.Close();
                serialPort.PortName = portName;
                serialPort.BaudRate = int.Parse(baudRate);
                serialPort.DataBits = 8;
                serialPort.StopBits = StopBits.One;
                serialPort.Parity = Parity.None;
                serialPort.WriteTimeout = timeout * 1000;
                serialPort.ReadTimeout = timeout * 1000;//设置读取超时时间 
                serialPort.Open();                        //串口打开 
                SerialPortConnected = true;
            }
            catch
            {
                SerialPortConnected = false;
            }
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public void ClosePort()
        {
            if (serialPort.IsOpen)
            {
                // The shared object is disposed after closing; SerialPortConnected is cleared
                // whether or not the port was open.
                serialPort.Close();
                serialPort.Dispose();
            }
            SerialPortConnected = false;
        }
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data">发送数据</param>
        public void SendData1(string orderType, byte[] data)
        {
            // Behaves the same as SendData.
            try
            {
                if (orderType.Equals("Order"))
                {
                    serialPort.DiscardInBuffer();
                }
                serialPort.Write(data, 0, data.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 读取数据
        /// </summary>
        public void ReadData1(byte[] data, int offset, int needCount)
        {
            // Behaves the same as ReadData(byte[], int, int).
            try
            {
                int startCount = 0;
                int readOnceCount = needCount;
                int count;
                while (startCount < needCount)
                {
                    count = serialPort.Read(data, offset, readOnceCount);
                    startCount += count;
                    offset += count;
                    readOnceCount -= count;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data">发送数据</param>
        public void SendData(string orderType, byte[] data)
        {
            try
            {
                // An "Order" send first discards unread input, so the reply read afterwards is not
                // mixed with stale bytes; other types keep the buffer.
                if (orderType.Equals("Order"))
                {
                    serialPort.DiscardInBuffer();
                }
                serialPort.Write(data, 0, data.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 读取数据
        /// </summary>
        public void ReadData(byte[] data, int offset, int needCount)
        {
            try
            {
                int startCount = 0;
                int readOnceCount = needCount;
                int count;
                // Read can return fewer bytes than asked, so the loop moves offset forward and
                // shrinks the request until needCount bytes have arrived; data needs room for
                // offset + needCount. A read that times out throws and ends the loop.
                while (startCount < needCount)
                {
                    count = serialPort.Read(data, offset, readOnceCount);
                    startCount += count;
                    offset += count;
                    readOnceCount -= count;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 单字符读取
        /// </summary>
        public byte ReadData()
        {
            try
            {
                // Waits up to ReadTimeout for one byte and returns it.
                return (byte)serialPort.ReadByte();
            }
            catch (Exception)
            {
                throw;
            }
        }


    }
}

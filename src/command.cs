/*
 * Drives a serial-attached Bluetooth module through AT commands in one of two dialects, chosen by
 * the device number: 0 uses "AT+X=" text ending in CRLF, and 1 uses bare concatenated commands.
 * Each constructor prepares only one group of command strings: queries and search, settings to
 * write, or connect-by-address. Every public operation then opens the port, writes commands with
 * fixed sleeps, reads whatever has arrived, and closes the port. The methods share the port, the
 * temp buffer and the two config arrays. AutoBaud leaves the port's BaudRate at the matched rate,
 * and later calls on the same instance use that rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace OpenSerial
{
    class command
    {
        /// <summary>
        /// Selects the dialect; values other than 0 and 1 leave every command string null.
        /// </summary>
        private int device;
        /// <summary>
        /// Only 0 or 1 produce a role digit in HMmode; any other value leaves HMmode null.
        /// </summary>
        private int hsmode;
        private string name;
        private string baud;
        private string pin;
        private string power;
        private string HMmode;
        private string _macaddr;

        /// <summary>
        /// Query strings are assigned only by the two-argument constructor, so read_BT_config,
        /// Read_User_config and Search need an instance built with it.
        /// </summary>
        private string GetName;
        private string Gethsmode;
        private string GetBaud;
        private string GetPin;
        private string GetAddr;
        /// <summary>
        /// Assigned only by the constructor that takes name, baud, role and pin, so
        /// write_User_config needs an instance built with it.
        /// </summary>
        private string SetName;
        private string Sethsmode;
        private string SetBaud;
        private string SetPin;
        /// <summary>
        /// Search sends these five steps in this order, reading and discarding each reply except
        /// the last.
        /// </summary>
        private string AtSearch1;
        private string AtSearch2;
        private string AtSearch3;
        private string AtSearch4;
        private string AtSearch5;
        /// <summary>
        /// Assigned only by the address constructor; dialect 1 sets only ATconnet.
        /// </summary>
        private string ATconnet;
        private string ATPAIR;
        private string ATRNAME;

        private string GetPower;
        private string SetPower;
        private string GetState;
        /// <summary>
        /// Holds the most recent raw read and is overwritten by every read in every method.
        /// </summary>
        private string temp;

        /// <summary>
        /// In dialect 1 the array index is the baud code, so "38400" is index 2 and produces
        /// "AT+BAUD2". Read_User_config maps a code back to its rate through the same index, and
        /// AutoBaud probes rates in this order.
        /// </summary>
        internal static string[] HM_baud = new string[] { "9600", "19200", "38400", "57600", "115200", "4800", "2400" };
        /// <summary>
        /// Search checks only entries 0 and 4.
        /// </summary>
        private string[] HC_state = new string[] {"INITIALIZED","READY","PAIRABLE","PAIRED","INQUIRING","CONNECTING","CONNECTED","DISCONNECTED","NUKNOW"};

        /// <summary>
        /// One port object is reused by every call; only its name and baud rate are set here.
        /// </summary>
        System.IO.Ports.SerialPort serialport = new System.IO.Ports.SerialPort();
        /// <summary>
        /// Raw replies in the order name, baud, role, pin, address; "error" stays until
        /// read_BT_config fills a slot.
        /// </summary>
        String[] BT_config = new string[] { "error", "error", "error", "error", "error" };
        /// <summary>
        /// Read_User_config returns this same array instance, so a later call overwrites what an
        /// earlier caller holds.
        /// </summary>
        String[] User_config = new string[] { "error", "error", "error", "error", "error" };

        public command(string COM,int DEVICE)
        {
            device = DEVICE;
            serialport.PortName = COM;

            switch (device)
            {
                case 0:
                    GetName = "AT+NAME?\r\n";
                    GetBaud = "AT+UART?\r\n";
                    Gethsmode = "AT+ROLE?\r\n";
                    GetPin = "AT+PSWD?\r\n";
                    GetAddr = "AT+ADDR?\r\n";
                    GetState = "AT+STATE?\r\n";

                    AtSearch1 = "at+init\r\n";
                    AtSearch2 = "at+iac=9e8b33\r\n";
                    AtSearch3 = "at+class=0\r\n";
                    AtSearch4 = "at+inqm=1,9,48\r\n";
                    AtSearch5 = "at+inq\r\n";
                    break;
                case 1:
                    GetName = "AT+NAME?";
                    GetBaud = "AT+BAUD?";
                    Gethsmode = "AT+ROLE?";
                    GetPin = "AT+PASS?";
                    GetAddr = "AT+ADDR?";

                    AtSearch1 = "AT+IMME1";
                    AtSearch2 = "AT+FILT0";
                    AtSearch3 = "AT+SHOW1";
                    AtSearch4 = "AT+RESET";
                    AtSearch5 = "AT+DISC?";
                    break;
            }
        }

        public command(string COM, int DEVICE,string NAME,   string  BAUD,int HSMODE ,string PIN)
        {
            serialport.PortName = COM;
            device = DEVICE;
            
            name = NAME;
            hsmode = HSMODE;
            baud = BAUD;
            pin = PIN;

            switch (device)
            {
                case 0:
                    if (hsmode == 0)
                        HMmode = "0";
                    else if (hsmode == 1)
                        HMmode = "1";
                    SetName = "AT+NAME=" + name + "\r\n";
                    // For example, baud "9600" produces "AT+UART=9600,0,0\r\n".
                    SetBaud = "AT+UART=" + baud + ",0,0\r\n";
                    Sethsmode = "AT+ROLE=" + HMmode + "\r\n";
                    SetPin = "AT+PSWD=" + pin + "\r\n";
                    break;
                case  1:

                    SetName = "AT+NAME" + name;
                    // If baud is not in HM_baud, SetBaud stays null.
                    for (int i = 0; i < HM_baud.Length; i++)
                    {
                        if (HM_baud[i] == baud)
                        {
                            SetBaud = "AT+BAUD" + i; break;
                        }
                    }
                    if (hsmode == 0)
                        HMmode = "0";
                    else if (hsmode == 1)
                        HMmode = "1";
                    Sethsmode = "AT+ROLE" + HMmode;
                    SetPin = "AT+PASS" + pin;
                    break;            
            }


        }

        public command(string COM, int DEVICE, string MacAddr)
        {
            serialport.PortName = COM;
            device = DEVICE;
            _macaddr = MacAddr;
            switch (device)
            {
                case 0:
                    ATconnet = "AT+LINK=" + _macaddr + "\r\n";
                    ATPAIR = "AT+PAIR=" + _macaddr + "\r\n";
                    // Builds "AT+RNAME?" followed directly by the address and CRLF; GetBtName is
                    // the only user.
                    ATRNAME = "AT+RNAME?" + _macaddr + "\r\n";
                    break;
                case 1:
                    ATconnet = "AT+CON" + _macaddr;
                    break;
            }
        }

    

        //自动波特率
        public bool AutoBaud()
        {
            // Opens once at 9600, then changes BaudRate on the open port for each candidate rate.
            serialport.BaudRate = 9600;
            serialport.Open();
            Thread.Sleep(100);

            for (int i = 0; i < HM_baud.Length; i++)
            {
                serialport.BaudRate = Convert.ToInt32(HM_baud[i]);
                if (device == 0)
                {
                    // The first AT and read clear stale bytes at the new rate, so the second read
                    // holds only the reply to the repeated AT.
                    serialport.Write("AT\r\n");
                    Thread.Sleep(100);
                    temp = serialport.ReadExisting();
                    serialport.Write("AT\r\n");
                }
                else if (device == 1)
                {
                    serialport.Write("AT");
                }
                Thread.Sleep(100);
                temp = serialport.ReadExisting();
                // Any reply containing "OK" counts as a match.
                if (temp.IndexOf("OK") > -1)
                {
                    // The port is closed, but BaudRate keeps the matched rate for later calls on
                    // this instance.
                    serialport.Close();
                    
                    return true;
                }
            }
            // When no rate matches, BaudRate is left at the last candidate, 2400.
            serialport.Close();
            return false;
        }

        /// <summary>
        /// Each query gets 100 ms. Whatever has arrived by then is stored as that query's reply,
        /// and later bytes stay buffered for the next ReadExisting.
        /// </summary>
        private void read_BT_config()
        {
            serialport.Open();

            serialport.Write(GetName);
            Thread.Sleep(100);
            BT_config[0] = serialport.ReadExisting();//名字

            serialport.Write(GetBaud);
            Thread.Sleep(100);
            BT_config[1] = serialport.ReadExisting();

            serialport.Write(Gethsmode);
            Thread.Sleep(100);
            BT_config[2] = serialport.ReadExisting();

            serialport.Write(GetPin);
            Thread.Sleep(100);
            BT_config[3] = serialport.ReadExisting();

            serialport.Write(GetAddr);
            Thread.Sleep(100);
            BT_config[4] = serialport.ReadExisting();

            serialport.Close();
        }

        /// <summary>
        /// Strips a fixed-length prefix from each raw reply. In dialect 0, "+NAME:abc\r\nOK\r\n"
        /// becomes "abc\r\nOK\r\n" after Substring(6) and then "abc". A reply shorter than the
        /// prefix becomes "error".
        /// </summary>
        public String[] Read_User_config()
        {
            read_BT_config();
            switch (device)
            {
                case 0:
                    User_config[0] = BT_config[0].Length < 6 ? "error" : BT_config[0].Substring(6);
                    User_config[1] = BT_config[1].Length < 6 ? "error" : BT_config[1].Substring(6);
                    User_config[2] = BT_config[2].Length < 6 ? "error" : BT_config[2].Substring(6);
                    User_config[3] = BT_config[3].Length < 6 ? "error" : BT_config[3].Substring(6);
                    User_config[4] = BT_config[4].Length < 6 ? "error" : BT_config[4].Substring(6);

                    User_config[0] = User_config[0].Replace("\r\nOK\r\n", "");
                    // The baud reply also drops its ",0,0" suffix, so "+UART:9600,0,0\r\nOK\r\n"
                    // yields "9600".
                    User_config[1] = User_config[1].Replace(",0,0\r\nOK\r\n", "");
                    User_config[2] = User_config[2].Replace("\r\nOK\r\n", "");
                    User_config[3] = User_config[3].Replace("\r\nOK\r\n", "");
                    User_config[4] = User_config[4].Replace("\r\nOK\r\n", "");
                    // Colons are removed from the address, so "1234:56:abcdef" yields
                    // "123456abcdef".
                    User_config[4] = User_config[4].Replace(":", "");
                    break;
                case 1:
                    // Dialect 1 offsets are 8 for name and address and 7 for the rest. A reply
                    // exactly as long as the offset yields an empty string, not "error".
                    User_config[0] = BT_config[0].Length < 8 ? "error" : BT_config[0].Substring(8);
                    User_config[1] = BT_config[1].Length < 7 ? "error" : BT_config[1].Substring(7);
                    User_config[2] = BT_config[2].Length < 7 ? "error" : BT_config[2].Substring(7);
                    User_config[3] = BT_config[3].Length < 7 ? "error" : BT_config[3].Substring(7);
                    User_config[4] = BT_config[4].Length < 8 ? "error" : BT_config[4].Substring(8);
                   
                    if (User_config[1] != "error")
                        User_config[1] = HM_baud[Convert.ToInt32(User_config[1])];
                    break;
            }
            // Role "1" becomes the master-mode label and "0" the slave-mode label; any other text
            // passes through unchanged.
            if (User_config[2] == "1")
            {
                User_config[2]="主机模式";
            }
            else if (User_config[2] == "0")
            {
                User_config[2]="从机模式";
            }
            return User_config;
        }

        public void Search(ListBox SearchList)
        {
            string[] Lines;
            string[] AddrList;
            List<string> DistinctAddrList;
            switch (device)
            {
                case 0:
                    // The dialog appears before any waiting, because the inquiry below sleeps 9 s.
                    MessageBox.Show("等待9s");
                    read_BT_config();
                    // Dialect 0 goes on only if the raw role reply contains no '0' character
                    // anywhere. An empty reply also passes this check.
                    if (BT_config[2].IndexOf('0') == -1)
                    {
                        serialport.Open();
                        serialport.Write(GetState);
                        Thread.Sleep(100);
                        temp = serialport.ReadExisting();
                        // If the state reply contains INITIALIZED, the full five-step setup is
                        // sent before the inquiry.
                        if (temp.IndexOf(HC_state[0]) != -1)   //设备一开始工作，进入主机模式，串口会收到INITIALIZED
                        {
                            serialport.Write(AtSearch1);
                            Thread.Sleep(100);
                            temp = serialport.ReadExisting();
                            serialport.Write(AtSearch2);
                            Thread.Sleep(100);
                            temp = serialport.ReadExisting();
                            serialport.Write(AtSearch3);
                            Thread.Sleep(100);
                            temp = serialport.ReadExisting();
                            serialport.Write(AtSearch4);
                            Thread.Sleep(100);
                            temp = serialport.ReadExisting();
                            serialport.Write(AtSearch5);
                            // Waits 9 s so the inquiry results can collect in the input buffer
                            // before one read takes them all.
                            Thread.Sleep(9000);
                            temp = serialport.ReadExisting();
                            serialport.Close();

                            if (temp.IndexOf("OK") != -1)
                            {
                                // After "OK" and "+INQ:" are removed, each line keeps only the
                                // text before its first comma. For example,
                                // "+INQ:1234:56:abcdef,1f00,7fff" gives "1234:56:abcdef". A line
                                // with no comma makes Substring(0, -1) throw.
                                temp = temp.Replace("OK", "");
                                temp = temp.Replace("+INQ:", "");
                                Lines = temp.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                AddrList = new string[Lines.Length];
                                DistinctAddrList = new List<string>();

                                for (int i = 0; i < AddrList.Length; i++)
                                {
                                    AddrList[i] = Lines[i].Substring(0, Lines[i].IndexOf(","));
                                }
                                // Removes duplicates and keeps the order in which addresses were
                                // first seen.
                                foreach (string s in AddrList)
                                    if (!DistinctAddrList.Contains(s)) DistinctAddrList.Add(s);

                                //最后显示
                                if (DistinctAddrList.Count != 0)
                                {
                                    MessageBox.Show("搜索成功");
                                    foreach (string s in DistinctAddrList)
                                        SearchList.Items.Add(s);
                                }
                                else
                                    MessageBox.Show("搜索不到，请重新搜索");
                            }
                        }
                        else//设备已定时搜索完毕，进入搜索执行状态
                        {
                            // If the module is already INQUIRING, setup is skipped and only the
                            // inquiry command is sent, with the same 9 s wait and the same
                            // parsing.
                            if (temp.IndexOf(HC_state[4]) != -1)//设备已定时搜索完毕，进入搜索执行状态，返回4，进入搜索状态
                            {
                                serialport.Write(AtSearch5);
                                Thread.Sleep(9000);
                                temp = serialport.ReadExisting();
                                serialport.Close();

                                if (temp.IndexOf("OK") != -1)
                                {
                                    temp = temp.Replace("OK", "");
                                    temp = temp.Replace("+INQ:", "");
                                    Lines = temp.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                    AddrList = new string[Lines.Length];
                                    DistinctAddrList = new List<string>();

                                    for (int i = 0; i < AddrList.Length; i++)
                                    {
                                        AddrList[i] = Lines[i].Substring(0, Lines[i].IndexOf(","));
                                    }
                                    foreach (string s in AddrList)
                                        if (!DistinctAddrList.Contains(s)) DistinctAddrList.Add(s);

                                    //最后显示
                                    if (DistinctAddrList.Count != 0)
                                    {
                                        MessageBox.Show("搜索成功");
                                        foreach (string s in DistinctAddrList)
                                            SearchList.Items.Add(s);
                                    }
                                    else
                                        MessageBox.Show("搜索不到，请重新搜索");
                                }
                            }
                            else
                            {
                                // Any other state closes the port and reports failure without
                                // sending search commands.
                                serialport.Close();
                                MessageBox.Show("搜索失败");
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("请将模块设置成主模式");
                    }
                    break;
                case 1:
                    read_BT_config();
                    // Dialect 1 requires the raw role reply to be longer than 7 characters, with
                    // exactly "1" after the seventh.
                    if (BT_config[2].Length > 7 && BT_config[2].Substring(7) == "1")
                    {
                        serialport.Open();

                        serialport.Write(AtSearch1);
                        Thread.Sleep(100);
                        temp = serialport.ReadExisting();
                        serialport.Write(AtSearch2);
                        Thread.Sleep(100);
                        temp = serialport.ReadExisting();
                        serialport.Write(AtSearch3);
                        Thread.Sleep(100);
                        temp = serialport.ReadExisting();
                        serialport.Write(AtSearch4);
                        // The last two steps wait 1000 ms instead of 100 ms.
                        Thread.Sleep(1000);
                        temp = serialport.ReadExisting();
                        serialport.Write(AtSearch5);
                        Thread.Sleep(1000);
                        temp = serialport.ReadExisting();
                        serialport.Close();

                        if (temp.IndexOf("OK+DISCS") != -1)
                        {
                            // Only the "OK+DISCS" marker is removed. Each remaining line is added
                            // as is, with no address extraction and no duplicate removal.
                            temp = temp.Replace("OK+DISCS", "");
                            Lines = temp.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                            //最后显示
                            foreach (string s in Lines)
                                SearchList.Items.Add(s);
                        }
                    }
                    else
                    {
                        MessageBox.Show("请将模块设置成主模式");
                    }
                    break;
            }  
        }

        //连接执行
        public void ConnectBluetooth()
        {
            switch (device)
            {
                case 0:
                    serialport.Open();
                    serialport.Write("AT\r\n");
                    Thread.Sleep(100);
                    // Dialect 0 sends a bare AT, then pair, then link, 100 ms apart.
                    serialport.Write(ATPAIR);
                    Thread.Sleep(100);
                    serialport.Write(ATconnet);
                    Thread.Sleep(100);
                    serialport.Close();
                    break;
                case 1:
                    serialport.Open();
                    serialport.Write("AT");
                    Thread.Sleep(100);
                    serialport.Write(ATconnet);
                    Thread.Sleep(100);
                    serialport.Close();
                    break;
            }            
        }

        public void Reset()
        {
            switch (device)
            {
                // Only sets the DTR and RTS flags on the port object; no command is sent and the
                // port is not opened here.
                case 0:    //hc06模块重启无需重启指令，只需控制引脚
                    serialport.DtrEnable = true;
                    serialport.RtsEnable = true;
                    break;
                case 1:
                    serialport.Open();

                    serialport.Write("AT");
                    Thread.Sleep(100);
                    serialport.Write("AT+RESET");
                    // Waits 800 ms after the reset command before closing the port.
                    Thread.Sleep(800);

                    serialport.Close();
                    break;
            }
        }

        /// <summary>
        /// ATRNAME exists only for dialect 0 instances built with the address constructor. The
        /// reply gets a 3 s wait; "+RNAME:" and "OK" are removed, but line breaks remain.
        /// </summary>
        public string GetBtName()
        {
            serialport.Open();
            serialport.Write(ATRNAME);
            Thread.Sleep(3000);
            temp = serialport.ReadExisting();
            serialport.Close();

            string temp0 = temp;
            temp0 = temp0.Replace("+RNAME:", "");
            temp0 = temp0.Replace("OK", "");
            return temp0;
        }
        /// <summary>
        /// Each setting is sent only when its field is not empty. The result turns false if any
        /// sent command's reply lacks "OK", but the remaining commands are still sent.
        /// </summary>
        public bool write_User_config()
        {
            bool flag = true;
            serialport.Open();

            if (name != "")
            {
                serialport.Write(SetName);
                Thread.Sleep(100);
                temp = serialport.ReadExisting();
                if (temp.IndexOf("OK") == -1) flag = false;
            }

            if (baud != "")
            {
                serialport.Write(SetBaud);
                Thread.Sleep(100);
                temp = serialport.ReadExisting();
                if (temp.IndexOf("OK") == -1) flag = false;
            }

            if (HMmode != "")
            {
                serialport.Write(Sethsmode);
                Thread.Sleep(100);
                temp = serialport.ReadExisting();
                if (temp.IndexOf("OK") == -1) flag = false;
            }

            if (pin != "")
            {
                serialport.Write(SetPin);
                Thread.Sleep(100);
                temp = serialport.ReadExisting();
                if (temp.IndexOf("OK") == -1) flag = false;
            }

            serialport.Close();
            return flag;
        }
    }
}

/*
 * Builds the form for setting up a serial Bluetooth module and turns each button click into calls
 * on a command object. The auto-baud click creates the shared module instance and enables read,
 * search and reset only when the module answered, and those three buttons then reuse that
 * instance. Write, connect and remote-name clicks each build a new command from the current
 * fields, so they work without auto-baud. Read results go back into the boxes, and search results
 * go into resultList, where a selection is copied into remoteBox.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace OpenSerial
{
    class MainWindow : Form
    {
        /// <summary>
        /// MainWindowTests sets these fields and clicks these buttons directly.
        /// </summary>
        internal ComboBox portBox = new ComboBox { Width = 220 };
        internal ComboBox moduleBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        internal TextBox nameBox = new TextBox { Width = 220 };
        internal ComboBox baudBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        internal ComboBox roleBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        internal TextBox pinBox = new TextBox { Width = 220 };
        internal TextBox addrBox = new TextBox { Width = 220, ReadOnly = true };
        internal ListBox resultList = new ListBox { Width = 220, Height = 80 };
        internal TextBox remoteBox = new TextBox { Width = 220 };
        internal Button autoBaudButton = new Button { Text = "自动波特率", AutoSize = true };
        /// <summary>
        /// Read, search and reset start disabled because they use module, which stays null until
        /// the auto-baud click sets it.
        /// </summary>
        internal Button readButton = new Button { Text = "读取参数", AutoSize = true, Enabled = false };
        internal Button writeButton = new Button { Text = "写入参数", AutoSize = true };
        internal Button searchButton = new Button { Text = "搜索", AutoSize = true, Enabled = false };
        internal Button connectButton = new Button { Text = "连接", AutoSize = true };
        internal Button remoteNameButton = new Button { Text = "远程名称", AutoSize = true };
        internal Button resetButton = new Button { Text = "复位", AutoSize = true, Enabled = false };
        /// <summary>
        /// Replaced on every auto-baud click; a failed attempt still replaces it but disables the
        /// buttons that use it.
        /// </summary>
        private command module;

        public MainWindow()
        {
            Text = "OpenSerial";
            ClientSize = new System.Drawing.Size(360, 540);
            // Ports are listed once at startup, and portBox keeps the editable style, so a port
            // name can also be typed in.
            portBox.Items.AddRange(SerialPort.GetPortNames());
            // The selected index is passed to command as the device number, 0 for the first item
            // and 1 for the second, as the tests use them.
            moduleBox.Items.AddRange(new object[] { "HC-05", "HM-10" });
            moduleBox.SelectedIndex = 0;
            baudBox.Items.AddRange(command.HM_baud);
            // The order matters because SelectedIndex is written as the role, and the tests read
            // role 1 back as the second item.
            roleBox.Items.AddRange(new object[] { "从机模式", "主机模式" });

            var rows = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            rows.Controls.AddRange(new Control[]
            {
                Row("端口", portBox), Row("模块", moduleBox), Row("", autoBaudButton),
                Row("名称", nameBox), Row("波特率", baudBox), Row("模式", roleBox), Row("密码", pinBox), Row("地址", addrBox),
                Row("", readButton, writeButton), Row("", searchButton), Row("搜索结果", resultList),
                Row("远程地址", remoteBox), Row("", connectButton, remoteNameButton, resetButton)
            });
            Controls.Add(rows);

            autoBaudButton.Click += delegate
            {
                module = new command(portBox.Text, moduleBox.SelectedIndex);
                bool answered = module.AutoBaud();
                readButton.Enabled = searchButton.Enabled = resetButton.Enabled = answered;
                MessageBox.Show(answered ? "模块已应答" : "模块无应答");
            };
            readButton.Click += delegate
            {
                // Fields arrive in the order name, baud, role, pin, address, and in the tests an
                // unanswered read gives "error" in all five.
                string[] config = module.Read_User_config();
                nameBox.Text = config[0];
                baudBox.SelectedItem = config[1];
                roleBox.SelectedItem = config[2];
                pinBox.Text = config[3];
                addrBox.Text = config[4];
            };
            writeButton.Click += delegate
            {
                // Convert.ToString turns a null SelectedItem into an empty string, and an
                // unselected roleBox gives -1; the tests show that blank fields are left unchanged
                // and that a fully blank write returns false.
                bool written = new command(portBox.Text, moduleBox.SelectedIndex, nameBox.Text,
                    Convert.ToString(baudBox.SelectedItem), roleBox.SelectedIndex, pinBox.Text).write_User_config();
                MessageBox.Show(written ? "写入成功" : "写入失败");
            };
            searchButton.Click += delegate
            {
                resultList.Items.Clear();
                module.Search(resultList);
            };
            resultList.SelectedIndexChanged += delegate
            {
                // SelectedItem is null whenever nothing is selected, for example after the list
                // was cleared.
                if (resultList.SelectedItem != null)
                    remoteBox.Text = resultList.SelectedItem.ToString();
            };
            connectButton.Click += delegate
            {
                new command(portBox.Text, moduleBox.SelectedIndex, remoteBox.Text).ConnectBluetooth();
            };
            remoteNameButton.Click += delegate
            {
                MessageBox.Show(new command(portBox.Text, moduleBox.SelectedIndex, remoteBox.Text).GetBtName());
            };
            resetButton.Click += delegate
            {
                module.Reset();
            };
        }

        /// <summary>
        /// Puts a label of fixed width before the controls so every row's controls start at the
        /// same column, and an empty label keeps button rows aligned.
        /// </summary>
        private static Control Row(string label, params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.Add(new Label { Text = label, Width = 70, TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
            row.Controls.AddRange(controls);
            return row;
        }
    }
}

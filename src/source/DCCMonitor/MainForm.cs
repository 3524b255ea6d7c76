/*
 * Main window that reads a packet report from a serial port and shows it as lists. Connecting
 * saves the port settings, opens the port and starts a timer. Each tick reads whatever text is
 * waiting and hands it to ReceiveText, which cuts it into lines, keeps an unfinished last line in
 * mRestLine and feeds each complete line to the shared DCCinterpreter. Whenever the interpreter
 * reports a change, RefreshLists rebuilds the three lists and the statistics labels from its
 * state. Disconnecting or closing the window stops the timer before closing the port.
 */
using System;
using System.Windows.Forms;
using EvviFen;

namespace DCCMonitor
{
    public class MainForm : Form
    {
        public AppSetting mSetting;
        public System.IO.Ports.SerialPort mPort;
        public DCCinterpreter mInterpreter;
        public System.Windows.Forms.Timer mTimer;
        public string mSettingFileName;
        /// <summary>
        /// Holds the text after the last newline seen so far; it is put in front of the next
        /// received text, so a line split across reads is joined again.
        /// </summary>
        public string mRestLine;

        public ComboBox mPortNameBox;
        public TextBox mBaudrateBox;
        public CheckBox mDtrBox;
        public Button mConnectButton;
        public ListView mPacketList;
        public ListView mLocList;
        public ListView mAccList;
        public Label mTotalLabel;
        public Label mIdleLabel;
        public Label mPreambleLabel;

        public MainForm()
        {
            mPort = new System.IO.Ports.SerialPort();
            mInterpreter = new DCCinterpreter();
            mRestLine = "";
            mSettingFileName = System.IO.Path.Combine(Application.StartupPath, "AppSetting.xml");
            // Settings are read before the controls are built so that the boxes start with the
            // saved values; a missing file gives an empty port, baud rate 0 and DTR off.
            mSetting = AppSetting.LoadFromFile(mSettingFileName);

            Text = "DCC Monitor";
            Width = 900;
            Height = 650;

            // Connection
            mPortNameBox = new ComboBox();
            // Lists the ports present at start; the combo box still accepts a typed name that is
            // not in the list.
            mPortNameBox.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());
            mPortNameBox.Text = mSetting.mPortName;
            mBaudrateBox = new TextBox();
            mBaudrateBox.Text = mSetting.mBaudrate.ToString();
            mDtrBox = new CheckBox();
            mDtrBox.Text = "DTR";
            mDtrBox.Checked = mSetting.mDtrEnable;
            mConnectButton = new Button();
            mConnectButton.Text = "Connect";
            mConnectButton.Click += ConnectButton_Click;

            FlowLayoutPanel tmpConnection = new FlowLayoutPanel();
            tmpConnection.AutoSize = true;
            tmpConnection.Dock = DockStyle.Fill;
            tmpConnection.Controls.Add(NewLabel("", "Port:"));
            tmpConnection.Controls.Add(mPortNameBox);
            tmpConnection.Controls.Add(NewLabel("", "Baud rate:"));
            tmpConnection.Controls.Add(mBaudrateBox);
            tmpConnection.Controls.Add(mDtrBox);
            tmpConnection.Controls.Add(mConnectButton);

            // Statistics
            mTotalLabel = NewLabel("TotalLabel", "Total: 0");
            mIdleLabel = NewLabel("IdleLabel", "Idle: 0");
            mPreambleLabel = NewLabel("PreambleLabel", "Longest preamble: 0");
            tmpConnection.Controls.Add(mTotalLabel);
            tmpConnection.Controls.Add(mIdleLabel);
            tmpConnection.Controls.Add(mPreambleLabel);

            // Lists
            mPacketList = NewList("PacketList", new string[] { "No", "Count", "Data", "Notes", "Time" });
            mLocList = NewList("LocList", new string[] { "Address", "Type", "Direction", "Speed", "Functions", "Time" });
            mAccList = NewList("AccList", new string[] { "Address", "Status" });

            // Row 0 sizes itself to the connection bar, which spans both columns. The packet list
            // spans both columns in the 60% row, and the 40% row splits into locomotives (70%) and
            // accessories (30%).
            TableLayoutPanel tmpTable = new TableLayoutPanel();
            tmpTable.Dock = DockStyle.Fill;
            tmpTable.ColumnCount = 2;
            tmpTable.RowCount = 3;
            tmpTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            tmpTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            tmpTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tmpTable.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            tmpTable.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            tmpTable.Controls.Add(tmpConnection, 0, 0);
            tmpTable.SetColumnSpan(tmpConnection, 2);
            tmpTable.Controls.Add(mPacketList, 0, 1);
            tmpTable.SetColumnSpan(mPacketList, 2);
            tmpTable.Controls.Add(mLocList, 0, 2);
            tmpTable.Controls.Add(mAccList, 1, 2);
            Controls.Add(tmpTable);

            // Mono's SerialPort raises no DataReceived on Linux: read on a timer
            mTimer = new System.Windows.Forms.Timer();
            // The timer reads every 100 ms, but it runs only while the port is open:
            // ConnectButton_Click starts it and ClosePort stops it.
            mTimer.Interval = 100;
            mTimer.Tick += Timer_Tick;

            FormClosing += MainForm_FormClosing;
        }
        public Label NewLabel(string inName, string inText)
        {
            Label tmpLabel = new Label();
            tmpLabel.Name = inName;
            tmpLabel.Text = inText;
            tmpLabel.AutoSize = true;
            tmpLabel.Margin = new Padding(3, 8, 3, 3);
            return tmpLabel;
        }
        /// <summary>
        /// Builds a details-view list with one column per header; Data and Notes get 250 pixels and
        /// every other column gets 80.
        /// </summary>
        public ListView NewList(string inName, string[] inColumns)
        {
            ListView tmpList = new ListView();
            tmpList.Name = inName;
            tmpList.View = View.Details;
            tmpList.FullRowSelect = true;
            tmpList.Dock = DockStyle.Fill;
            foreach (string tmpstr in inColumns)
            {
                tmpList.Columns.Add(tmpstr, (tmpstr == "Data" || tmpstr == "Notes") ? 250 : 80);
            }
            return tmpList;
        }

        /// <summary>
        /// Toggles the connection: an open port is closed; otherwise the entries are checked, saved
        /// and used to open the port.
        /// </summary>
        public void ConnectButton_Click(object sender, EventArgs e)
        {
            int tmpBaudrate;

            if (mPort.IsOpen)
            {
                ClosePort();
                return;
            }
            if (mPortNameBox.Text == "")
            {
                MessageBox.Show("Enter a port name.", Text);
                return;
            }
            if (!int.TryParse(mBaudrateBox.Text, out tmpBaudrate))
            {
                MessageBox.Show("The baud rate must be a number.", Text);
                return;
            }

            // Settings are saved before the open is tried, so entries whose port fails to open are
            // still kept for the next start.
            mSetting.mPortName = mPortNameBox.Text;
            mSetting.mBaudrate = tmpBaudrate;
            mSetting.mDtrEnable = mDtrBox.Checked;
            mSetting.SaveToFile(mSettingFileName);

            try
            {
                mPort.PortName = mSetting.mPortName;
                mPort.BaudRate = mSetting.mBaudrate;
                mPort.DtrEnable = mSetting.mDtrEnable;
                mPort.Open();
            }
            catch (Exception ex)
            {
                // After any failure to set up or open the port, the timer stays stopped and the
                // button keeps reading Connect.
                MessageBox.Show("The port " + mSetting.mPortName + " can't be opened: " + ex.Message, Text);
                return;
            }
            // Drops any partial line left from an earlier connection so it is not joined to the
            // first new line.
            mRestLine = "";
            mConnectButton.Text = "Disconnect";
            mTimer.Start();
        }
        public void ClosePort()
        {
            // Stopping the timer first means no tick reads from the port after it closes.
            mTimer.Stop();
            // The IsOpen check lets this run from FormClosing even when no port was ever opened.
            if (mPort.IsOpen)
            {
                mPort.Close();
            }
            mConnectButton.Text = "Connect";
        }
        public void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            ClosePort();
        }
        public void Timer_Tick(object sender, EventArgs e)
        {
            // BytesToRead skips the read when nothing has arrived; ReadExisting returns all
            // buffered text, which may end in the middle of a line.
            if (mPort.IsOpen && mPort.BytesToRead > 0)
            {
                ReceiveText(mPort.ReadExisting());
            }
        }

        // Splits the text into report lines; an unfinished last line waits for the next text
        public void ReceiveText(string inText)
        {
            // Example: with mRestLine "   20 00000011 011" and the text "10100 01110111\r\n", the
            // split gives the joined line plus an empty last element, so one line is interpreted
            // and mRestLine becomes "".
            string[] tmpLines = (mRestLine + inText).Split('\n');

            mRestLine = tmpLines[tmpLines.Length - 1];
            for (int i = 0; i < tmpLines.Length - 1; i++)
            {
                // Lines end in \r\n, so the \r left after splitting on \n is trimmed; empty lines,
                // such as a blank line inside a report, are skipped.
                string tmpstr = tmpLines[i].TrimEnd('\r');
                // The lists are rebuilt only when Interprete reports a change, not after every
                // line.
                if (tmpstr != "" && mInterpreter.Interprete(tmpstr))
                {
                    RefreshLists();
                }
            }
        }
        /// <summary>
        /// Rebuilds every list from the interpreter's current collections, so order and content
        /// always follow them; BeginUpdate and EndUpdate stop each list from redrawing while it is
        /// refilled.
        /// </summary>
        public void RefreshLists()
        {
            mPacketList.BeginUpdate();
            mPacketList.Items.Clear();
            foreach (DCCitem tmpItem in mInterpreter.items)
            {
                // Columns follow the headers No, Count, Data, Notes and Time; an item flagged
                // Error shows its ErrorMessage in place of notes.
                mPacketList.Items.Add(new ListViewItem(new string[] {
                    tmpItem.No.ToString(),
                    tmpItem.Count.ToString(),
                    tmpItem.GetRawDataText(),
                    tmpItem.Error ? tmpItem.ErrorMessage : tmpItem.GetNotesText(),
                    tmpItem.GetCurrentFreshness() }));
            }
            mPacketList.EndUpdate();

            mLocList.BeginUpdate();
            mLocList.Items.Clear();
            foreach (LocItem tmpItem in mInterpreter.LocItems)
            {
                // Speed is shown as speed over step count, such as 6/28, and Function is shown in
                // binary, so a value of 3 reads 11.
                mLocList.Items.Add(new ListViewItem(new string[] {
                    tmpItem.Address.ToString(),
                    tmpItem.GetAddressType(),
                    tmpItem.GetDirection(),
                    tmpItem.Speed.ToString() + "/" + tmpItem.MaxSpeed.ToString(),
                    Convert.ToString((Int64)tmpItem.Function, 2),
                    tmpItem.GetCurrentFreshness() }));
            }
            mLocList.EndUpdate();

            mAccList.BeginUpdate();
            mAccList.Items.Clear();
            foreach (AccItem tmpItem in mInterpreter.AccItems)
            {
                mAccList.Items.Add(new ListViewItem(new string[] { tmpItem.No.ToString(), tmpItem.Status.ToString() }));
            }
            mAccList.EndUpdate();

            // The labels are rewritten from the interpreter's counters on every refresh.
            mTotalLabel.Text = "Total: " + mInterpreter.CountTotalPacket.ToString();
            mIdleLabel.Text = "Idle: " + mInterpreter.CountIdlePacket.ToString();
            mPreambleLabel.Text = "Longest preamble: " + mInterpreter.LengthPreamble.ToString();
        }
    }
}

/*
 * Drives MainForm through ReceiveText without a serial port, as the read timer would, and reads
 * the results back from the named controls. The report arrives in two pieces cut in the middle of
 * a packet line, with a blank line inside. Once the report closes, the packet, locomotive and
 * accessory lists and the three statistics labels must all be filled.
 */
using System.Windows.Forms;
using Xunit;

namespace DCCMonitor.Tests
{
    public class MainFormTests
    {
        public static ListView FindList(Form inForm, string inName)
        {
            return (ListView)inForm.Controls.Find(inName, true)[0];
        }

        [Fact]
        public void AReportCutMidLineFillsTheListsAndCounters()
        {
            using (MainForm tmpForm = new MainForm())
            {
                tmpForm.ReceiveText("Total: 120\r\nIdle: 40\r\nLongest preamble: 16\r\nCount   Packet\r\n   20 00000011 011");
                // Nothing is listed yet: the cut line waits in the form, and the report has no
                // closing line so far.
                Assert.Empty(FindList(tmpForm, "PacketList").Items);
                tmpForm.ReceiveText("10100 01110111\r\n    1 10000001 11111000 01111001\r\n\r\n   40 11111111 00000000 11111111\r\n=============================\r\n");

                ListView tmpPackets = FindList(tmpForm, "PacketList");
                Assert.Equal(3, tmpPackets.Items.Count);
                // The newest packet comes first, so the idle packet is row 0 and the first packet
                // line is row 2.
                Assert.Equal("Idle packet", tmpPackets.Items[0].SubItems[3].Text);
                Assert.Equal("00000011 01110100 01110111 ", tmpPackets.Items[2].SubItems[2].Text);
                ListViewItem tmpLoc = FindList(tmpForm, "LocList").Items[0];
                Assert.Equal(new[] { "3", "Short", "FWD", "6/28" },
                    new[] { tmpLoc.SubItems[0].Text, tmpLoc.SubItems[1].Text, tmpLoc.SubItems[2].Text, tmpLoc.SubItems[3].Text });
                Assert.Equal("1", FindList(tmpForm, "AccList").Items[0].Text);
                Assert.Equal("Total: 120", tmpForm.Controls.Find("TotalLabel", true)[0].Text);
                Assert.Equal("Idle: 40", tmpForm.Controls.Find("IdleLabel", true)[0].Text);
                Assert.Equal("Longest preamble: 16", tmpForm.Controls.Find("PreambleLabel", true)[0].Text);
            }
        }
    }
}

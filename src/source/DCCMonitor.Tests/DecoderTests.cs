/*
 * Tests DCCinterpreter by giving it text shaped like a packet report: a "Count   Packet" header,
 * then lines of a count followed by packet bytes in binary, then a line of equal signs that closes
 * the report. The tests check the packet list, which holds one item per distinct packet, numbers
 * items in arrival order and keeps the newest first. They also check the decoded notes, the
 * locomotive and accessory lists kept per address, and the statistics counters. Later reports fed
 * to the same interpreter show that known entries are updated in place and not added again.
 */
using System.Linq;
using EvviFen;
using Xunit;

namespace DCCMonitor.Tests
{
    public class DecoderTests
    {
        // Hands a report to the interpreter line by line, as the window does
        public static bool Feed(DCCinterpreter inInterpreter, params string[] inLines)
        {
            // Each line overwrites the flag, so the result is what the last line returned.
            bool bChanged = false;
            foreach (string tmpstr in inLines)
            {
                bChanged = inInterpreter.Interprete(tmpstr);
            }
            return bChanged;
        }

        [Fact]
        public void PacketsAreListedOncePerDistinctPacketWithNotesNewestFirst()
        {
            DCCinterpreter tmpInterpreter = new DCCinterpreter();

            // Eleven packet lines give eleven items, including the six-byte one and the line with
            // count 12345; the true here comes from the last line fed, the closing separator.
            bool bEnded = Feed(tmpInterpreter, "Count   Packet",
                "   20 00000011 01110100 01110111",
                "    4 00000011 00111111 10110010 10001110",
                "    2 00000011 10010001 10010010",
                "    6 11000100 11010010 01110100 01100010",
                "    1 10000001 11111000 01111001",
                "   40 11111111 00000000 11111111",
                "12345 00000000 00000000 00000000",
                "    5 11000100 11010010 00111111 10110010 10011011",
                "    1 00000011 10110001 10110010",
                "    1 00000011 11011111 00000001 11011101",
                "    1 11000100 11010010 11101100 00000000 00000001 11111011",
                "=============================");

            Assert.True(bEnded);
            // The numbers run 10 down to 0 in list order: items are numbered by arrival from 0,
            // and the newest sits first.
            Assert.Equal(Enumerable.Range(0, 11).Reverse(), tmpInterpreter.items.Select(x => x.No));
            // Ordering by No restores arrival order, so tmpItems[i] is the i-th packet line of the
            // report; for example, index 6 is the line with count 12345.
            DCCitem[] tmpItems = tmpInterpreter.items.OrderBy(x => x.No).ToArray();
            Assert.Equal(20, tmpItems[0].Count);
            // The raw text writes each byte in binary followed by a space, including a trailing
            // one.
            Assert.Equal("00000011 01110100 01110111 ", tmpItems[0].GetRawDataText());
            Assert.Equal("Loco, ADR:3, (28 Steps) DIR:FWD, SPD:6", tmpItems[0].GetNotesText());
            Assert.Equal("Loco, ADR:3, (128 Steps) DIR:FWD, SPD:50", tmpItems[1].GetNotesText());
            Assert.Equal("Loco, ADR:3, FNC(0-5): 11", tmpItems[2].GetNotesText());
            Assert.Equal("Loco, ADR:1234, (28 Steps) DIR:FWD, SPD:6", tmpItems[3].GetNotesText());
            Assert.Equal("Acc, ADR:1, RAWADR: 000000000, DAT: 0000", tmpItems[4].GetNotesText());
            Assert.Equal("Idle packet", tmpItems[5].GetNotesText());
            Assert.Equal("Broadcast, ADR:0, ALL", tmpItems[6].GetNotesText());
            Assert.Equal("Loco, ADR:1234, (128 Steps) DIR:FWD, SPD:50", tmpItems[7].GetNotesText());
            Assert.Equal("Loco, ADR:3, FNC(5-12): 1", tmpItems[8].GetNotesText());
            Assert.Equal("Loco, ADR:3, FNC(21-28): 1", tmpItems[9].GetNotesText());
            // Six bytes: kept, but a size that Decode refuses
            Assert.Equal("11000100 11010010 11101100 00000000 00000001 11111011 ", tmpItems[10].GetRawDataText());
            Assert.Equal("Unknown datas", tmpItems[10].ErrorMessage);
            // Only the six-byte item is flagged; the ten decodable packets carry no error.
            Assert.DoesNotContain(tmpItems.Take(10), x => x.Error);

            // The same packet in the next report: its count follows, no new item
            Feed(tmpInterpreter, "Count   Packet", "   25 00000011 01110100 01110111", "=============================");
            // The count 25 replaces 20 instead of adding to it, and the packet keeps its number 0.
            Assert.Equal(11, tmpInterpreter.items.Count);
            Assert.Equal(25, tmpInterpreter.items.Single(x => x.No == 0).Count);
        }

        [Fact]
        public void LocomotivesAreKeptOncePerAddress()
        {
            DCCinterpreter tmpInterpreter = new DCCinterpreter();

            // Three packets for addresses 3, 1234 and 5; the locomotive list keeps the order in
            // which each address first appeared.
            Feed(tmpInterpreter, "Count   Packet",
                "   20 00000011 00111111 00110010 00001110",
                "    6 11000100 11010010 01110100 01100010",
                "    2 00000101 10010001 10010100",
                "=============================");

            Assert.Equal(3, tmpInterpreter.LocItems.Count);
            LocItem tmpLoc = tmpInterpreter.LocItems[0];
            // Address 3 was first seen through a 128-step packet, so it holds that packet's
            // reverse direction and speed 50.
            Assert.Equal(new object[] { 3, "Short", "REV", 50, 128 },
                new object[] { tmpLoc.Address, tmpLoc.GetAddressType(), tmpLoc.GetDirection(), tmpLoc.Speed, tmpLoc.MaxSpeed });
            tmpLoc = tmpInterpreter.LocItems[1];
            Assert.Equal(new object[] { 1234, "Long", "FWD", 6, 28 },
                new object[] { tmpLoc.Address, tmpLoc.GetAddressType(), tmpLoc.GetDirection(), tmpLoc.Speed, tmpLoc.MaxSpeed });
            // First seen through a function packet: its functions are kept
            Assert.Equal(5, tmpInterpreter.LocItems[2].Address);
            Assert.Equal(3UL, tmpInterpreter.LocItems[2].Function);

            // A known address is updated, not added
            Feed(tmpInterpreter, "Count   Packet", "   20 00000011 01110100 01110111", "=============================");
            // The 28-step packet for address 3 overwrites its direction, speed and step count, as
            // the later assertion of FWD, 6 and 28 shows.
            Assert.Equal(3, tmpInterpreter.LocItems.Count);

            // Function packets keep the speed, and each sets only its own group: F0 F1, F5, F20, F21, then F2 alone
            Feed(tmpInterpreter, "Count   Packet", "    1 00000011 10010001 10010010", "    1 00000011 10110001 10110010",
                "    1 00000011 11011110 10000000 01011101", "    1 00000011 11011111 00000001 11011101", "=============================");
            Feed(tmpInterpreter, "Count   Packet", "    1 00000011 10000010 10000001", "=============================");
            tmpLoc = tmpInterpreter.LocItems[0];
            // Speed fields stay as the 28-step packet left them. The expected mask has bits 2, 5,
            // 20 and 21 set, matching F2, F5, F20 and F21 in the comment above, so F0 and F1 were
            // cleared when the last packet rewrote their group.
            Assert.Equal(new object[] { "FWD", 6, 28, 0x300024UL },
                new object[] { tmpLoc.GetDirection(), tmpLoc.Speed, tmpLoc.MaxSpeed, tmpLoc.Function });
        }

        [Fact]
        public void AccessoriesAreKeptOncePerAddressWithTheirStatus()
        {
            DCCinterpreter tmpInterpreter = new DCCinterpreter();

            // Two accessory packets for addresses 1 and 2 give two items, with No holding the
            // address, in arrival order.
            Feed(tmpInterpreter, "Count   Packet",
                "    1 10000001 11111000 01111001",
                "    1 10000001 11111010 01111011",
                "=============================");
            Assert.Equal(new[] { 1, 2 }, tmpInterpreter.AccItems.Select(x => x.No));
            Assert.Equal(0, tmpInterpreter.AccItems[0].Status);

            // A new packet for address 1 changes its Status from 0 to 1 in place, and no third
            // item appears.
            Feed(tmpInterpreter, "Count   Packet", "    1 10000001 11111001 01111000", "=============================");
            Assert.Equal(2, tmpInterpreter.AccItems.Count);
            Assert.Equal(1, tmpInterpreter.AccItems[0].Status);
        }

        [Fact]
        public void StatisticsLinesSetTheCounters()
        {
            DCCinterpreter tmpInterpreter = new DCCinterpreter();

            // Feed returns what the last line gave, so the false shows that a statistics line
            // reports no list change, while each value is still stored.
            Assert.False(Feed(tmpInterpreter, "Total: 120", "Idle: 40", "Longest preamble: 16"));
            Assert.Equal(120, tmpInterpreter.CountTotalPacket);
            Assert.Equal(40, tmpInterpreter.CountIdlePacket);
            Assert.Equal(16, tmpInterpreter.LengthPreamble);
        }
    }
}

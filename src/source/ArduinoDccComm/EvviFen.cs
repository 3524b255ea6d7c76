/*
 * Turns the text report of a DCC track monitor into decoded packets and per-locomotive and
 * per-accessory state. DCCinterpreter.Interprete is fed one line at a time. Counter lines fill the
 * totals, a "Count" line opens a block of packet lines, and a line of "=" closes it. Each packet
 * line becomes a DCCitem whose Decode fills address, speed and function fields. Update then merges
 * that item into LocItems or AccItems. The Get…Text methods only format fields that were already
 * decoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviFen
{
    /// <summary>
    /// Last known state of one locomotive, keyed by Address. Function holds the same bit layout
    /// that DCCitem.DecodeCommand writes: bit 0 is F0, bits 1-4 are F1-F4, bits 5-12 are F5-F12,
    /// and so on upward.
    /// </summary>
    public class LocItem
    {
        public int No;
        public int Address;
        public int AddressType;
        public int Direction;
        public int Speed;
        public int MaxSpeed;
        public UInt64 Function;
        /// <summary>
        /// Environment.TickCount in milliseconds at the last update; GetCurrentFreshness measures
        /// its age from it.
        /// </summary>
        public int Time;

        public string GetAddressType()
        {
            switch (AddressType)
            {
                case 0: return "Unknown";
                case 1: return "Short";
                case 2: return "Long";
                default: return "Error";
            }
        }
        public string GetDirection()
        {
            switch (Direction)
            {
                case 0: return "Unknown";
                case 1: return "FWD";
                case 2: return "REV";
                default: return "Error";
            }
        }
        public string GetCurrentFreshness()
        {
            int ElapsedSeconds;
            string tmp;

            // The int subtraction is in milliseconds and the division truncates. For example,
            // 125000 ms gives 125 s, which falls in the minutes band and is shown as "2 min".
            ElapsedSeconds = (Environment.TickCount - Time) / 1000;
            if (ElapsedSeconds < 5)
            {
                tmp = "Now";
            }
            else if (ElapsedSeconds < 60)
            {
                tmp = ElapsedSeconds.ToString() + " sec";
            }
            else if (ElapsedSeconds < 60 * 60)
            {
                tmp = (ElapsedSeconds / 60).ToString() + " min";
            }
            else
            {
                tmp = (ElapsedSeconds / (60 * 60)).ToString() + " hour";
            }

            return tmp;
        }
    }
    /// <summary>
    /// Last seen state of one accessory. No holds the decoded accessory address and Status holds
    /// the low bit of its last packet's second byte.
    /// </summary>
    public class AccItem
    {
        public int No;
        public int Type;
        public int Status;
    }

    /// <summary>
    /// One distinct packet pattern seen on the track. Repeats of the same bytes update Count and
    /// Time on a single item instead of adding new ones.
    /// </summary>
    public class DCCitem
    {
        public int No;
        public int Time;
        public byte[] RawData;
        /// <summary>
        /// Value of the first token on the packet line.
        /// </summary>
        public int Count;
        /// <summary>
        /// Number of non-empty tokens on the line, including the count token, so the packet bytes
        /// are RawData[0..Size-2].
        /// </summary>
        public int Size;

        public int Type;
        public int DataType;
        public int DataCommand;

        public int Address;
        public int AddressType;
        public int Direction;
        public int Speed;
        public int MaxSpeed;
        public UInt64 Function;

        public bool Idle;
        public bool Preamble;
        public bool Error;
        public string ErrorMessage;

        /// <summary>
        /// RawData starts at 5 bytes. Interprete replaces it with an array at least as long as the
        /// line's token count.
        /// </summary>
        public DCCitem()
        {
            RawData = new byte[5];
            ErrorMessage = "";
            Error = false;

            Address = 0;
            Direction = 0;
            Speed = 0;
            Type = 0;
            Idle = false;
            Preamble = false;
            DataCommand = 0;
            DataType = 0;
        }
        /// <summary>
        /// Matches only when the token counts are equal and the first Size-1 bytes agree. The err
        /// check in the loop stops it at the first difference.
        /// </summary>
        public bool IsSameRawData(byte[] inRawDatas, int inSize)
        {
            int i;
            int err = 0;

            if (Size != inSize)
            {
                err++;
            }

            for (i = 0; (err == 0) && (i < (inSize - 1)); i++)
            {
                if (RawData[i] != inRawDatas[i])
                {
                    err++;
                }
            }

            return (err <= 0);
        }
        /// <summary>
        /// Copies exactly four bytes, so both arrays must hold at least four; bytes beyond the
        /// fourth are not copied.
        /// </summary>
        public void SetRawData(byte[] inRawDatas, int inSize)
        {
            RawData[0] = inRawDatas[0];
            RawData[1] = inRawDatas[1];
            RawData[2] = inRawDatas[2];
            RawData[3] = inRawDatas[3];

            Size = inSize;
        }
        public string Reverse(string inText)
        {
            char[] charArray = inText.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
        public string GetRawDataText()
        {
            string tmpstr = "";
            int i;

            // Stops at Size-1 because Size also counts the leading count token.
            for (i = 0; i < (Size - 1); i++)
            {
                tmpstr += Convert.ToString(RawData[i], 2).PadLeft(8, '0') + " ";
            }

            return tmpstr;
        }
        public void Decode()
        {
            // Accepts 1 to 5 packet bytes (Size 2 to 6). Any other length is only flagged and
            // keeps its constructor defaults, so GetTypeText reports it as "Unknown".
            if ((Size == 2) || (Size == 3) || (Size == 4) || (Size == 5) || (Size == 6))
            {
                this.DecodeAddress();
            }
            else
            {
                Error = true;
                ErrorMessage = "Unknown datas";
            }
        }
        /// <summary>
        /// The value of the first byte picks the packet kind; each branch returns as soon as it
        /// matches. Type 99 marks anything unmatched, and GetNotesText then omits address details
        /// because Type is above 10.
        /// </summary>
        public void DecodeAddress()
        {
            if (RawData[0] == 0)
            {
                Type = 1;
                return;
            }
            // A short address is the byte itself, with the command in byte 1. AddressType 1 is
            // therefore also the command's index, which Update relies on.
            if ((RawData[0] >= 1) && (RawData[0] <= 127))
            {
                Type = 2;
                Address = RawData[0];
                AddressType = 1;
                DecodeCommand(1);
                return;
            }
            // Accessory packet. Bits 4-6 of byte 1 are inverted to give the upper address bits.
            // For example, bytes 0x81 0xFB give empty_bits 0, ext_add 0 and Address (1-1)*4 + 1 +
            // 1 = 2, with Direction 1.
            if ((RawData[0] >= 128) && (RawData[0] <= 191))
            {
                Type = 10;
                DataType = 30;
                Direction = RawData[1] & 1;
                int empty_bits = 0x0F & ~(RawData[1] >> 4);
                int ext_add = empty_bits << 6;
                Address = ((RawData[0] & 0x3f) + ext_add - 1) * 4 + ((RawData[1] >> 1) & 0x03) + 1;
                return;
            }
            // Long address: the 14 bits below the 0xC0 prefix. For example, 0xC0 0x64 gives 0xC064
            // - 0xC000 = 100. The command is in byte 2, matching AddressType 2.
            if ((RawData[0] >= 192) && (RawData[0] <= 231))
            {
                Type = 2;
                Address = (RawData[0] << 8) + RawData[1] - 49152;
                AddressType = 2;
                DecodeCommand(2);
                return;
            }
            // The later bytes are read as zero when the line was short, since a fresh RawData
            // array is zero-filled.
            if ((RawData[0] == 255) && (RawData[1] == 0) && (RawData[2] == 255) && (RawData[3] == 0))
            {
                Type = 80;
                Idle = true;
                return;
            }
            Type = 99;
        }
        /// <summary>
        /// The top 3 bits of the command byte select the group and the low 5 bits are its payload.
        /// Values 0 and 7 only set DataType. Each function case first clears its own bits and then
        /// adds, so the addition acts as a bitwise OR that leaves the other groups intact.
        /// </summary>
        public void DecodeCommand(int inIndex)
        {
            DataType = RawData[inIndex] >> 5;
            DataCommand = RawData[inIndex] & 0x1F;

            switch (DataType)
            {
                // Extended commands
                case 1:
                    if (DataCommand == 0x1F)
                    {
                        // 128-step speed uses the next byte: bit 7 set means forward, and bits 0-6
                        // are the speed. For example, 0x3F 0x85 gives FWD with speed 5.
                        Direction = ((RawData[inIndex + 1] >> 7)>0) ? 1 : 2;
                        Speed = (0x7F & RawData[inIndex + 1]);
                        MaxSpeed = 128;
                    }
                    else
                    {
                        Error = true;
                        ErrorMessage = "Unknown advanced command datas";
                    }
                    break;

                // Speed - Reverse direction
                case 2:
                    Direction = 2;
                    // The 28-step value joins the low nibble with bit 4 as its least significant
                    // bit, then subtracts 3 and clamps at 0. For example, 0x68 gives 8<<1 + 0 - 3
                    // = 13, forward. Raw values 0-3 all give 0.
                    Speed = Math.Max(0, ((RawData[inIndex] & 0x0F) << 1) + ((RawData[inIndex] >> 4) & 0x01) - 3);
                    MaxSpeed = 28;
                    break;

                // Speed - Forward direction
                case 3:
                    Direction = 1;
                    Speed = Math.Max(0, ((RawData[inIndex] & 0x0F) << 1) + ((RawData[inIndex] >> 4) & 0x01) - 3);
                    MaxSpeed = 28;
                    break;

                // Functions - F0-F4
                case 4:
                    // Byte bit 4 becomes Function bit 0 (F0), and the low nibble becomes bits 1-4.
                    // For example, 0x91 leaves the low five bits as 00011, meaning F0 and F1 are
                    // on.
                    Function = Function & 0xFFFFFFFFE0;
                    Function = Function
                        + Convert.ToUInt64((RawData[inIndex] & 0x0F) << 1)
                        + Convert.ToUInt64((RawData[inIndex] >> 4) & 0x1);
                    break;

                // Functions - F5-F12
                case 5:
                    // Bit 4 set means F5-F8, stored at bits 5-8. Bit 4 clear means F9-F12, stored
                    // at bits 9-12.
                    if ((RawData[inIndex]&0x10)>0)
                    {
                        Function = (Function & 0xFFFFFFFE1F) + (Convert.ToUInt64(RawData[inIndex] & 0x0F) << 5);
                    }
                    else
                    {
                        Function = (Function & 0xFFFFFFE1FF) + (Convert.ToUInt64(RawData[inIndex] & 0x0F) << 9);
                    }
                    break;

                // Functions - F13-F68
                case 6:
                    // The whole next byte is an 8-function block whose position depends on the
                    // payload. 0x1E places it at bit 13, 0x1F at bit 21 and 0x18 at bit 29. Any
                    // other payload leaves Function unchanged.
                    UInt64 AddPart = Convert.ToUInt64(RawData[inIndex+1] & 0xFF);
                    switch(RawData[inIndex]&0x1F){
                        case 0x1E:
                            Function = (Function & 0xFFFFE01FFF) + (AddPart << 13);
                            break;
                        case 0x1F:
                            Function = (Function & 0xFFE01FFFFF) + (AddPart << 21);
                            break;
                        case 0x18:
                            Function = (Function & 0xE01FFFFFFF) + (AddPart << 29);
                            break;
                        default:
                            break;
                    }

                    break;
            }
        }
        /// <summary>
        /// Formats the fields set by DecodeCommand, or by DecodeAddress for DataType 30. The binary
        /// function strings are not padded, so leading zeros are dropped.
        /// </summary>
        public string GetDetailCommand()
        {
            string tmpstr;
            int EmptyBits;
            int NumAccessory;
            int DataCode;

            switch (DataType)
            {
                // Command
                case 0: tmpstr = "ALL"; break;

                // Speed packets (128 step)
                case 1: tmpstr = "(128 Steps) "
                     + "DIR:" + ((Direction == 1) ? "FWD" : "REV") + ", "
                     + "SPD:" + Speed.ToString();
                    break;
                // Speed packets (28 step)(Reverse)
                case 2: tmpstr = "(28 Steps) "
                 + "DIR:" + "REV" + ", "
                 + "SPD:" + Speed.ToString();
                    break;
                // Speed packets (28 step)(Forward)
                case 3: tmpstr = "(28 Steps) "
                 + "DIR:" + "FWD" + ", "
                 + "SPD:" + Speed.ToString();
                    break;

                // Functions 0-5
                case 4: tmpstr = "FNC(0-5): " + Convert.ToString((Int64)(Function & 0x03F), 2); break;
                // Functions 5-12
                case 5: tmpstr = "FNC(5-12): " + Convert.ToString((Int64)(Function >> 5) & 0xFF, 2); break;

                // Functions 13-68
                case 6:
                    switch (DataCommand)
                    {
                        case 0x1E: tmpstr = "FNC(13-20): " + Convert.ToString((Int64)(Function >> 13) & 0xFF, 2); break;
                        case 0x1F: tmpstr = "FNC(21-28): " + Convert.ToString((Int64)(Function >> 21) & 0xFF, 2); break;
                        case 0x18: tmpstr = "FNC(29-36): " + Convert.ToString((Int64)(Function >> 29) & 0xFF, 2); break;
                        default: tmpstr = "UNKNOWN COMMAND"; break;
                    }
                    break;

                // CV commands
                case 7: tmpstr="CV COMMANDS"; break;

                // Extended acessory decoders
                case 30: 
                    // Recomputes the accessory number from the raw bytes before the *4 and +1 used
                    // for Address. It is shown as 9 bits, together with the low 3 bits of byte 1.
                    EmptyBits = 0x0F & ~(RawData[1] >> 4);
                    NumAccessory = (RawData[0] & 0x3F) + (EmptyBits << 6) - 1;
                    DataCode = RawData[1] & 0x07;
                    tmpstr = "RAWADR: " + Convert.ToString(NumAccessory,2).PadLeft(9,'0') + ", DAT: " + Convert.ToString(DataCode,2).PadLeft(4,'0');
                    break;

                // Unknown commands
                default: tmpstr = "UNKNOWN COMMANDS"; break;
            }
            return tmpstr;
        }

        public string GetTypeText()
        {

            
            string tmpstr = "";

            switch (Type)
            {
                case 1: tmpstr = "Broadcast"; break;
                case 2: tmpstr = "Loco"; break;
                case 10: tmpstr = "Acc"; break;
                case 80: tmpstr = "Idle packet"; break;
                default: tmpstr = "Unknown"; break;
            }
            return tmpstr;
        }

        /// <summary>
        /// Types 1, 2 and 10 show the address and command details; idle (80) and unknown (99) show
        /// only the type name.
        /// </summary>
        public string GetNotesText()
        {
            return GetTypeText()
                + ((Type> 10)? "" : (", ADR:" + Address.ToString()
                    + ", " + GetDetailCommand()
                    ));
        }
        public string GetCurrentFreshness()
        {
            int ElapsedSeconds;
            string tmp;

            ElapsedSeconds = (Environment.TickCount - Time) / 1000;
            if (ElapsedSeconds < 5)
            {
                tmp = "Now";
            }
            else if (ElapsedSeconds < 60)
            {
                tmp = ElapsedSeconds.ToString() + " sec";
            }
            else if (ElapsedSeconds < 60 * 60)
            {
                tmp = (ElapsedSeconds / 60).ToString() + " min";
            }
            else
            {
                tmp = (ElapsedSeconds / (60 * 60)).ToString() + " hour";
            }

            return tmp;
        }
    }
    /// <summary>
    /// Holds the state of one monitor session. items keeps each distinct packet pattern once, and
    /// its No comes from countPacket. LocItems and AccItems are keyed by address and updated from
    /// those items.
    /// </summary>
    public class DCCinterpreter
    {
        public List<DCCitem> items;
        public List<LocItem> LocItems;
        public List<AccItem> AccItems;
        /// <summary>
        /// These three counters are taken from the monitor's header lines. A value that does not
        /// parse becomes 0, because TryParse sets its out value to 0 when it fails.
        /// </summary>
        public int CountTotalPacket;
        public int CountIdlePacket;
        public int LengthPreamble;

        public bool PacketReceiving;
        public bool PacketReceived;

        private int countPacket;

        public DCCinterpreter()
        {
            items = new List<DCCitem>();
            LocItems = new List<LocItem>();
            AccItems = new List<AccItem>();

            PacketReceiving = false;
            PacketReceived = false;

            countPacket = 0;
        }
        /// <summary>
        /// Merges items[inIndex] into the matching locomotive or accessory, or adds a new one. It
        /// is called for both new and repeated packets, so a repeat only refreshes the stored
        /// state.
        /// </summary>
        public void Update(int inIndex)
        {
            bool bNewItem=true;

            // Accessory
            if (items[inIndex].Type == 10)
            {
                for (int i = 0; i < AccItems.Count; i++)
                {
                    if (AccItems[i].No == items[inIndex].Address)
                    {
                        // Already exist
                        AccItems[i].Status = items[inIndex].Direction;
                        bNewItem = false;
                        break;
                    }
                }
                if (bNewItem)
                {
                    AccItem item = new AccItem();
                    item.No = items[inIndex].Address;
                    item.Status = items[inIndex].Direction;
                    AccItems.Add(item);
                }
            }
            // Loco
            else if (items[inIndex].Type == 2)
            {
                for (int i = 0; i < LocItems.Count; i++)
                {
                    if (LocItems[i].Address == items[inIndex].Address)
                    {
                        // Update: a speed packet sets direction and speed, a function packet its group of functions
                        if (items[inIndex].MaxSpeed > 0)
                        {
                            LocItems[i].Direction = items[inIndex].Direction;
                            LocItems[i].Speed = items[inIndex].Speed;
                            LocItems[i].MaxSpeed = items[inIndex].MaxSpeed;
                        }
                        else if ((items[inIndex].DataType >= 4) && (items[inIndex].DataType <= 6))
                        {
                            // Decode the group again over the loco's functions (the command follows the address bytes)
                            UInt64 tmpFunction = items[inIndex].Function;
                            items[inIndex].Function = LocItems[i].Function;
                            items[inIndex].DecodeCommand(items[inIndex].AddressType);
                            LocItems[i].Function = items[inIndex].Function;
                            items[inIndex].Function = tmpFunction;
                        }
                        LocItems[i].Time = Environment.TickCount;
                        LocItems[i].AddressType = items[inIndex].AddressType;
                        bNewItem = false;
                        break;
                    }
                }
                if (bNewItem)
                {
                    // A new loco takes the item's fields as they are, so its Function starts with
                    // only the group carried by this first packet.
                    LocItem item = new LocItem();
                    item.Address = items[inIndex].Address;
                    item.Direction = items[inIndex].Direction;
                    item.Speed = items[inIndex].Speed;
                    item.Function = items[inIndex].Function;
                    item.Time = Environment.TickCount;
                    item.AddressType = items[inIndex].AddressType;
                    item.MaxSpeed = items[inIndex].MaxSpeed;
                    LocItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Returns true only for the closing "=" line, when a full block has been taken in. Each
        /// test checks whether the line starts with the given text. The header and marker tests
        /// come before the PacketReceiving test, so those lines are never parsed as packets.
        /// </summary>
        public bool Interprete(string inLine)
        {
            bool bChanged = false;

            if (inLine.IndexOf("Total") == 0)
            {
                int.TryParse(inLine.Substring(inLine.IndexOf(":") + 1), out CountTotalPacket);
            }
            else if (inLine.IndexOf("Idle") == 0)
            {
                int.TryParse(inLine.Substring(inLine.IndexOf(":") + 1), out CountIdlePacket);
            }
            else if (inLine.IndexOf("Longest") == 0)
            {
                int.TryParse(inLine.Substring(inLine.IndexOf(":") + 1), out LengthPreamble);
            }
            else if (inLine.IndexOf("=======") == 0)
            {
                bChanged = true;

                // Sorts newest first: by Time descending, then by No descending when the ticks are
                // equal.
                items.Sort(delegate(DCCitem itemA, DCCitem itemB)
                {
                    int t_gap = itemB.Time - itemA.Time;
                    if (t_gap != 0) { return t_gap; }

                    return itemB.No - itemA.No;
                });
                PacketReceiving = false;
            }
            else if (inLine.IndexOf("Count") == 0)
            {
                PacketReceiving = true;
            }
            else if (PacketReceiving == true)
            {
                // Splitting on single spaces leaves empty tokens where spaces repeat; the check
                // below skips them. A sample line "12 01100100 01101000" gives Count 12, RawData
                // 0x64 0x68 and Size 3, which decodes as short address 100, forward speed 13.
                string[] bytes = inLine.Split(new string[] { " " }, StringSplitOptions.None);
                int index = 0;

                DCCitem tmpItem = new DCCitem();
                tmpItem.No = countPacket;
                tmpItem.Time = Environment.TickCount;
                // Room for every byte of the line
                tmpItem.RawData = new byte[Math.Max(tmpItem.RawData.Length, bytes.Length)];

                foreach (string item in bytes)
                {
                    if (item != "")
                    {
                        if (index == 0)
                        {
                            // The first token is decimal and the rest are binary. A token that is
                            // not a number throws FormatException out of Interprete.
                            tmpItem.Count = Convert.ToInt32(item);
                        }
                        else
                        {
                            tmpItem.RawData[index - 1] = (byte)Convert.ToInt32(item,2);
                        }
                        index++;
                    }
                }
                tmpItem.Size = index;

                bool bExist;
                bExist = false;
                for (int j = 0; j < items.Count; j++)
                {
                    // A repeat already holds the same bytes, so it is not decoded again; only
                    // Count and Time are refreshed before the merge.
                    if (items[j].IsSameRawData(tmpItem.RawData, tmpItem.Size))
                    {
                        // Same item found
                        bExist = true;
                        items[j].Count = tmpItem.Count;
                        items[j].Time = Environment.TickCount;
                        Update(j);
                        break;
                    }
                }

                if (!bExist)
                {
                    tmpItem.Decode();
                    items.Add(tmpItem);
                    Update(items.Count - 1);
                    // countPacket grows only for new patterns, so each item's No is unique and
                    // records the order of first sighting.
                    countPacket++;
                }

            }

            return bChanged;
        }

    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renmeza;
using Renmeza.Torridon.Terminal;
using Renmeza.Torridon.WinUsb;

namespace Renmeza.Torridon.StandardModules
{
    public partial class TorridonPowerModule : ITorridonBaseModule
    {
        // Read the measurement log recorded in the module using the new binary output, record should already be stopped on the module.
        public CommandResponse GetRecordedData(long StartTime, long EndTime, out PowerModuleRecordGridData RecordData, bool FromDevice, WinUsbDevice.ProgressCallBack ProgUpdate)
        {
            // The response starts as Success and later checks downgrade it. On a failed range
            // check RecordData stays null, but once parsing starts the partly filled grid stays in
            // the out parameter even when an error is reported.
            CommandResponse response = new CommandResponse();

            string startStr, endStr;
            byte recType;
            UInt32 acqInterval;
            int metaCount = 0;
            // dataType and columnMux hold one entry per enabled column, in the order the mask bits
            // are tested: dataType is true for a voltage column and false for a current column,
            // and columnMux is true for the 12V rail and false for 5V. metaCount counts the filled
            // entries, which is also the number of words in one stripe, and columnIdx walks
            // through them as words arrive.
            bool[] dataType = new bool[4];
            bool[] columnMux = new bool[4];
            // offset tracks how many dump bytes have been consumed; it also sets the start and end
            // of the 60-iteration calibration loop.
            long offset = 0;
            int y = 0;
            int columnIdx = 0;
            // timeCount is the timestamp for the next new row; it is set to StartTime after the
            // header and advances by one acquisition interval per row.
            UInt64 timeCount = 0;
            double currentValue;
            List<byte> calInfoBuf = new List<byte>();
            // Every sample word overwrites trigBit, so the trigger stored with a row comes from
            // the last word of that stripe.
            bool trigBit = false;

            // Declared outside the try so the catch can inspect its remaining count and the
            // finally can close it.
            AsyncResponseReader reader = null;

            // These flags record which columns the mask enabled; the catch block uses them to
            // decide whether the last row is missing an enabled value.
            bool v12b = false, v5b = false, i12b = false, i5b = false;

            RecordData = null;
            try
            {
                response.Status = CommandResponse_Status.Success;
                response.Message = null;
                response.ErrorCode = 0;
                // Both times are narrowed to int before formatting; in an unchecked context
                // long.MaxValue becomes -1, so the full-dump case below tests the original long
                // values, not these strings.
                startStr = NumToTimeStr((int)StartTime);
                endStr = NumToTimeStr((int)EndTime);

                //Check range is valid
                if (EndTime <= StartTime)
                {
                    // An empty or reversed range returns Invalid before any command is sent;
                    // EndTime equal to StartTime is rejected too.
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "End time is out of range";
                    response.ErrorCode = -1;
                    return response;
                }

                if (FromDevice)
                {
                    // These long-form commands go only to the comms log; the command actually sent
                    // is built separately below, and logging happens even when a demo device later
                    // answers from the cached table.
                    NotifyLogItem("#Request the record data in binary format", CommsLogLine_Type.LineComment);

                    // StartTime 0 with EndTime long.MaxValue is the sentinel for the whole log.
                    if (EndTime == long.MaxValue && StartTime == 0)
                    {
                        NotifyLogItem("RECord:DUMP ALL BIN", CommsLogLine_Type.SettingQuery);
                    }
                    else
                    {
                        NotifyLogItem("RECord:DUMP " + startStr + " " + endStr + " BIN", CommsLogLine_Type.SettingQuery);
                    }
                }

                // A demo device, or a caller asking for cached data, gets the stored grid object
                // itself with no parsing; reader stays null, so the finally has nothing to close.
                if ((mDemoDevice == true) | (FromDevice == false))
                {
                    RecordData = mRecordDataTable;
                }
                else
                {
                    if (EndTime == long.MaxValue && StartTime == 0)
                    {
                        // Dump format 1 asks for the whole log with a 0 0 range instead of ALL.
                        if(mMeasDumpVersion == 1)
                            reader = BeginDeviceTerminalBinaryCommand("rec:dump 0 0 bin");
                        else
                        {
                            reader = BeginDeviceTerminalBinaryCommand("rec:dump ALL bin");
                            Trace.TraceInformation("COMMAND: rec:dump ALL bin");
                        }
                    }
                    else
                    {
                        // A partial range passes the formatted start and end strings to the
                        // device.
                        reader = BeginDeviceTerminalBinaryCommand("rec:dump " + startStr + " " + endStr + " bin");
                        Trace.TraceInformation("COMMAND: rec:dump " + startStr + " " + endStr + " bin");
                    }

                    //Loop until all data is received
                    int prevCount = 0;
                    int currCount = 0;
                    int usbByteCount = 0;

                    // Waits for the transfer in 333 ms steps, reporting growth of the reader's
                    // count since the last poll; a growth of 7 reports (int)(3.5 + 0.5) = 4, a
                    // growth of 6 reports (int)(3.0 + 0.5) = 3. The loop ends only when the reader
                    // reports Cancelled or its Success flag drops, so until one of those happens
                    // this thread stays here.
                    do
                    {
                        System.Threading.Thread.Sleep(333);

                        currCount = reader.DataCount;

                        //Works out the diff in bytes since last read
                        if (currCount > prevCount)
                        {
                            // convert U16 word count to bytes, with 0.5 added for rounding
                            usbByteCount = (int)(((((float)(currCount - prevCount)) / 2)) + 0.5);

                            //then calls backs to importer form to update progress bar
                            ProgUpdate(usbByteCount);
                            //update prev count
                            prevCount = currCount;
                        }
                    }
                    while (reader.GetAsyncReaderStatus() != ReaderStatus.Cancelled && reader.Success == true);

                    // A failed reader puts its error text in the response; RecordData stays null,
                    // ErrorCode stays 0 and no parsing is attempted.
                    if(reader.Success == false)
                    {
                        response.Status = CommandResponse_Status.Failed;
                        response.Message = reader.Error;
                        Trace.TraceInformation("ERROR - Bin reader failed");
                    }
                    else
                    {
                        // Fewer than 64 counted units is treated as no usable dump and reported as
                        // Invalid below.
                        if (reader.DataCount >= 64)
                        {
                            Trace.TraceInformation("Bin dump reader reported bytes read: " + reader.DataCount.ToString());

                            //First construct the meta data structure
                            RecordData = new PowerModuleRecordGridData();

                            // First byte is the packet type, second byte indicates the columns to follow
                            recType = (byte)reader.Dequeue();

                            // The mask byte follows the type byte; record type 2 carries one more
                            // header byte that is read and discarded.
                            byte cols = (byte)reader.Dequeue();
                            offset += 1;

                            if (recType == 2)
                            {
                                reader.Dequeue();
                                offset += 1;
                            }

                            //Work out the columns
                            if ((cols & 0x08) > 0)
                            {
                                // Mask bits are tested from 0x08 down to 0x01, and that order
                                // fixes the order of words inside each stripe. For example, a mask
                                // of 0x05 enables 5i then 12i, so metaCount is 2 and the words
                                // alternate 5V current, 12V current.
                                RecordData.addColumn("5v");
                                dataType[metaCount] = true;
                                columnMux[metaCount] = false;
                                metaCount++;
                                v5b = true;
                            }

                            if ((cols & 0x04) > 0)
                            {
                                RecordData.addColumn("5i");
                                dataType[metaCount] = false;
                                columnMux[metaCount] = false;
                                metaCount++;
                                i5b = true;
                            }

                            if ((cols & 0x02) > 0)
                            {
                                RecordData.addColumn("12v");
                                dataType[metaCount] = true;
                                columnMux[metaCount] = true;
                                metaCount++;
                                v12b = true;
                            }

                            if ((cols & 0x01) > 0)
                            {
                                RecordData.addColumn("12i");
                                dataType[metaCount] = false;
                                columnMux[metaCount] = true;
                                metaCount++;
                                i12b = true;
                            }

                            // Power columns are added only when the grid reports both the voltage
                            // and current column of a rail, and the total only when both rail
                            // powers exist; the flags are read from the grid after the addColumn
                            // calls above.
                            if (RecordData.V_5V && RecordData.C_5V) { RecordData.addColumn("5p"); }
                            if (RecordData.V_12V && RecordData.C_12V) { RecordData.addColumn("12p"); }
                            if (RecordData.P_12V && RecordData.P_5V) { RecordData.addColumn("TP"); }

                            //Next 4 bytes are U32 for the measurement integration period
                            acqInterval = (UInt32)((byte)reader.Dequeue());
                            // The interval is a little-endian U32: bytes 0x10, 0x27, 0x00, 0x00
                            // give 0x2710 = 10000, and each new row's timestamp is the previous
                            // one plus this value.
                            acqInterval += (UInt32)(((byte)reader.Dequeue()) << 8);
                            acqInterval += (UInt32)(((byte)reader.Dequeue()) << 16);
                            acqInterval += (UInt32)(((byte)reader.Dequeue()) << 24);

                            // Timestamps count from the requested StartTime, not from a time
                            // stored in the dump, so a full dump starts at 0.
                            timeCount = (UInt64)StartTime;

                            //Read the calibration info if present.
                            if (((byte)reader.Peek(0)) == 0xff && ((byte)reader.Peek(1)) == 0xff)
                            {
                                // A 0xFFFF marker introduces a calibration block; without it no
                                // calibration is read and the existing current calibration lists
                                // stay as they were. The marker bytes were only peeked, so they
                                // are dequeued here before the version byte.
                                reader.Dequeue(); reader.Dequeue();
                                //Next byte is calibration version.
                                if (((byte)reader.Dequeue()) == 1) //Calibration version 1
                                {
                                    // Exactly 60 bytes are taken, matching the six 10-byte records
                                    // CreateCurrentCalibration parses; offset only shifts the loop
                                    // bounds, not the count.
                                    for (long i = offset; i < (offset + 60); i++)
                                    {
                                        calInfoBuf.Add((byte)reader.Dequeue());
                                    }

                                    CreateCurrentCalibration(calInfoBuf, 1);

                                    offset += 60;
                                }
                                else
                                {
                                    // Any other calibration version installs the default points,
                                    // and no further bytes are consumed for it.
                                    CreateCurrentCalibration(null, 0);
                                }
                            }

                            //---------------------------Read in the data-------------------------
                            int tjo = 0;
                            // dataCount snapshots the remaining count; the format 1 and 2 loops
                            // call ProgUpdate every 10000 words with the drop since the last
                            // snapshot and then take a new one. Format 1 reports the raw drop,
                            // format 2 halves it.
                            int dataCount = reader.DataCount;

                            // Version 1 of dump readout - Gen1 Edison devices using 12 bit resolution for both 5V and 12V
                            if (mMeasDumpVersion == 1)
                            {
                                // The first word is peeked, not consumed, so the loop reads it
                                // again as its first sample. A first word without bit 15 returns
                                // early with Success and a grid that has columns but no rows.
                                y = (byte)reader.Peek(0);
                                y += ((byte)reader.Peek(1)) << 8;

                                // Check the first word is a valid data packet
                                if (((y & 0x8000) > 0))
                                {
                                    while (reader.DataCount > 0)
                                    {
                                        tjo++;
                                        if (tjo >= 10000)
                                        {
                                            usbByteCount = dataCount - reader.DataCount;

                                            //then calls backs to importer form to update progress bar
                                            ProgUpdate(usbByteCount);
                                            //update prev count
                                            dataCount = reader.DataCount;
                                            tjo = 0;
                                        }

                                        // Words are little-endian: bytes 0x34, 0xC2 make 0xC234,
                                        // where bit 15 marks a valid sample, bit 14 carries the
                                        // trigger and the low 12 bits hold the reading, 0x234 =
                                        // 564.
                                        y = (byte)reader.Dequeue();
                                        y += (((byte)reader.Dequeue()) << 8);

                                        if ((y & 0x8000) > 0)   //msb - valid data packet
                                        {
                                            if ((y & 0x4000) > 0) //trigger bit
                                            {
                                                trigBit = true;
                                            }
                                            else
                                            {
                                                trigBit = false;
                                            }
                                            y &= 0x0FFF;
                                            offset += 2;

                                            if (dataType[columnIdx] == true) //v_5V/v_12V
                                            {
                                                // Voltage readings are scaled by a fixed factor with
                                                // 0.5 added and passed through a float cast, so the
                                                // stored value has float precision; a reading of
                                                // 1000 gives about 3538.806.
                                                currentValue = (float)(y * 3.538305666 + 0.5);
                                            }
                                            else //i_5V/i_12V
                                            {
                                                // Current readings go through calibration: 12V
                                                // columns pass port 0's name and 5V columns pass
                                                // port 1's name, and GetCalibratedCurrentValue
                                                // selects its point list by that exact name,
                                                // returning 0 for a name it does not recognise.
                                                if (columnMux[columnIdx] == true)
                                                {
                                                    currentValue = GetCalibratedCurrentValue(Model_GetPort(0).PortName, (UInt32)y);
                                                }
                                                else
                                                {
                                                    currentValue = GetCalibratedCurrentValue(Model_GetPort(1).PortName, (UInt32)y);
                                                }
                                            }

                                            //Add the data to the dataset
                                            if (columnIdx == 0) //First field in stripe, lets add a new row
                                            {
                                                // A row is created only on the first word of a
                                                // stripe, and the later words of the stripe write
                                                // into the newest row, so rows must stay in append
                                                // order.
                                                RecordData.addRow(timeCount);
                                                timeCount += (UInt64)acqInterval;
                                            }

                                            // The flag pair picks the column: 12V with voltage
                                            // gives v_12V, 12V with current c_12V, 5V with voltage
                                            // v_5V, 5V with current c_5V.
                                            if (columnMux[columnIdx] == true)
                                            {
                                                if (dataType[columnIdx] == true)
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.v_12V, currentValue);
                                                }
                                                else
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.c_12V, currentValue);
                                                }
                                            }
                                            else
                                            {
                                                if (dataType[columnIdx] == true)
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.v_5V, currentValue);
                                                }
                                                else
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.c_5V, currentValue);
                                                }
                                            }

                                            columnIdx++;

                                            // With metaCount 2, words 1 and 2 fill row 1 and word
                                            // 3 starts row 2; after each full stripe the trigger
                                            // value 1.0 or 0.0 is written and power is
                                            // recalculated for that row only.
                                            if (columnIdx >= metaCount) //completed the strip
                                            {
                                                columnIdx = 0;

                                                //Add the trigger event column to the row
                                                if (trigBit)
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.Trigger, 1.0);
                                                }
                                                else
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.Trigger, 0.0);
                                                }

                                                //Recalc the power columns
                                                RecordData.calculatePower(RecordData.Rows.Count - 1);
                                            }
                                        }
                                        else //End of data packet
                                        {
                                            //Need to remove this partial strip!
                                            if ((RecordData.Rows.Count - 1) > 0)
                                            {
                                                // A word without bit 15 ends the data. This removal
                                                // runs only when at least two rows exist and the one
                                                // after the loop runs whenever any row exists, so 5
                                                // rows at the terminator end as 3, and 1 row ends as
                                                // 0.
                                                RecordData.removeRow((RecordData.Rows.Count - 1));
                                            }
                                            break;
                                        }
                                    }

                                    // If we do not have a partial strip at the end, delete the last stripe as a full strip will be read automatically until the end of the data
                                    if (RecordData.Rows.Count > 0)
                                    {
                                        // When the data runs out without a terminator word only
                                        // this removal applies, so a log ending with 5 rows keeps
                                        // 4.
                                        RecordData.removeRow((RecordData.Rows.Count - 1));
                                    }
                                }
                                else
                                {
                                    // Format 1 data that does not start with a valid word returns
                                    // the response as it stands, still Success.
                                    return response;
                                }
                            }
                            // Version 2 readout using higher resolution readings
                            else if (mMeasDumpVersion == 2)
                            {
                                // Format 2 uses the same peek check and stripe bookkeeping as
                                // format 1, but stores readings without scaling and lets current
                                // samples span two words.
                                y = (byte)reader.Peek(0);
                                y += ((byte)reader.Peek(1)) << 8;

                                // Check the first word is a valid data packet
                                if (((y & 0x8000) > 0))
                                {
                                    while (reader.DataCount > 0)
                                    {
                                        tjo++;
                                        if (tjo >= 10000)
                                        {
                                            usbByteCount = ((dataCount - reader.DataCount) / 2);

                                            //then calls backs to importer form to update progress bar
                                            ProgUpdate(usbByteCount);
                                            //update prev count
                                            dataCount = reader.DataCount;
                                            tjo = 0;
                                        }

                                        y = (byte)reader.Dequeue();
                                        y += (((byte)reader.Dequeue()) << 8);

                                        if ((y & 0x8000) > 0)   //msb - valid data packet
                                        {
                                            if ((y & 0x4000) > 0) //trigger bit
                                            {
                                                trigBit = true;
                                            }
                                            else
                                            {
                                                trigBit = false;
                                            }
                                            // Format 2 keeps 14 bits for the first word, so 0xC123
                                            // leaves 0x0123 = 291, stored as a voltage with no
                                            // scale factor.
                                            y &= 0x3FFF;
                                            offset += 2;

                                            if (dataType[columnIdx] == true) //v_5V/v_12V - 2 byte reading
                                            {
                                                currentValue = (float)y;

                                            }
                                            else //i_5V/i_12V - 4 byte reading
                                            {
                                                // A current sample joins 12 bits from this word with
                                                // 12 from the next: word 0x8123 gives 0x123 shifted
                                                // to 0x123000, then bytes 0x45 and 0x06 add 0x45 and
                                                // 0x600, giving 0x123645 = 1193541. Only the low
                                                // nibble of the second extra byte is used and the
                                                // extra word's bit 15 is not checked.
                                                y &= 0x0FFF;   // tidy up MSB of the high word
                                                y <<= 12;   // shift high word up by 12 bits
                                                y |= (byte)reader.Dequeue();
                                                y |= (((byte)reader.Dequeue()) & 0x0F) << 8;
                                                offset += 2;

                                                // The 24-bit count is divided by 1000 with no
                                                // calibration lookup, unlike format 1, so 1193541 is
                                                // stored as 1193.541.
                                                currentValue = (double)y / 1000;
                                            }

                                            //Add the data to the dataset
                                            if (columnIdx == 0) //First field in strip, lets add a new row
                                            {
                                                RecordData.addRow(timeCount);
                                                timeCount += (UInt64)acqInterval;
                                            }

                                            if (columnMux[columnIdx] == true)
                                            {
                                                if (dataType[columnIdx] == true)
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.v_12V, currentValue);
                                                }
                                                else
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.c_12V, currentValue);
                                                }
                                            }
                                            else
                                            {
                                                if (dataType[columnIdx] == true)
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.v_5V, currentValue);
                                                }
                                                else
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.c_5V, currentValue);

                                                }
                                            }

                                            columnIdx++;

                                            if (columnIdx >= metaCount) //completed the strip
                                            {
                                                columnIdx = 0;

                                                //Add the trigger event column to the row
                                                if (trigBit)
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.Trigger, 1.0);
                                                }
                                                else
                                                {
                                                    RecordData.addValuetoRow(RecordData.Rows.Count - 1, PowerModuleRecordGridData.columnType.Trigger, 0.0);
                                                }

                                                //Recalc the power columns
                                                RecordData.calculatePower(RecordData.Rows.Count - 1);

                                            }
                                        }
                                        else //End of data packet
                                        {
                                            //Need to remove this partial strip!
                                            if ((RecordData.Rows.Count) > 1)
                                            {
                                                // Same end-of-data trimming as format 1, written as
                                                // Rows.Count > 1.
                                                RecordData.removeRow((RecordData.Rows.Count - 1));
                                            }
                                            break;
                                        }
                                    }
                                    //If we do not have a partial strip at the end, delete the last stripe as a full strip will be read automatically until the end of the data
                                    if (RecordData.Rows.Count > 1)
                                    {
                                        // Unlike format 1 this removal needs at least two rows: a
                                        // single remaining row is kept, while 5 rows with no
                                        // terminator become 4.
                                        RecordData.removeRow((RecordData.Rows.Count - 1));
                                    }
                                }
                                else
                                {
                                    return response;
                                }
                            }
                            else if (mMeasDumpVersion == 3) // Dense Record Streaming Mode
                            {
                                // Format 3 skips the peeked-word check and the stripe state above;
                                // it consumes the dump in 512-byte blocks and decodes
                                // self-describing frames from each block.
                                byte frameType = 0;
                                int dataLen = 512;

                                while (reader.DataCount > 0)
                                {

                                    // A tail shorter than 512 is left unread and ends decoding;
                                    // frames never span two blocks because each handler throws
                                    // when its frame would pass dataLen.
                                    if (reader.DataCount >= 512)
                                    {

                                        // streamDataIdx is the cursor shared with the frame
                                        // handlers, reset for each block.
                                        streamDataIdx = 0;
                                        // Each incoming byte pair is stored swapped: bytes A then
                                        // B land as StreamData[i] = B and StreamData[i + 1] = A,
                                        // and all frame fields are read from that swapped order.
                                        for (int i = 0; i < dataLen; i += 2)
                                        {
                                            StreamData[i + 1] = (byte)reader.Dequeue();
                                            StreamData[i] = (byte)reader.Dequeue();
                                        }

                                        while (streamDataIdx < dataLen)
                                        {
                                            // The frame ID byte picks the handler, and the
                                            // returned frame length is added to the cursor. In a
                                            // C# compound assignment streamDataIdx is read before
                                            // the handler runs, so whatever the handler does to
                                            // the field is overwritten by old index plus returned
                                            // length.
                                            frameType = StreamData[streamDataIdx];
                                            switch (frameType)
                                            {
                                                case 0x4: streamDataIdx += doAbsoluteDataPacket(dataLen, RecordData, ref timeCount, acqInterval);
                                                    break;
                                                case 0x8:
                                                    // A 0x8 frame is skipped whole, two header bytes
                                                    // plus the length in its second byte, so a length
                                                    // byte of 6 advances the cursor by 8.
                                                    int extDataLen = StreamData[streamDataIdx + 1] & 0xFF;
                                                    streamDataIdx += (2 + extDataLen);
                                                    break;
                                                case 0xa:
                                                    // A 0xa frame occupies two bytes, its ID and a group
                                                    // byte.
                                                    byte groupID = StreamData[streamDataIdx + 1];
                                                    streamDataIdx += 2;
                                                    break;
                                                case 0xc: streamDataIdx += doDeltaDataPacket(dataLen, RecordData, ref timeCount, acqInterval);
                                                    break;
                                                case 0xe: streamDataIdx += doRepeatDataPacket(dataLen, RecordData, ref timeCount, acqInterval);
                                                    break;
                                                // An unknown ID throws; the outer catch turns it
                                                // into an Invalid response with this message, and
                                                // rows decoded so far stay in RecordData.
                                                default: throw new Exception("Bad frame ID in stream, data is corrupt");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Remaining bytes do not form a complete block
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Any dump version other than 1, 2 or 3 fails after the header is
                                // parsed, leaving RecordData with columns but no rows.
                                response.Status = CommandResponse_Status.Failed;
                                response.ErrorCode = -1;
                                response.Message = "Device return format not recognised: Version-" + mMeasDumpVersion;
                            }

                        }
                        else
                        {
                            // Too short a dump is reported as Invalid with ErrorCode -1.
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "No response from device";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Most exceptions replace the response with Invalid and the exception message.
                // Only a NullReferenceException raised while the reader holds 10 or fewer units is
                // taken as the end of data: the response keeps its current status and the last row
                // is trimmed if incomplete.
                if (reader == null || reader.DataCount > 10 || !(e is NullReferenceException))
                {
                    response = new CommandResponse();
                    response.ErrorCode = -1;
                    response.Message = e.Message;
                    response.Status = CommandResponse_Status.Invalid;
                }
                else
                {
                    if (RecordData != null && RecordData.Rows.Count > 0)
                    {
                        int rowidx = RecordData.Rows.Count - 1;
                        // A row is treated as incomplete when any column the mask enabled still
                        // reads double.MaxValue; columns the mask left off are ignored even if
                        // they hold that value.
                        if ((RecordData.Rows[rowidx].voltage_12V == double.MaxValue && v12b) || (RecordData.Rows[rowidx].voltage_5V == double.MaxValue && v5b) || (RecordData.Rows[rowidx].current_12V == double.MaxValue && i12b) || (RecordData.Rows[rowidx].current_5V == double.MaxValue && i5b))
                        {
                            Trace.TraceInformation("ERROR - Incomplete stripe of data read, truncating data");
                            RecordData.removeRow((RecordData.Rows.Count - 1));
                        }
                    }
                }
            }
            finally
            {
               // Once a device dump has started, the reader is closed on every path, including
               // early returns and exceptions.
               if(reader != null)
                    reader.Close();
            }
            return response;
        }

        private int doAbsoluteDataPacket(int dataLen, PowerModuleRecordGridData OutputData, ref UInt64 StripeTime, UInt64 AverageWindow)
        {
            int length = 12; // length is 12 bytes for this type of frame: its ID, group and 10 data bytes
            // The group byte must be 0 or the frame is rejected by throwing, which ends decoding
            // through GetRecordedData's catch.
            if((streamDataIdx + 1) > dataLen) { throw new Exception("Not enough bytes to get group ID"); }
            if(StreamData[streamDataIdx + 1] != (byte)0) { throw new Exception("Invalid group ID for PPM"); }
            
            if ((streamDataIdx + length) <= dataLen)
            {
                // Skips the ID and group; the ten data bytes then pack two rails, each as a 15-bit
                // voltage followed by a 25-bit current.
                streamDataIdx += 2;
                UInt32 v_5v;
                // The voltage is the top 15 bits of the first two bytes: 0x12, 0x35 give 0x1235 >>
                // 1 = 0x091A = 2330, and the shifted-out low bit becomes bit 24 of the current.
                v_5v = (UInt32)(StreamData[streamDataIdx]);
                v_5v <<= 8;
                v_5v += (UInt32)(StreamData[streamDataIdx + 1]);
                v_5v >>= 1;

                UInt32 i_5v;
                // The current is that low bit followed by three whole bytes: low bit 1 with bytes
                // 0x00, 0x01, 0x02 gives 0x1000102 = 16777474.
                i_5v = (UInt32)(StreamData[streamDataIdx + 1] & (byte)0x1); i_5v <<= 8;
                i_5v += (UInt32)(StreamData[streamDataIdx + 2]); i_5v <<= 8;
                i_5v += (UInt32)(StreamData[streamDataIdx + 3]); i_5v <<= 8;
                i_5v += (UInt32)(StreamData[streamDataIdx + 4]);

                UInt32 v_12v;
                // The 12V pair uses the same layout in data bytes 5 to 9, sharing byte 6 between
                // voltage and current.
                v_12v = (UInt32)(StreamData[streamDataIdx + 5]);
                v_12v <<= 8;
                v_12v += (UInt32)(StreamData[streamDataIdx + 6]);
                v_12v >>= 1;

                UInt32 i_12v;
                i_12v = (UInt32)(StreamData[streamDataIdx + 6] & (byte)0x1); i_12v <<= 8;
                i_12v += (UInt32)(StreamData[streamDataIdx + 7]); i_12v <<= 8;
                i_12v += (UInt32)(StreamData[streamDataIdx + 8]); i_12v <<= 8;
                i_12v += (UInt32)(StreamData[streamDataIdx + 9]);

                // Each absolute frame makes one row stamped with the shared time, then advances
                // that time by one interval; values are stored raw and no trigger column is
                // written.
                OutputData.addRow(StripeTime);
                StripeTime += AverageWindow;
                OutputData.addValuetoRow(OutputData.Rows.Count - 1, PowerModuleRecordGridData.columnType.v_5V, (double)v_5v);
                OutputData.addValuetoRow(OutputData.Rows.Count - 1, PowerModuleRecordGridData.columnType.c_5V, (double)i_5v);
                OutputData.addValuetoRow(OutputData.Rows.Count - 1, PowerModuleRecordGridData.columnType.v_12V, (double)v_12v);
                OutputData.addValuetoRow(OutputData.Rows.Count - 1, PowerModuleRecordGridData.columnType.c_12V, (double)i_12v);
                OutputData.calculatePower(OutputData.Rows.Count - 1);

                
                // Returns 12 so the caller's cursor moves past the ID, group and ten data bytes.
                return length;

            }
            else { throw new Exception("Corrupt packet does not fit within current block"); }
        }
        private int doDeltaDataPacket(int dataLen, PowerModuleRecordGridData OutputData, ref UInt64 StripeTime, UInt64 AverageWindow) { int length = 5; throw new Exception("Not implemented yet!"); }
        private int doRepeatDataPacket(int dataLen, PowerModuleRecordGridData OutputData, ref UInt64 StripeTime, UInt64 AverageWindow)
        {
            int length = 3; // length is 3 bytes for this type of frame
            if ((streamDataIdx + 1) > dataLen) { throw new Exception("Not enough bytes to get group ID"); }
            // Same group check as the absolute frame; the third byte is the repeat count, 0 to
            // 255.
            if (StreamData[streamDataIdx + 1] != (byte)0) { throw new Exception("Invalid group ID for PPM"); }
            if ((streamDataIdx + length) <= dataLen)
            {
                streamDataIdx += 2;

                // streamDataIdx has already moved past ID and group, so this reads the count byte.
                int repeatCount = StreamData[streamDataIdx];

                // The last row's four values are copied into repeatCount new rows, each one
                // interval later: after a row at 100 with interval 10, a count of 3 adds rows at
                // 110, 120 and 130. With no rows the frame still consumes 3 bytes but adds
                // nothing.
                if (OutputData.Rows.Count > 0)
                {
                    double v5val = OutputData.Rows[OutputData.Rows.Count - 1].voltage_5V;
                    double c5val = OutputData.Rows[OutputData.Rows.Count - 1].current_5V;
                    double v12val = OutputData.Rows[OutputData.Rows.Count - 1].voltage_12V;
                    double c12val = OutputData.Rows[OutputData.Rows.Count - 1].current_12V;

                    for (int Repeat = 0; Repeat < repeatCount; Repeat++) //A row for each repeat of the last values
                    {
                        OutputData.addRow(StripeTime);
                        StripeTime += AverageWindow;
                        OutputData.addValuetoRow(OutputData.Rows.Count - 1, PowerModuleRecordGridData.columnType.v_5V, v5val);
                        OutputData.addValuetoRow(OutputData.Rows.Count - 1, PowerModuleRecordGridData.columnType.c_5V, c5val);
                        OutputData.addValuetoRow(OutputData.Rows.Count - 1, PowerModuleRecordGridData.columnType.v_12V, v12val);
                        OutputData.addValuetoRow(OutputData.Rows.Count - 1, PowerModuleRecordGridData.columnType.c_12V, c12val);
                        OutputData.calculatePower(OutputData.Rows.Count - 1);
                    }
                }

                return length;

            }
            else { throw new Exception("Corrupt packet does not fit within current block"); }

        }
        
        // Method to read in the cal data that is appended to the dump file.
        private void CreateCurrentCalibration(List<byte> CalData, int Version)
        {
            UInt16 point;
            float kvalue, bvalue;
            int idx = 0;

            // With null data the array is empty, and the null branch returns before it is read.
            byte[] CalInfo = new byte[(CalData == null) ? 0 : CalData.Count];
            byte[] bytes = new byte[4];
            byte[] u16bytes = new byte[2];

            // Create new List of all 5V and 12V cal points.
            m5vCurrentCalPoints = new List<CalPoint>();
            // Both lists are replaced, not appended to, so a call that completes leaves three
            // points per rail and drops any earlier calibration.
            m12vCurrentCalPoints = new List<CalPoint>();

            if (CalData == null)
            {
                // no cal data, preset default cal points
                m5vCurrentCalPoints.Add(new CalPoint(0x1000, 165.35829f, 1.917f));
                // Without calibration data each rail gets three identical default points.
                m5vCurrentCalPoints.Add(new CalPoint(0x1000, 165.35829f, 1.917f));
                m5vCurrentCalPoints.Add(new CalPoint(0x1000, 165.35829f, 1.917f));

                m12vCurrentCalPoints.Add(new CalPoint(0x1000, 165.35829f, 1.917f));
                m12vCurrentCalPoints.Add(new CalPoint(0x1000, 165.35829f, 1.917f));
                m12vCurrentCalPoints.Add(new CalPoint(0x1000, 165.35829f, 1.917f));
                return;
            }


            // parse from bytes
            for (int x = 0; x < CalData.Count; x++)
            {
                // The byte list is copied into an array so Array.Copy and BitConverter can slice
                // it; fewer than 60 bytes makes a later Array.Copy throw.
                CalInfo[x] = (byte)CalData[x];
            }

            // 12V cal points
            Array.Copy(CalInfo, idx, u16bytes, 0, 2);
            // Each record is 10 bytes, a U16 followed by two single-precision floats, decoded by
            // BitConverter in the machine's byte order and passed to CalPoint in that order. Three
            // 12V records come first, then three 5V records, 60 bytes in all.
            point = BitConverter.ToUInt16(u16bytes, 0);
            idx += 2;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            kvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            bvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            // List order is record order, which matters because GetCalibratedCurrentValue takes
            // the first point whose limit exceeds the reading.
            m12vCurrentCalPoints.Add(new CalPoint(point, kvalue, bvalue));

            Array.Copy(CalInfo, idx, u16bytes, 0, 2);
            point = BitConverter.ToUInt16(u16bytes, 0);
            idx += 2;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            kvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            bvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            m12vCurrentCalPoints.Add(new CalPoint(point, kvalue, bvalue));

            Array.Copy(CalInfo, idx, u16bytes, 0, 2);
            point = BitConverter.ToUInt16(u16bytes, 0);
            idx += 2;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            kvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            bvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            m12vCurrentCalPoints.Add(new CalPoint(point, kvalue, bvalue));

            // Parsing 5V cal points from data
            Array.Copy(CalInfo, idx, u16bytes, 0, 2);
            // The 5V records start at byte 30.
            point = BitConverter.ToUInt16(u16bytes, 0);
            idx += 2;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            kvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            bvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            m5vCurrentCalPoints.Add(new CalPoint(point, kvalue, bvalue));

            Array.Copy(CalInfo, idx, u16bytes, 0, 2);
            point = BitConverter.ToUInt16(u16bytes, 0);
            idx += 2;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            kvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            bvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            m5vCurrentCalPoints.Add(new CalPoint(point, kvalue, bvalue));

            Array.Copy(CalInfo, idx, u16bytes, 0, 2);
            point = BitConverter.ToUInt16(u16bytes, 0);
            idx += 2;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            kvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            Array.Copy(CalInfo, idx, bytes, 0, 4);
            bvalue = BitConverter.ToSingle(bytes, 0);
            idx += 4;

            m5vCurrentCalPoints.Add(new CalPoint(point, kvalue, bvalue));
        }
        

        // Convert a raw current reading to a calibrated value using the cal points of the channel
        internal double GetCalibratedCurrentValue(string Channel, UInt32 DacValue)
        {
            CalPoint AppliedPoint = null;
            double AboveLimit = 0;

            try
            {
                // The channel name must match exactly, case included: 12v selects the 12V points,
                // 5v or 3v3 selects the 5V points, and anything else gives 0.
                if (Channel == "12v")
                {
                    // The search takes the first point in list order whose UpperLimit is above the
                    // reading: limits 0x100, 0x800, 0x1000 with reading 0x300 select the second
                    // point. A reading at or above every limit finds no point and returns 0.
                    for (int idx = 0; idx < m12vCurrentCalPoints.Count; idx++)
                    {
                        if ((DacValue) < m12vCurrentCalPoints[idx].UpperLimit)
                        {
                            AppliedPoint = m12vCurrentCalPoints[idx];
                            break;
                        }
                    }
                }
                else if ((Channel == "5v") || (Channel == "3v3"))
                {
                    for (int idx = 0; idx < m5vCurrentCalPoints.Count; idx++)
                    {
                        if ((DacValue) < m5vCurrentCalPoints[idx].UpperLimit)
                        {
                            AppliedPoint = m5vCurrentCalPoints[idx];
                            break;
                        }
                    }
                }
                else
                {
                    // Incorrect port name passed, default to 0 current.
                    return 0;
                }

                if (AppliedPoint != null)
                {
                    // The offset is subtracted and clamped at 0, then scaled: reading 100, offset
                    // 20, multiplier 0.5 gives (100 - 20) * 0.5 = 40, while reading 15 with that
                    // offset gives 0.
                    AboveLimit = DacValue;
                    if (AppliedPoint.Offset < AboveLimit)
                    {
                        AboveLimit -= AppliedPoint.Offset;
                    }
                    else
                    {
                        AboveLimit = 0;
                    }

                    AboveLimit *= AppliedPoint.Multiplier;
                }
                else
                {
                    return 0;
                }

                return AboveLimit;
            }
            catch
            {
                // Any exception, such as a point list that was never created, yields 0 instead of
                // propagating.
                return 0;
            }
        }

        // Request the enable state of data recording for a given channel
        public CommandResponse GetRecordChannelEnableState(string Channel, RecordChannelType ChannelType, out bool EnableState, bool FromDevice)
        {
            // EnableState stays false on the failure paths, including an unknown channel or an
            // unexpected reply.
            CommandResponse response = new CommandResponse();
            EnableState = false;
            try
            {
                response.Status = CommandResponse_Status.Success;
                response.Message = null;
                response.ErrorCode = 0;

                // A channel that Model_GetPort cannot resolve is reported as Invalid without
                // touching the device.
                PowerModulePort port = Model_GetPort(Channel);

                if (port == null)
                {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Channel: " + Channel + ", not valid for this module";
                    response.ErrorCode = -1;
                }
                else
                {

                    if (FromDevice)
                    {
                        // The logged command uses long forms and the sent command short forms;
                        // both embed ChannelType's enum name.
                        NotifyLogItem("#Request the enable state of: " + Channel + "." + ChannelType.ToString(), CommsLogLine_Type.LineComment);
                        NotifyLogItem("RECord:" + Channel + ":" + ChannelType.ToString() + ":ENAble?", CommsLogLine_Type.SettingQuery);
                    }
                    // A demo device or a cached request returns the port's stored flag; a
                    // ChannelType other than Current or Voltage leaves EnableState false.
                    if ((mDemoDevice == true) | (FromDevice == false))
                    {
                        if (port != null)
                        {
                            if (ChannelType == RecordChannelType.Current)
                            {
                                EnableState = port.mRecordCurrentEnable;
                            }
                            else if (ChannelType == RecordChannelType.Voltage)
                            {
                                EnableState = port.mRecordVoltageEnable;
                            }
                        }
                    }
                    else
                    {
                        List<string> NewSettings;

                        // The reply must be exactly one line reading OFF or ON, case-sensitive;
                        // the result is written back to the port so later cached reads return it.
                        CommandResponse ResponseStatus = ExecuteDeviceCommand("rec:" + Channel + ":" + ChannelType.ToString() + ":ena?", out NewSettings);

                        if (ResponseStatus.Status == CommandResponse_Status.Success)
                        {
                            if ((NewSettings != null) && (NewSettings.Count == 1))
                            {
                                if (NewSettings[0] == "OFF")
                                {
                                    EnableState = false;
                                    if (ChannelType == RecordChannelType.Current)
                                    {
                                        port.mRecordCurrentEnable = false;
                                    }
                                    else if (ChannelType == RecordChannelType.Voltage)
                                    {
                                        port.mRecordVoltageEnable = false;
                                    }
                                }
                                else if (NewSettings[0] == "ON")
                                {
                                    EnableState = true;
                                    if (ChannelType == RecordChannelType.Current)
                                    {
                                        port.mRecordCurrentEnable = true;
                                    }
                                    else if (ChannelType == RecordChannelType.Voltage)
                                    {
                                        port.mRecordVoltageEnable = true;
                                    }
                                }
                                else
                                {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            // A failed device command returns that command's own response instead
                            // of this method's.
                            return ResponseStatus;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions become Invalid responses with the exception message; EnableState
                // keeps its last assigned value.
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = e.Message;
                response.Status = CommandResponse_Status.Invalid;
            }

            return response;
        }
        #region Pattern Section
        // Request the enable state of the pattern output for a port
        public CommandResponse GetPatternEnable(string Port, out bool EnableState, bool FromDevice)
        {
            CommandResponse response = new CommandResponse();
            EnableState = false;
            try
            {
                response.Status = CommandResponse_Status.Success;
                response.Message = null;
                response.ErrorCode = 0;

                PowerModulePort port = Model_GetPort(Port);

                if (port == null)
                {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Port: " + Port + ", not valid for this module";
                    response.ErrorCode = -1;
                }
                else
                {
                    // Ports without pattern support are rejected before anything is logged or
                    // sent.
                    if (!port.mPattern_Present)
                    {
                        response.Status = CommandResponse_Status.Invalid;
                        response.Message = "Port: " + Port + ", does not support pattern enable";
                        response.ErrorCode = -1;
                    }
                    else
                    {
                        if (FromDevice)
                        {
                            NotifyLogItem("#Request the pattern enable state for port: " + Port, CommsLogLine_Type.LineComment);
                            NotifyLogItem("SIGnal:" + Port + ":PATtern:ENAble?", CommsLogLine_Type.SettingQuery);
                        }
                        // Cached reads return mPatternEnable; a device reply of exactly ON or OFF
                        // updates that same field.
                        if ((mDemoDevice == true) | (FromDevice == false))
                        {
                            if (port != null)
                            {
                                EnableState = port.mPatternEnable;
                            }
                        }
                        else
                        {
                            List<string> NewSettings;

                            CommandResponse ResponseStatus = ExecuteDeviceCommand("sig:" + Port + ":pat:ena?", out NewSettings);

                            if (ResponseStatus.Status == CommandResponse_Status.Success)
                            {
                                if ((NewSettings != null) && (NewSettings.Count == 1))
                                {
                                    if (NewSettings[0] == "OFF")
                                    {
                                        EnableState = false;
                                        port.mPatternEnable = false;
                                    }
                                    else if (NewSettings[0] == "ON")
                                    {
                                        EnableState = true;
                                        port.mPatternEnable = true;

                                    }
                                    else
                                    {
                                        response.Status = CommandResponse_Status.Invalid;
                                        response.ErrorCode = -1;
                                        response.Message = "Invalid response from device";
                                    }
                                }
                                else
                                {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                // A failed device command returns that command's own response.
                                return ResponseStatus;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = e.Message;
                response.Status = CommandResponse_Status.Invalid;
            }

            return response;
        }

        public CommandResponse GetPatternPoints(string Port, out List<PowerModulePort.PowerModulePatternPoint> Points, bool FromDevice)
        {
            CommandResponse response = new CommandResponse();
            // Points starts as a new empty list, so an invalid port, an unsupported port or a
            // failed command leaves the caller an empty list.
            Points = new List<PowerModulePort.PowerModulePatternPoint>();
            try
            {
                response.Status = CommandResponse_Status.Success;
                response.Message = null;
                response.ErrorCode = 0;

                PowerModulePort port = Model_GetPort(Port);

                if (port == null)
                {
                    response.Status = CommandResponse_Status.Invalid;
                    response.Message = "Port: " + Port + ", not valid for this module";
                    response.ErrorCode = -1;
                }
                else
                {
                    if (!port.mPattern_Present)
                    {
                        response.Status = CommandResponse_Status.Invalid;
                        response.Message = "Port: " + Port + ", does not support patterns";
                        response.ErrorCode = -1;
                    }
                    else
                    {
                        if (FromDevice)
                        {
                            NotifyLogItem("#Request the pattern data for port: " + Port, CommsLogLine_Type.LineComment);
                            NotifyLogItem("SIGnal:" + Port + ":PATtern:DUMP?", CommsLogLine_Type.SettingQuery);
                        }
                        if ((mDemoDevice == true) | (FromDevice == false))
                        {
                            if (port != null)
                            {
                                // The cached path hands back the port's own mPatternPoints list
                                // object, so changes the caller makes to it show up in the port.
                                Points = port.mPatternPoints;
                            }
                        }
                        else
                        {
                            List<string> NewSettings;

                            CommandResponse ResponseStatus = ExecuteDeviceCommand("sig:" + Port + ":pat:dump?", out NewSettings);

                            if (ResponseStatus.Status == CommandResponse_Status.Success)
                            {
                                if ((NewSettings != null) && (NewSettings.Count > 0))
                                {
                                    // Every reply line goes to ParsePatternDump, and at least one
                                    // line is required.
                                    Points = ParsePatternDump(NewSettings);

                                    // A null parse result is reported as Invalid and is also what
                                    // the caller receives in Points.
                                    if (Points == null)
                                    {
                                        response.Status = CommandResponse_Status.Invalid;
                                        response.ErrorCode = -1;
                                        response.Message = "Invalid response from device";
                                    }
                                    else
                                    {
                                        // A successful parse is stored through the port's
                                        // OutputPattern property.
                                        port.OutputPattern = Points;
                                    }
                                }
                                else
                                {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                return ResponseStatus;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions become Invalid responses with the exception message; Points keeps its
                // last assigned value.
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = e.Message;
                response.Status = CommandResponse_Status.Invalid;
            }

            return response;
        }
        #endregion
    }
}

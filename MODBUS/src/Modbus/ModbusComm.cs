/*
 * Reads a slave's registers in as few Modbus requests as it can and hands out their decoded values
 * by register name. The constructor indexes the define file's registers by name.
 * InsertModbusRegister collects the names of used values, and InsertModbusRegisterFinished turns
 * them into the read blocks that the parameterless ReadData reads; CreateBatchReadRegisterGroup
 * and ReadData(names) build blocks for other name sets. ReadBlocks stores each register's slice of
 * the reply in a shared name-to-words map, which the Get methods decode by data type, then mask,
 * translate or scale. Each block is one request through ModbusMasterProxy, so it holds the link's
 * lock for that request only.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Log;

namespace MelviRix.Modbus
{
    /// <summary>
    /// Reads the define file's registers from one slave and gives their values by register name.
    /// Registers are inserted first (InsertModbusRegister), then InsertModbusRegisterFinished
    /// groups them into as few read requests as possible: one per run of adjacent addresses of one
    /// function code (1 coils, 2 inputs, 3 holding, 4 input registers).
    /// </summary>
    public class ModbusComm
    {
        /// <summary>
        /// Largest span of one block, in words for function codes 3, 4 and any other code, and in
        /// bits for 1 and 2; a register that would stretch a block past it starts a new block.
        /// </summary>
        private const int MaxWordsPerRead = 120;
        private const int MaxBitsPerRead = 2000;

        /// <summary>
        /// One read request: a function code, a start address and a count long enough to cover
        /// every register listed in it, which may sit side by side or overlap.
        /// </summary>
        private class ReadBlock
        {
            public byte FunctionCode;
            public ushort Start;
            public int Count;
            public List<SMRRegister> Registers = new List<SMRRegister>();
        }

        private readonly ModbusMasterProxy master;
        private readonly byte slaveAddress;
        /// <summary>
        /// Register definitions keyed by name; blocks, groups and stored values only ever use names
        /// found here.
        /// </summary>
        private readonly Dictionary<string, SMRRegister> registers = new Dictionary<string, SMRRegister>();
        private readonly SMRTransTable[] transTables;
        private readonly HashSet<string> insertedNames = new HashSet<string>();
        /// <summary>
        /// Last words read per register name, kept across reads, so a failed read leaves earlier
        /// entries in place.
        /// </summary>
        private readonly Dictionary<string, ushort[]> values = new Dictionary<string, ushort[]>();
        /// <summary>
        /// Block lists made by CreateBatchReadRegisterGroup, keyed by group number from 1; groups
        /// are never removed, so the numbers stay unique.
        /// </summary>
        private readonly Dictionary<int, List<ReadBlock>> groups = new Dictionary<int, List<ReadBlock>>();
        private List<ReadBlock> allBlocks = new List<ReadBlock>();

        public ModbusComm(ModbusMasterProxy master, byte slaveAddress, SMRRegister[] registers, SMRTransTable[] transTables)
        {
            this.master = master;
            this.slaveAddress = slaveAddress;
            foreach (var reg in registers ?? new SMRRegister[0])
            {
                // A register without a name can't be looked up and is skipped; for a repeated name
                // the first definition wins.
                if (!string.IsNullOrEmpty(reg.name) && !this.registers.ContainsKey(reg.name))
                {
                    this.registers.Add(reg.name, reg);
                }
            }
            this.transTables = transTables ?? new SMRTransTable[0];
        }

        public void InsertModbusRegister(SMRMODBUSValue value)
        {
            // Only used values whose register is defined get read, and the set keeps each name
            // once.
            if (value.used && registers.ContainsKey(value.registerName ?? ""))
            {
                insertedNames.Add(value.registerName);
            }
        }

        public void InsertModbusRegisterFinished()
        {
            // Must run after the inserts and before ReadData(); until then allBlocks is empty and
            // ReadData() returns true without any request. Calling it again rebuilds the blocks
            // from every name inserted so far.
            allBlocks = MakeBlocks(insertedNames);
        }

        public int CreateBatchReadRegisterGroup(HashSet<string> names)
        {
            // The first group gets 1, the second 2, and so on.
            int groupNo = groups.Count + 1;
            groups.Add(groupNo, MakeBlocks(names));
            return groupNo;
        }

        public bool ReadData()
        {
            return ReadBlocks(allBlocks);
        }

        public bool ReadData(int groupNo)
        {
            // An unknown group number gives false without any request.
            return groups.ContainsKey(groupNo) && ReadBlocks(groups[groupNo]);
        }

        public bool ReadData(HashSet<string> names)
        {
            // The blocks are built anew on each call rather than kept as a group.
            return ReadBlocks(MakeBlocks(names));
        }

        public bool WrtieRegister(byte slave, ushort address, ushort[] data)
        {
            try
            {
                // The write takes the link's lock like a read, and it goes to the slave passed in
                // rather than this object's slaveAddress; a failure is logged and returns false.
                return master.Execute(m => { m.WriteMultipleRegisters(slave, address, data); return true; });
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to write modbus register {0}: {1}", address, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// The register's value as an integer, masked by the value's mask when it has one.
        /// </summary>
        public long GetModbusLongValue(SMRMODBUSValue value)
        {
            // The cast truncates toward zero, so a float register holding 12.7 gives 12.
            return (long)GetRawValue(value);
        }

        /// <summary>
        /// The register's value: through its translation table when it names one, and shifted by
        /// decimalPoint places for integer registers (float registers carry the value itself).
        /// </summary>
        public double GetModbusDoubleValue(SMRMODBUSValue value, int decimalPoint)
        {
            double raw = GetRawValue(value);
            string text;
            double translated;
            // A table entry that parses as a number in invariant culture replaces the raw value; a
            // non-numeric entry leaves the raw value.
            if (TryTranslate(value, raw, out text) && double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out translated))
            {
                raw = translated;
            }
            int dataType = registers.ContainsKey(value.registerName ?? "") ? registers[value.registerName].dataType : 0;
            bool isFloat = dataType == SMRDATATYPE.FLOATB || dataType == SMRDATATYPE.FLOATL || dataType == SMRDATATYPE.DOUBLEB || dataType == SMRDATATYPE.DOUBLEL;
            // For example, raw 1234 with decimalPoint 2 gives 12.34, and a negative decimalPoint
            // multiplies instead: -1 turns 12 into 120.
            return isFloat ? raw : raw / System.Math.Pow(10, decimalPoint);
        }

        /// <summary>
        /// The register's value as text: its translation table's entry, else the number.
        /// </summary>
        public bool GetModbusStrValue(SMRMODBUSValue value, ref string text)
        {
            // Nothing read yet for this name gives false and leaves text as it was.
            if (!values.ContainsKey(value.registerName ?? ""))
            {
                return false;
            }
            double raw = GetRawValue(value);
            if (!TryTranslate(value, raw, out text))
            {
                // Without a matching table entry, the number is printed in the current culture.
                text = raw.ToString();
            }
            return true;
        }

        private bool TryTranslate(SMRMODBUSValue value, double raw, out string text)
        {
            text = null;
            if (!string.IsNullOrEmpty(value.transTableName))
            {
                // Tables that share the name are searched in array order, and the first one that
                // holds the value wins.
                foreach (var table in transTables.Where(t => t.transTable == value.transTableName && t.from != null && t.to != null))
                {
                    // The value is truncated to int before the lookup, so 3.9 finds the entry for
                    // 3; from and to are parallel arrays.
                    int index = Array.IndexOf(table.from, (int)raw);
                    if (index >= 0 && index < table.to.Length)
                    {
                        text = table.to[index];
                        return true;
                    }
                }
            }
            return false;
        }

        private double GetRawValue(SMRMODBUSValue value)
        {
            ushort[] words;
            // Unused values, and registers not read yet, decode as 0.
            if (!value.used || !values.TryGetValue(value.registerName ?? "", out words))
            {
                return 0;
            }
            int dataType = registers[value.registerName].dataType;
            double raw = Decode(dataType, words);
            if (value.maskUsed)
            {
                // The mask applies to the truncated integer: 0x1234 with mask 0xFF gives 0x34.
                raw = (long)raw & value.mask;
            }
            return raw;
        }

        private static double Decode(int dataType, ushort[] words)
        {
            // B types send the high word first; the bytes are put back in the host's order.
            bool highFirst = dataType == SMRDATATYPE.INT32B || dataType == SMRDATATYPE.UINT32B || dataType == SMRDATATYPE.FLOATB || dataType == SMRDATATYPE.DOUBLEB;
            // For example, INT32B words {0x0001, 0x0002} are reversed to {0x0002, 0x0001}. On a
            // little-endian host that gives bytes 02 00 01 00, and ToInt32 returns 0x00010002 =
            // 65538, with the high word first as sent.
            byte[] bytes = (highFirst ? words.Reverse() : words).SelectMany(w => BitConverter.GetBytes(w)).ToArray();
            switch (dataType)
            {
                case SMRDATATYPE.INT16: return (short)words[0];
                case SMRDATATYPE.INT32B:
                case SMRDATATYPE.INT32L: return BitConverter.ToInt32(bytes, 0);
                case SMRDATATYPE.UINT32B:
                case SMRDATATYPE.UINT32L: return BitConverter.ToUInt32(bytes, 0);
                case SMRDATATYPE.FLOATB:
                case SMRDATATYPE.FLOATL: return BitConverter.ToSingle(bytes, 0);
                case SMRDATATYPE.DOUBLEB:
                case SMRDATATYPE.DOUBLEL: return BitConverter.ToDouble(bytes, 0);
                // UINT16, type 0 and coil or input bits return the first word unsigned.
                default: return words[0];
            }
        }

        private static int WordCount(SMRRegister reg)
        {
            // Coils and discrete inputs take one slot each, one bit per register.
            if (reg.functionCode == 1 || reg.functionCode == 2)
            {
                return 1;
            }
            switch (reg.dataType)
            {
                case SMRDATATYPE.DOUBLEB:
                case SMRDATATYPE.DOUBLEL: return 4;
                case SMRDATATYPE.INT16:
                case SMRDATATYPE.UINT16: return 1;
                // Type 0 counts one word; the 32-bit integer and float types count two.
                default: return reg.dataType == 0 ? 1 : 2;
            }
        }

        private List<ReadBlock> MakeBlocks(IEnumerable<string> names)
        {
            var blocks = new List<ReadBlock>();
            // Sorting by function code, then address, puts neighbouring registers of one code next
            // to each other, which the merge below relies on.
            var regs = names.Where(n => registers.ContainsKey(n)).Select(n => registers[n])
                .OrderBy(r => r.functionCode).ThenBy(r => r.address);
            ReadBlock block = null;
            foreach (var reg in regs)
            {
                int end = reg.address + WordCount(reg);
                int max = (reg.functionCode == 1 || reg.functionCode == 2) ? MaxBitsPerRead : MaxWordsPerRead;
                // A new block starts on a new function code, on a gap after the block's end, or
                // when the block would grow past its limit. For holding registers at 10 (INT16),
                // 11 (FLOATB) and 20: 10 starts a block of 1, 11 is not beyond 10+1 so it joins
                // and Count becomes 3, and 20 lies beyond 13 so it starts a new block.
                if (block == null || block.FunctionCode != reg.functionCode || reg.address > block.Start + block.Count || end - block.Start > max)
                {
                    block = new ReadBlock() { FunctionCode = reg.functionCode, Start = reg.address };
                    blocks.Add(block);
                }
                // Max keeps the block's end when a shorter register overlaps one already in it.
                block.Count = System.Math.Max(block.Count, end - block.Start);
                block.Registers.Add(reg);
            }
            return blocks;
        }

        private bool ReadBlocks(List<ReadBlock> blocks)
        {
            try
            {
                foreach (var block in blocks)
                {
                    // Each block is a separate locked request, so other drivers on the link may
                    // run between blocks.
                    ushort[] words = master.Execute(m => ReadWords(m, block));
                    foreach (var reg in block.Registers)
                    {
                        // Each register takes its own words from the reply, at its offset from the
                        // block start.
                        values[reg.name] = words.Skip(reg.address - block.Start).Take(WordCount(reg)).ToArray();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // The first failing block ends the read, and blocks read before it keep their new
                // values.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to read modbus registers of slave {0}: {1}", slaveAddress, ex.Message));
                return false;
            }
        }

        private ushort[] ReadWords(global::Modbus.Device.ModbusMaster m, ReadBlock block)
        {
            switch (block.FunctionCode)
            {
                // Coil and input bits are widened to words of 0 or 1, so every block returns
                // ushort[].
                case 1: return m.ReadCoils(slaveAddress, block.Start, (ushort)block.Count).Select(b => (ushort)(b ? 1 : 0)).ToArray();
                case 2: return m.ReadInputs(slaveAddress, block.Start, (ushort)block.Count).Select(b => (ushort)(b ? 1 : 0)).ToArray();
                case 4: return m.ReadInputRegisters(slaveAddress, block.Start, (ushort)block.Count);
                // Function code 3, and any code other than 1, 2 or 4, reads holding registers.
                default: return m.ReadHoldingRegisters(slaveAddress, block.Start, (ushort)block.Count);
            }
        }
    }
}

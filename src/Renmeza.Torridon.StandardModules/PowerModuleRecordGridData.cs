using System.Collections.Generic;

namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// A power module recording: the columns it holds and its rows in time order
    /// </summary>
    public class PowerModuleRecordGridData {
        /// <summary>
        /// Only measured values have a column type here. Power columns are filled by calculatePower
        /// instead.
        /// </summary>
        public enum columnType { v_5V, c_5V, v_12V, c_12V, Trigger }

        public List<string> Columns = new List<string>();
        public List<PowerModuleRecordGridRow> Rows = new List<PowerModuleRecordGridRow>();

        /// <summary>
        /// Each flag records that its column was added. calculatePower reads only the three power
        /// flags.
        /// </summary>
        public bool V_5V, C_5V, P_5V, V_12V, C_12V, P_12V, TP;

        /// <summary>
        /// Adds a column: "5v", "5i", "5p", "12v", "12i", "12p" or "TP" (total power)
        /// </summary>
        public void addColumn(string Name) {
            // Every name is appended to Columns, including unknown names and repeats. Only the
            // seven names below set a flag.
            Columns.Add(Name);
            switch (Name) {
                case "5v": V_5V = true; break;
                case "5i": C_5V = true; break;
                case "5p": P_5V = true; break;
                case "12v": V_12V = true; break;
                case "12i": C_12V = true; break;
                case "12p": P_12V = true; break;
                case "TP": TP = true; break;
            }
        }

        /// <summary>
        /// Rows are appended as given; nothing here sorts them by time.
        /// </summary>
        public void addRow(ulong Time_uS) {
            Rows.Add(new PowerModuleRecordGridRow(Time_uS));
        }

        /// <summary>
        /// An index outside Rows throws ArgumentOutOfRangeException from the list.
        /// </summary>
        public void removeRow(int Index) {
            Rows.RemoveAt(Index);
        }

        public void addValuetoRow(int Index, columnType Column, double Value) {
            PowerModuleRecordGridRow Row = Rows[Index];
            switch (Column) {
                case columnType.v_5V: Row.voltage_5V = Value; break;
                case columnType.c_5V: Row.current_5V = Value; break;
                case columnType.v_12V: Row.voltage_12V = Value; break;
                case columnType.c_12V: Row.current_12V = Value; break;
                // The cast truncates the trigger value toward zero, so 1.9 is stored as 1.
                case columnType.Trigger: Row.trigger = (int)Value; break;
            }
        }

        /// <summary>
        /// Works out the power columns of a row from its voltages and currents
        /// </summary>
        public void calculatePower(int Index) {
            // Only the power columns that were added are computed. The total is requested last,
            // with 0 as its argument. An index outside Rows throws.
            PowerModuleRecordGridRow Row = Rows[Index];
            if (P_12V) Row.calculatePower(12);
            if (P_5V) Row.calculatePower(5);
            if (TP) Row.calculatePower(0);
        }
    }
}

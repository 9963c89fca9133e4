/*
 * Holds one timestamped row of 12 V and 5 V line readings plus derived power, and exposes them by
 * column index for a grid. Readings start at double.MaxValue and trigger at -1; callers fill
 * voltage and current, then call calculatePower.
 */
using System;

namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// Class which holds records and sorts them by timestamp for use in display/calculations
    /// </summary>
    public class PowerModuleRecordGridRow {
        public ulong time_uS;
        public Double time_mS;
        public Double voltage_5V;
        public Double current_5V;
        public Double power_5V;
        public Double voltage_12V;
        public Double current_12V;
        public Double power_12V;
        public Double totalPower;
        public int trigger;

        /// <summary>
        /// Constructor method for PowerModuleRecordGridRow class
        /// </summary>
        /// <param name="time">Time in uS </param>
        public PowerModuleRecordGridRow(ulong time) {
            this.time_uS = time;
            // Dividing by 1000.0 keeps the fraction: 1500 µs gives 1.5.
            this.time_mS = (this.time_uS / 1000.0);
            this.voltage_5V = double.MaxValue;
            this.current_5V = double.MaxValue;
            this.power_5V = double.MaxValue;
            this.voltage_12V = double.MaxValue;
            this.current_12V = double.MaxValue;
            this.power_12V = double.MaxValue;
            this.totalPower = double.MaxValue;
            // Any power computed while an operand still holds double.MaxValue overflows to
            // positive infinity when the other factor exceeds 1.
            this.trigger = -1;
        }

        /// <summary>
        /// Method for calculating power based on current and voltage per line
        /// </summary>
        /// <param name="voltage">integer, 12 or 5 or default</param>
        public void calculatePower(int voltage) {
            // Power is the product divided by 1000, so 12000 and 500 give 6000. Any other argument
            // computes totalPower straight from the four readings, so it needs no earlier per-line
            // call.
            if (voltage == 12) {
                this.power_12V = (this.voltage_12V * this.current_12V)/1000;
            } else if (voltage == 5) {
                this.power_5V = this.voltage_5V * this.current_5V / 1000 ;
            } else {
                this.totalPower = (((this.voltage_12V * this.current_12V)+(this.voltage_5V * this.current_5V))/1000);
            }
        }

        /// <summary>
        /// Columns run 12 V voltage, current, power, then 5 V voltage, current, power, total power
        /// and trigger; other indexes give -1.0, the same value an unset trigger gives at index 7.
        /// </summary>
        public double this[int i] {
            get {
                switch (i) {
                    case 0:
                        return this.voltage_12V;
                    case 1:
                        return this.current_12V;
                    case 2:
                        return this.power_12V;
                    case 3:
                        return this.voltage_5V;
                    case 4:
                        return this.current_5V;
                    case 5:
                        return this.power_5V;
                    case 6:
                        return this.totalPower;
                    case 7:
                        return this.trigger;
                    default:
                        return -1.0;
                }
            }
        }

    }
}

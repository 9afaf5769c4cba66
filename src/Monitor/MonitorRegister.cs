/*
 * Tracks one monitored address through its previous and current readings plus an error state, and
 * derives the change as an absolute and a percentage value. Update shifts the current value into
 * OldValue and stores the new one. SetError makes the same shift but leaves the current value
 * null, so DeltaAbsolute, DeltaPercent and HasChanged report no change until two successful
 * readings in a row exist.
 */
using System;

namespace RegisTrace_v2.Monitor
{
    /// <summary>
    /// Регистр для мониторинга с историей изменений
    /// НЕ ЗАВИСИТ от результатов сканирования!
    /// </summary>
    public class MonitorRegister
    {
        public ushort Address { get; set; }
        public string Name { get; set; }
        public ushort? OldValue { get; set; }
        public ushort? NewValue { get; set; }
        public bool IsInputRegister { get; set; }
        
        /// <summary>
        /// true = Coil (DO), false = Holding/Input (16-бит)
        /// </summary>
        public bool IsCoil { get; set; }
        
        /// <summary>
        /// Код функции Modbus: 1=Coil, 2=DI, 3=HR, 4=IR
        /// </summary>
        public byte FunctionCode { get; set; }
        
        public DateTime LastUpdateTime { get; set; }
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// OldValue starts null, so no change is reported until the first Update. Constructing with
        /// 100 and then calling Update(150) gives a delta of +50 and 50%.
        /// </summary>
        public MonitorRegister(ushort address, ushort? initialValue, bool isInput = false, bool isCoil = false, byte functionCode = 3)
        {
            Address = address;
            Name = isCoil ? $"Bit {address}" : $"Reg {address}";
            OldValue = null;
            NewValue = initialValue;
            IsInputRegister = isInput;
            IsCoil = isCoil;
            FunctionCode = functionCode;
            LastUpdateTime = DateTime.Now;
            HasError = false;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Абсолютное изменение (-65535..+65535)
        /// </summary>
        public int? DeltaAbsolute 
        { 
            get 
            { 
                if (!OldValue.HasValue || !NewValue.HasValue) return null;
                // The ushorts are promoted to int before subtracting, so the result stays signed
                // without wrapping. Old 10 and new 4 gives -6.
                return NewValue.Value - OldValue.Value; 
            }
        }
        
        /// <summary>
        /// Процентное изменение
        /// </summary>
        public double? DeltaPercent 
        { 
            get 
            { 
                // An old value of 0 returns null rather than dividing by zero. Old 200 and new 150
                // gives -25.0.
                if (!OldValue.HasValue || !NewValue.HasValue || OldValue.Value == 0) 
                    return null;
                return ((double)NewValue.Value - OldValue.Value) / OldValue.Value * 100.0;
            }
        }
        
        /// <summary>
        /// Получить строку с изменением
        /// </summary>
        public string GetDeltaString()
        {
            var delta = DeltaAbsolute;
            var deltaPercent = DeltaPercent;
            
            if (!delta.HasValue) return "—";
            
            // This produces strings like "+50 (+50.0%)". Old 0 and new 5 gives "+5 (n/a)", and a
            // missing value gives "—".
            string deltaStr = delta.Value >= 0 ? $"+{delta.Value}" : $"{delta.Value}";
            string percentStr = deltaPercent.HasValue 
                ? (deltaPercent.Value >= 0 ? $"+{deltaPercent.Value:F1}%" : $"{deltaPercent.Value:F1}%")
                : "n/a";
            
            return $"{deltaStr} ({percentStr})";
        }
        
        public void Update(ushort newValue)
        {
            OldValue = NewValue;
            NewValue = newValue;
            LastUpdateTime = DateTime.Now;
            HasError = false;
            ErrorMessage = string.Empty;
        }
        
        public void SetError(string error)
        {
            // After an error, NewValue is null. The next Update then copies that null into
            // OldValue, so the change on recovery is only reported after one more successful
            // Update.
            OldValue = NewValue;
            NewValue = null;
            LastUpdateTime = DateTime.Now;
            HasError = true;
            ErrorMessage = error;
        }
        
        public bool HasChanged => OldValue.HasValue && NewValue.HasValue && OldValue.Value != NewValue.Value;
    }
}

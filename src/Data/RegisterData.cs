using System;

namespace RegisTrace_v2.Data
{
    /// <summary>
    /// Данные одного регистра, прочитанного с Modbus устройства
    /// </summary>
    public class RegisterData
    {
        /// <summary>
        /// Адрес регистра (0-65535)
        /// </summary>
        public ushort Address { get; set; }

        /// <summary>
        /// Значение регистра (0-65535)
        /// </summary>
        public ushort? Value { get; set; }

        /// <summary>
        /// Была ли ошибка при чтении регистра
        /// </summary>
        public bool HasError { get; set; }

        /// <summary>
        /// Описание ошибки (если HasError = true)
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Время чтения регистра
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Тип регистра (Input или Holding)
        /// </summary>
        public bool IsInputRegister { get; set; }

        /// <summary>
        /// Тип (Coil/Discrete) или Holding и прочее
        /// </summary>
        public bool IsCoil { get; set; }

        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public RegisterData()
        {
            Address = 0;
            Value = null;
            HasError = false;
            ErrorMessage = string.Empty;
            // Each constructor stamps the creation time, not the time of the device read.
            Timestamp = DateTime.Now;
            IsInputRegister = false;
            IsCoil = false;
        }

        /// <summary>
        /// Конструктор для успешного чтения регистра
        /// </summary>
        public RegisterData(ushort address, ushort value, bool isInput = false, bool isCoil = false)
        {
            Address = address;
            Value = value;
            HasError = false;
            ErrorMessage = string.Empty;
            Timestamp = DateTime.Now;
            IsInputRegister = isInput;
            IsCoil = isCoil;   
        }

        /// <summary>
        /// Конструктор для регистра с ошибкой
        /// </summary>
        public RegisterData(ushort address, string errorMessage, bool isInput = false, bool isCoil = false)
        {
            Address = address;
            Value = null;
            HasError = true;
            ErrorMessage = errorMessage;
            Timestamp = DateTime.Now;
            IsInputRegister = isInput;
            IsCoil = isCoil;   
        }

        /// <summary>
        /// Получить значение в виде строки для отображения
        /// </summary>
        public string GetValueString()
        {
            if (HasError)
                return "XXX";

            if (IsCoil)
                return Value == 1 ? "ON" : "OFF";

            // A non-error register whose Value is null shows an empty string here.
            return Value.ToString();
        }

        /// <summary>
        /// Получить статус в виде строки для отображения
        /// </summary>
        public string GetStatusString()
        {
            return HasError ? "Ошибка" : "OK";
        }

        /// <summary>
        /// Создать копию объекта RegisterData
        /// </summary>
        public RegisterData Clone()
        {
            // Every field is copied. Strings are immutable, so the copy shares nothing that can
            // change.
            return new RegisterData
            {
                Address = this.Address,
                Value = this.Value,
                HasError = this.HasError,
                ErrorMessage = this.ErrorMessage,
                Timestamp = this.Timestamp,
                IsInputRegister = this.IsInputRegister,
                IsCoil = this.IsCoil
            };
        }

        /// <summary>
        /// Строковое представление для отладки
        /// </summary>
        public override string ToString()
        {
            if (HasError)
                return $"Reg[{Address}] = xxx ({ErrorMessage})";
            else
                return $"Reg[{Address}] = {Value} (OK)";
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace RegisTrace_v2.Data
{
    /// <summary>
    /// Сканирование регистров
    /// </summary>
    public class ScanResults
    {
        /// <summary>
        /// ВСЕ регистры, включая прочитанные с ошибками
        /// </summary>
        public List<RegisterData> AllRegisters { get; private set; }

        /// <summary>
        /// Только успешно прочитанные (кэш для быстрого доступа)
        /// </summary>
        public List<RegisterData> ValidRegisters { get; private set; }

        /// <summary>
        /// Время начала сканирования
        /// </summary>
        public DateTime ScanStartTime { get; set; }

        /// <summary>
        /// Время конца сканирования
        /// </summary>
        public DateTime ScanEndTime { get; set; }

        /// <summary>
        /// Продолжительность сканирования
        /// </summary>
        public TimeSpan ScanDuration => ScanEndTime - ScanStartTime;

        /// <summary>
        /// Режим подключения (TCP или RTU)
        /// </summary>
        public string ConnectionMode { get; set; }

        /// <summary>
        /// Информация о подключении (IP:PORT или COM-порт)
        /// </summary>
        public string ConnectionInfo { get; set; }

        /// <summary>
        /// Идентификатор ПЛК (номер устройства)
        /// </summary>
        public byte SlaveId { get; set; }

        /// <summary>
        /// Признак чтения Input-регистров
        /// </summary>
        public bool IsInputRegisters { get; set; }

        /// <summary>
        /// Код функции Modbus (3 - Holding, 4 - Input)
        /// </summary>
        public byte FunctionCode { get; set; }

        /// <summary>
        /// Общее кол-во регистров в обработке
        /// </summary>
        public int TotalCount => AllRegisters.Count;

        /// <summary>
        /// Успешно обработанные регистры
        /// </summary>
        public int SuccessCount => ValidRegisters.Count;

        /// <summary>
        /// Регистры с ошибками
        /// </summary>
        public int ErrorCount => AllRegisters.Count - ValidRegisters.Count;

        /// <summary>
        /// Процент успешности обработки
        /// </summary>
        public double SuccessRate
        {
            get
            {
                // An empty scan reports 0% instead of dividing by zero.
                if (TotalCount == 0)
                    return 0;
                // The result is a percentage, not a fraction. For example, 45 valid out of 50
                // gives 90.0.
                return (double)SuccessCount / TotalCount * 100.0;
            }
        }

        /// <summary>
        /// Конструктор результатов
        /// </summary>
        public ScanResults()
        {
            AllRegisters = new List<RegisterData>();
            ValidRegisters = new List<RegisterData>();
            // Start and end are read by two separate calls, so the initial duration may be a small
            // positive value instead of exactly zero.
            ScanStartTime = DateTime.Now;
            ScanEndTime = DateTime.Now;
            ConnectionMode = string.Empty;
            ConnectionInfo = string.Empty;
            // Defaults to slave 1 with FC03, which is consistent with IsInputRegisters being
            // false.
            SlaveId = 1;
            IsInputRegisters = false;
            FunctionCode = 3;
        }

        /// <summary>
        /// Добавляет регистр в результаты
        /// </summary>
        public void AddRegister(RegisterData register)
        {
            if (register == null)
                return;

            AllRegisters.Add(register);

            // Добавляем в ValidRegisters только если нет ошибки и значение успешно получено
            if (!register.HasError && register.Value.HasValue)
            {
                ValidRegisters.Add(register);
            }
        }

        /// <summary>
        /// Очищает все результаты
        /// </summary>
        public void Clear()
        {
            AllRegisters.Clear();
            ValidRegisters.Clear();
            // Clear keeps the connection details and function code and only resets the registers
            // and timing.
            ScanStartTime = DateTime.Now;
            ScanEndTime = DateTime.Now;
        }

        /// <summary>
        /// Пересчитывает кэш ValidRegisters на основе AllRegisters
        /// </summary>
        public void RebuildValidList()
        {
            // Call this after editing AllRegisters directly, since the counts and SuccessRate read
            // ValidRegisters and would go stale.
            ValidRegisters.Clear();
            foreach (var register in AllRegisters)
            {
                if (!register.HasError && register.Value.HasValue)
                {
                    ValidRegisters.Add(register);
                }
            }
        }

        /// <summary>
        /// Поиск регистра по адресу
        /// </summary>
        public RegisterData FindByAddress(ushort address)
        {
            // Returns the first match when an address appears more than once, and null when no
            // register has that address.
            return AllRegisters.FirstOrDefault(r => r.Address == address);
        }

        /// <summary>
        /// Получает все регистры с ошибками
        /// </summary>
        public List<RegisterData> GetErrorRegisters()
        {
            // Selects only flagged errors, so its count can be lower than ErrorCount.
            return AllRegisters.Where(r => r.HasError).ToList();
        }

        /// <summary>
        /// Получает регистры в диапазоне адресов
        /// </summary>
        public List<RegisterData> GetRange(ushort startAddr, ushort endAddr)
        {
            // Both bounds are inclusive. If startAddr is greater than endAddr, the result is
            // empty.
            return AllRegisters
                .Where(r => r.Address >= startAddr && r.Address <= endAddr)
                .ToList();
        }

        /// <summary>
        /// Получает краткую сводку результатов
        /// </summary>
        public string GetStatisticsSummary()
        {
            // SuccessRate is shown to one decimal place, for example "Успешно: 45/50 (90.0%),
            // Ошибок: 5".
            return $"Успешно: {SuccessCount}/{TotalCount} ({SuccessRate:F1}%), Ошибок: {ErrorCount}";
        }

        /// <summary>
        /// Получает полный текст с информацией
        /// </summary>
        public string GetFullInfo()
        {
            return $"=== РЕЗУЛЬТАТЫ СКАНИРОВАНИЯ ===\n" +
                   $"Подключение: {ConnectionMode} {ConnectionInfo}\n" +
                   $"Slave ID: {SlaveId}\n" +
                   $"Тип: FC{FunctionCode:D2} ({GetFunctionName()})\n" +
                   $"Время: {ScanStartTime:HH:mm:ss} - {ScanEndTime:HH:mm:ss} ({ScanDuration.TotalSeconds:F1} сек)\n" +
                   $"Всего: {TotalCount}, Успешно: {SuccessCount}, Ошибок: {ErrorCount}\n" +
                   $"Успешность: {SuccessRate:F1}%";
        }

        /// <summary>
        /// Создает копию результатов
        /// </summary>
        public ScanResults Clone()
        {
            var copy = new ScanResults
            {
                ScanStartTime = this.ScanStartTime,
                ScanEndTime = this.ScanEndTime,
                ConnectionMode = this.ConnectionMode,
                ConnectionInfo = this.ConnectionInfo,
                SlaveId = this.SlaveId,
                IsInputRegisters = this.IsInputRegisters,
                FunctionCode = this.FunctionCode
            };

            // Each list gets its own clones, so the same register in AllRegisters and
            // ValidRegisters becomes two separate objects in the copy. Use RebuildValidList on the
            // copy if shared instances are needed.
            foreach (var reg in AllRegisters)
            {
                copy.AllRegisters.Add(reg.Clone());
            }

            foreach (var reg in ValidRegisters)
            {
                copy.ValidRegisters.Add(reg.Clone());
            }

            return copy;
        }

        /// <summary>
        /// Получает название типа функции
        /// </summary>
        public string GetFunctionName()
        {
            return FunctionCode switch
            {
                1 => "Read Coils",
                2 => "Read Discrete Inputs",
                3 => "Read Holding Registers",
                4 => "Read Input Registers",
                _ => $"FC{FunctionCode:D2}"
            };
        }
    }
}

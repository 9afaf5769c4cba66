namespace RegisTrace_v2.Settings
{
    /// <summary>
    /// Режимы работы Modbus протокола
    /// </summary>
    public enum ModbusMode 
    {
        /// <summary>
        /// The numeric values 0 and 1 identify each mode. Keep them fixed if they are stored.
        /// </summary>
        TCP = 0, // TCP/IP
        RTU = 1  // RTU
    }
}

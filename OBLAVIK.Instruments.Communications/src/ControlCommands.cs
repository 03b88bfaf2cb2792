namespace OBLAVIK.Instruments.Communications
{
    // ControlCommands
    /// <summary>
    /// Command to restart the instrument.  Some Control comands also may require an extra byte of data in the request.
    /// </summary>
    public enum ControlCommands
    {
        /// <summary>
        /// Controlled reset (pump off)
        /// </summary>
        ControlledReset = 0x00,
        /// <summary>
        /// Any Operating state to RECORD sleep mode :  1
        /// </summary>
        Sleep = 0x01,
        /// <summary>
        /// Any Idle state to optimum operating state:  4
        /// </summary>
        WakeUp = 0x04,
        /// <summary>
        /// 2     1 Restore calibration settings to factory defaults:  20H  Not supported
        /// </summary>
        RestoreToFactoryCalibration = 0x20,
        /// <summary>
        /// Restore calibration settings to factory defaults:  21H     Not supported
        /// </summary>
        RestoreToAgentCalibration = 0x21,
        /// <summary>
        /// Restore system settings to factory defaults :  22H     Not supported
        /// </summary>
        RestoreSystemToFactory = 0x22,
        /// <summary>
        /// 2     1 Power off without purge:  80H (2.06: use command 41, 73)
        /// </summary>
        PowerOffWithoutPurge = 0x80,
        /// <summary>
        /// Power off with purge:  81H (2.06: use command 41, 72)
        /// </summary>
        PowerOffWithPurge = 0x81,
        /// <summary>
        /// 2     1 Reserved:  82H
        /// </summary>
        HardReset = 0x82,
        /// <summary>
        /// Lock User interface:  F0H
        /// </summary>
        LockUI = 0xF0,
        /// <summary>
        /// Unlock User interface:  F1H
        /// </summary>
        UnlockUI = 0xF1,

        /// <summary>
        /// Reboot to the boot loader (the G2000 sends it as power off); not a Melletor code
        /// </summary>
        RebootToBootLoader = 0xF2,
    };
}

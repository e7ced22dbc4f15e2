namespace RENDANOR.StdCmdSet.Shared.Base
{
    #region CAN

    /// <summary>
    ///     CAN bus controller (VN 1610)
    /// </summary>
    public enum CanController
    {
        /// <summary>
        ///     external VN1610 CAN controller (daughter board)
        /// </summary>
        Can1External = 0,

        /// <summary>
        ///     on board CAN controller (MAC-CAN)
        /// </summary>
        Can2Onboard = 1
    }

    /// <summary>
    ///     CAN bus baud rated enumeration
    /// </summary>
    public enum CanBaudrateData
    {
        /// <summary>
        ///     100kBit/s
        /// </summary>
        KBit100 = 1,

        /// <summary>
        ///     125kBit/s
        /// </summary>
        KBit125 = 2,

        /// <summary>
        ///     200kBit/s
        /// </summary>
        KBit200 = 3,

        /// <summary>
        ///     250kBit/s
        /// </summary>
        KBit250 = 4,

        /// <summary>
        ///     400kBit/s
        /// </summary>
        KBit400 = 5,

        /// <summary>
        ///     500kBit/s
        /// </summary>
        KBit500 = 6,

        /// <summary>
        ///     800kBit/s
        /// </summary>
        KBit800 = 7,

        /// <summary>
        ///     1000kBit/s
        /// </summary>
        KBit1000 = 8,

        /// <summary>
        ///     2000kBit/s
        /// </summary>
        KBit2000 = 9,

        /// <summary>
        ///     4000kBit/s
        /// </summary>
        KBit4000 = 10
    }

    /// <summary>
    ///     CAN bus baud rate enumeration (Standard or Extended Frame Format)
    /// </summary>
    public enum CanBaudrateNominal
    {
        /// <summary>
        ///     100kBit/s
        /// </summary>
        KBit100 = 1,

        /// <summary>
        ///     125kBit/s
        /// </summary>
        KBit125 = 2,

        /// <summary>
        ///     200kBit/s
        /// </summary>
        KBit200 = 3,

        /// <summary>
        ///     250kBit/s
        /// </summary>
        KBit250 = 4,

        /// <summary>
        ///     400kBit/s
        /// </summary>
        KBit400 = 5,

        /// <summary>
        ///     500kBit/s
        /// </summary>
        KBit500 = 6,

        /// <summary>
        ///     800kBit/s
        /// </summary>
        KBit800 = 7,

        /// <summary>
        ///     1000kBit/s
        /// </summary>
        KBit1000 = 8
    }

    #endregion CAN

    #region LIN

    /// <summary>
    ///     LIN working mode enumeration
    /// </summary>
    public enum LinMode
    {
        /// <summary>
        ///     Slave mode
        /// </summary>
        Slave = 0,

        /// <summary>
        ///     Master mode
        /// </summary>
        Master = 1,

        /// <summary>
        ///     Raw mode
        /// </summary>
        Raw = 2
    }

    /// <summary>
    ///     LIN Checksum calculation standard
    /// </summary>
    public enum LinChecksumMode
    {
        /// <summary>
        ///     LIN checksum ver 1.3 (according specification)
        /// </summary>
        LinV13 = 0,

        /// <summary>
        ///     LIN checksum ver 2.0 (enhanced checksum, according specification)
        /// </summary>
        LinV20 = 1
    }

    #endregion LIN

    #region GPIO

    /// <summary>
    ///     The IOs are internally connected to "Pin Headers C13 to C22" on eval board, for better understanding. On MAC-PACK Interface, this header connectors aren't connected.
    /// </summary>
    public enum IoPin
    {
        /// <summary>
        ///     IO 0 (internally connected to pin 3 (white wire) of C13 header)
        /// </summary>
        Gpio0 = 0,

        /// <summary>
        ///     IO 1 (internally connected to pin 3 (white wire) of C13 header)
        /// </summary>
        Gpio1 = 1,

        /// <summary>
        ///     IO 2 (internally connected to pin 3 (white wire) of C13 header)
        /// </summary>
        Gpio2 = 2,

        /// <summary>
        ///     IO 3 (internally connected to pin 3 (white wire) of C13 header)
        /// </summary>
        Gpio3 = 3,

        /// <summary>
        ///     IO 10 (internally connected to green LED)
        /// </summary>
        Debug0 = 10,

        /// <summary>
        ///     IO 11 (internally connected to orange LED)
        /// </summary>
        Debug1 = 11
    }

    /// <summary>
    ///     GPIO (digital IO) mode enumeration
    /// </summary>
    public enum IoMode
    {
        /// <summary>
        ///     Input floating
        /// </summary>
        InputFloating = 0,

        /// <summary>
        ///     Input pull-down
        /// </summary>
        InputPullDown = 1,

        /// <summary>
        ///     Input pull-up
        /// </summary>
        InputPullUp = 2,

        /// <summary>
        ///     Output open drain
        /// </summary>
        OutputOpenDrain = 0x10,

        /// <summary>
        ///     Output push pull
        /// </summary>
        OutputPushPull = 0x11
    }

    #endregion GPIO

    #region SPI

    /// <summary>
    ///     SPI prescaler mode enumeration
    /// </summary>
    public enum SpiPrescaler
    {
        /// <summary>
        ///     SPI prescaler 2
        /// </summary>
        Prescaler2 = 2,

        /// <summary>
        ///     SPI prescaler 4
        /// </summary>
        Prescaler4 = 4,

        /// <summary>
        ///     SPI prescaler 8
        /// </summary>
        Prescaler8 = 8,

        /// <summary>
        ///     SPI prescaler 16
        /// </summary>
        Prescaler16 = 16,

        /// <summary>
        ///     SPI prescaler 32
        /// </summary>
        Prescaler32 = 32,

        /// <summary>
        ///     SPI prescaler 64
        /// </summary>
        Prescaler64 = 64,

        /// <summary>
        ///     SPI prescaler 128
        /// </summary>
        Prescaler128 = 128,

        /// <summary>
        ///     SPI prescaler 256
        /// </summary>
        Prescaler256 = 256
    }

    #endregion SPI

    #region UART

    /// <summary>
    ///     Serial (UART) controller index
    /// </summary>
    public enum SerialController
    {
        /// <summary>
        ///     Serial 1 (LPC4370 USART0, MP433 SER1)
        /// </summary>
        Serial1 = 1,

        /// <summary>
        ///     Serial 2 (LPC4370 USART1, MP433 SER2)
        /// </summary>
        Serial2 = 2,

        /// <summary>
        ///     Serial 3 (LPC4370 USART2, MP433 SER3)
        /// </summary>
        Serial3 = 3,

        /// <summary>
        ///     Serial 4 (LPC4370 USART3, MP433 SER4)
        /// </summary>
        Serial4 = 4,

        /// <summary>
        ///     Serial 5 (LPC4370 USART4, MP433 SER5)
        /// </summary>
        Serial5 = 5
    }

    /// <summary>
    ///     Serial world length enumeration
    /// </summary>
    public enum SerialWorldLength
    {
        /// <summary>
        ///     8 bit/character
        /// </summary>
        Bit8 = 0x00,

        /// <summary>
        ///     9 bit/character
        /// </summary>
        Bit9 = 0x01
    }

    /// <summary>
    ///     Serial stopbit enumeration
    /// </summary>
    public enum SerialStopbit
    {
        /// <summary>
        ///     0.5 bit
        /// </summary>
        Bit05 = 0x00,

        /// <summary>
        ///     1 bit
        /// </summary>
        Bit1 = 0x01,

        /// <summary>
        ///     1.5 bit
        /// </summary>
        Bit15 = 0x02,

        /// <summary>
        ///     2 bit
        /// </summary>
        Bit2 = 0x03
    }

    /// <summary>
    ///     Serial parity enumeration
    /// </summary>
    public enum SerialParity
    {
        /// <summary>
        ///     no parity
        /// </summary>
        None = 0x00,

        /// <summary>
        ///     even parity
        /// </summary>
        Even = 0x01,

        /// <summary>
        ///     Odd parity
        /// </summary>
        Odd = 0x02
    }

    #endregion UART

    #region SCHEDULER

    /// <summary>
    ///     Serial scheduler state enumeration
    /// </summary>
    public enum SerialSchedulerState
    {
        /// <summary>
        ///     start scheduler after last message is completed
        /// </summary>
        StartAfterCompleted = 0x22,

        /// <summary>
        ///     stop scheduler after last message is completed
        /// </summary>
        StopAfterComplete = 0xAA,

        /// <summary>
        ///     stop scheduler immediately after last byte
        /// </summary>
        StopImmediately = 0xAB
    }

    #endregion SCHEDULER

    #region LED

    /// <summary>
    ///     LED host2uc function enumeration
    /// </summary>
    public enum Host2UcFunction
    {
        /// <summary>
        ///     function is not used
        /// </summary>
        None = 0,

        /// <summary>
        ///     control error flag (temperature or current error)
        /// </summary>
        TriggerErrorOut = 1
    }

    /// <summary>
    ///     LED green function enumeration
    /// </summary>
    public enum GreenLedFunction
    {
        /// <summary>
        ///     do not change this LED state
        /// </summary>
        DontChange = 0,

        /// <summary>
        ///     LED is flashing while booting, after boot it is on
        /// </summary>
        BootComplete = 1,

        /// <summary>
        ///     LED is flashing permanently (to signalize that the interface is working)
        /// </summary>
        Flash = 2,

        /// <summary>
        ///     LED reports system usage
        /// </summary>
        SystemUsage = 3
    }

    /// <summary>
    ///     uC to host function enumeration
    /// </summary>
    public enum Uc2HostFunction
    {
        /// <summary>function is not used</summary>
        None = 0,

        /// <summary>control error flag (temperature or current error)</summary>
        ErrorDetected = 1,

        /// <summary>receiver status flag (received number of isoTp or CAN messages in last LED polling interval)</summary>
        NumberCanMessagesHit = 2
    }

    /// <summary>
    ///     LED orange function enumeration
    /// </summary>
    public enum OrangeLedFunction
    {
        /// <summary>
        ///     do not change this LED state
        /// </summary>
        DontChange = 0,

        /// <summary>
        ///     LED is on, if an error hast been detected
        /// </summary>
        ErrorOnly = 1,

        /// <summary>
        ///     LED is flashing, if a serial message was received (Serial 1)
        /// </summary>
        SerialRx = 4,

        /// <summary>
        ///     LED is flashing, if a can message was received (Can 1 (external VN1610))
        /// </summary>
        CanRx = 3,

        /// <summary>
        ///     LED is flashing, if a SPI message was received
        /// </summary>
        SpiRx = 2,

        /// <summary>
        ///     LED is flashing permanetly (to signalize that the interface is working)
        /// </summary>
        Flash = 5,

        /// <summary>
        ///     Lamp test
        /// </summary>
        LampTest = 6
    }

    #endregion LED

    #region ENGINE

    /// <summary>
    ///     Termination resistor enumeration
    /// </summary>
    public enum TerminationResistorValue
    {
        /// <summary>
        ///     open
        /// </summary>
        Open = 0x00,

        /// <summary>
        ///     60Ohm
        /// </summary>
        Ohm60 = 0x01,

        /// <summary>
        ///     120Ohm
        /// </summary>
        Ohm120 = 0x02
    }

    #endregion ENGINE
}

using System;

namespace LanleLia.Squid.NoisePen.Settings
{
    /// <summary>
    /// Disabled is 0, so a zeroed page slot reads as a switched-off page.
    /// </summary>
    public enum PageTemplate : byte { Disabled, Template1, Template2, Template3, };

    /// <summary>
    /// Bits combine, so test each capability with a mask rather than by equality.
    /// </summary>
    [Flags]
    public enum Capabilities : ushort
    {
        Bluetooth = 0x0001,
        Octave = 0x0002
    }

    public enum TimeFormat : byte { HOUR_24, AM_PM };

    public enum DateFormat : byte { DD_MM_YY, MM_DD_YY };
    
    /// <summary>
    /// Values are explicit because the byte is what is stored; reordering members would change
    /// which language a stored value selects.
    /// </summary>
    public enum WandLanguage : byte
    { 
        English	            = 0,
        French              = 1,
        German              = 2,
        Spanish	            = 3,
        Portuguese          = 4,
        Chinese             = 5,
        Korean              = 6,
    };

    
    /// <summary>
    /// Values start at 0x10, so Start is 0x11, Stop 0x12, Pause 0x13 and Resume 0x14; a zero byte
    /// matches no member, not even Disable.
    /// </summary>
    public enum ScheduledTaskType : byte 
    {  
        Disable = 0x10, 
        Start, 
        Stop, 
        Pause, 
        Resume 
    };

    
    /// <summary>
    /// Values 1 to 4 match the integrator number whose channel name is shown, within
    /// INTEGRATOR_COUNT of 4.
    /// </summary>
    public enum PageTitleType : byte
    {
        NoTitle = 0x00,                                         /* No title                                     */
        IntegName1 = 0x01,                                      /* Use integrator 1 channel name.               */
        IntegName2 = 0x02,                                      /* Use integrator 2 channel name.               */
        IntegName3 = 0x03,                                      /* Use integrator 3 channel name.               */
        IntegName4 = 0x04,                                      /* Use integrator 4 channel name.               */
    };

    /// <summary>
    /// Members are numbered implicitly from None = 0, so inserting or reordering any member shifts
    /// every later stored value.
    /// </summary>
    public enum PageValueType : byte
    {
        None,
        Lavg1,                                              /* Display Lavg  of integrator 1.           */
        Lavg2,                                              /* Display Lavg  of integrator 2.           */
        Lavg3,                                              /* Display Lavg  of integrator 3.           */
        Lavg4,                                              /* Display Lavg  of integrator 4.           */
        /// <summary>
        /// Only two Peak entries exist, unlike the four for the other quantities, so SPLMax1
        /// directly follows Peak2 with value 7.
        /// </summary>
        Peak1,                                              /* Display Peak  of integrator 1.           */
        Peak2,                                              /* Display Peak  of integrator 2.           */
        SPLMax1,                                            /* Display SPL Max. of integrator 1.        */
        SPLMax2,                                            /* Display SPL Max. of integrator 2.        */
        SPLMax3,                                            /* Display SPL Max. of integrator 3.        */
        SPLMax4,                                            /* Display SPL Max. of integrator 4.        */
        SPLMax1Time,                                        /* Display SPL Max. timestamp 
                                                               of integrator 1.                         */
        SPLMax2Time,                                        /* Display SPL Max. timestamp 
                                                               of integrator 2.                         */
        SPLMax3Time,                                        /* Display SPL Max. timestamp 
                                                               of integrator 3.                         */
        SPLMax4Time,                                        /* Display SPL Max. timestamp 
                                                               of integrator 4.                         */
        SPLMin1,                                            /* Display SPL Min. of integrator 1.        */
        SPLMin2,                                            /* Display SPL Min. of integrator 2.        */
        SPLMin3,                                            /* Display SPL Min. of integrator 3.        */
        SPLMin4,                                            /* Display SPL Min. of integrator 4.        */
        Dose1,                                              /* Display Dose  of integrator 1.           */
        Dose2,                                              /* Display Dose  of integrator 2.           */
        Dose3,                                              /* Display Dose  of integrator 3.           */
        Dose4,                                              /* Display Dose  of integrator 4.           */
        EstDose1,                                           /* Display estimated Dose of integrator 1.  */
        EstDose2,                                           /* Display estimated Dose of integrator 2.  */
        EstDose3,                                           /* Display estimated Dose of integrator 3.  */
        EstDose4,                                           /* Display estimated Dose of integrator 4.  */
        Exposure1,                                          /* Display Exposure  of integrator 1.       */
        Exposure2,                                          /* Display Exposure  of integrator 2.       */
        Exposure3,                                          /* Display Exposure  of integrator 3.       */
        Exposure4,                                          /* Display Exposure  of integrator 4.       */
        EstExposure1,                                       /* Display estimated Exposure of integrator 1.*/
        EstExposure2,                                       /* Display estimated Exposure of integrator 2.*/
        EstExposure3,                                       /* Display estimated Exposure of integrator 3.*/
        EstExposure4,                                       /* Display estimated Exposure of integrator 4.*/
        TWA1,                                               /* Display Time Weight Average 
                                                               of integrator 1.                         */
        TWA2,                                               /* Display Time Weight Average 
                                                               of integrator 2.                         */
        TWA3,                                               /* Display Time Weight Average 
                                                               of integrator 3.                         */
        TWA4,                                               /* Display Time Weight Average 
                                                               of integrator 4.                         */
        Lepd1,                                              /* Display LEPD  of integrator 1.           */
        Lepd2,                                              /* Display LEPD  of integrator 2.           */
        Lepd3,                                              /* Display LEPD  of integrator 3.           */
        Lepd4,                                              /* Display LEPD  of integrator 4.           */
        ULT1,                                               /* Display ULT   of integrator 1.           */
        ULT2,                                               /* Display ULT   of integrator 2.           */
        ULT3,                                               /* Display ULT   of integrator 3.           */
        ULT4,                                               /* Display ULT   of integrator 4.           */
        DoseTimeLeft1,                                      /* Display Dose Time Left                   */
        DoseTimeLeft2,                                      /* Display Dose Time Left                   */
        DoseTimeLeft3,                                      /* Display Dose Time Left                   */
        DoseTimeLeft4,                                      /* Display Dose Time Left                   */
        ExpTimeLeft1,                                       /* Display Exposure Time Left               */
        ExpTimeLeft2,                                       /* Display Exposure Time Left               */
        ExpTimeLeft3,                                       /* Display Exposure Time Left               */
        ExpTimeLeft4,                                       /* Display Exposure Time Left               */
        /// <summary>
        /// SEL1 to SEL4 and CMinusA come last, so adding a member after CMinusA leaves the earlier
        /// values unchanged.
        /// </summary>
        SEL1,
        SEL2,
        SEL3,
        SEL4,
        CMinusA

    };
}

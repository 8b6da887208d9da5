using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LanleLia.GUILibrary
{
    /// <summary>
    /// A DateTimePicker whose drop-down calendar shows some dates in bold (for example the days
    /// that hold measurements). The bold days need the Windows common controls; elsewhere the
    /// picker works as a plain DateTimePicker.
    /// </summary>
    public class SpecialDateTimePicker : DateTimePicker
    {
        private const int DTM_FIRST = 0x1000;
        private const int DTM_GETMONTHCAL = DTM_FIRST + 8;
        private const int DTM_SETMCSTYLE = DTM_FIRST + 11;
        private const int DTM_GETMCSTYLE = DTM_FIRST + 12;
        private const int MCM_FIRST = 0x1000;
        private const int MCM_GETMONTHRANGE = MCM_FIRST + 7;
        private const int MCM_SETDAYSTATE = MCM_FIRST + 8;
        private const int MCS_DAYSTATE = 0x0001;
        private const int GMR_DAYSTATE = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, [Out] SYSTEMTIME[] lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, [In] int[] lParam);

        private DateTime[] boldDates = new DateTime[0];

        /// <summary>
        /// Gets/sets the dates shown in bold in the drop-down calendar
        /// </summary>
        public DateTime[] BoldDates
        {
            get
            {
                return this.boldDates;
            }
            set
            {
                this.boldDates = value ?? new DateTime[0];
                // Takes effect at once if the calendar is open, else at the next drop-down.
                ApplyBoldDates();
            }
        }

        /// <summary>
        /// The drop-down calendar takes bold days only if it is created with MCS_DAYSTATE.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try
            {
                int style = SendMessage(Handle, DTM_GETMCSTYLE, IntPtr.Zero, IntPtr.Zero).ToInt32();
                SendMessage(Handle, DTM_SETMCSTYLE, IntPtr.Zero, new IntPtr(style | MCS_DAYSTATE));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        protected override void OnDropDown(EventArgs eventargs)
        {
            base.OnDropDown(eventargs);
            ApplyBoldDates();
        }

        /// <summary>
        /// Hands the bold days of the months the open calendar shows to it.
        /// </summary>
        private void ApplyBoldDates()
        {
            if (!IsHandleCreated)
            {
                return;
            }

            try
            {
                IntPtr calendar = SendMessage(Handle, DTM_GETMONTHCAL, IntPtr.Zero, IntPtr.Zero);
                if (calendar == IntPtr.Zero)
                {
                    // The calendar exists only while it is dropped down.
                    return;
                }

                // With GMR_DAYSTATE the range includes the partly shown months before and after.
                SYSTEMTIME[] range = new SYSTEMTIME[2];
                int count = SendMessage(calendar, MCM_GETMONTHRANGE, new IntPtr(GMR_DAYSTATE), range).ToInt32();
                if (count <= 0)
                {
                    return;
                }

                DateTime firstMonth = new DateTime(range[0].wYear, range[0].wMonth, 1);
                int[] states = new int[count];
                foreach (DateTime date in this.boldDates)
                {
                    int index = (date.Year - firstMonth.Year) * 12 + date.Month - firstMonth.Month;
                    if (index >= 0 && index < count)
                    {
                        // One bit per day of the month, bit 0 for the 1st.
                        states[index] |= 1 << (date.Day - 1);
                    }
                }

                SendMessage(calendar, MCM_SETDAYSTATE, new IntPtr(count), states);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}

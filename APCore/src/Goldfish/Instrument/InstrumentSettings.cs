using System;
using System.Windows;
using System.Windows.Controls;
using LanleLia.Squid.Instrument;

namespace LanleLia.Goldfish.Instrument
{
    /// <summary>
    /// This is the base panel for instrument settings. Derived panels set type and override
    /// Advanced and Update.
    /// </summary>
    public class InstrumentSettings : UserControl
    {
        protected string type;

        private bool advanced;
        private Window parentWindow;

        public InstrumentSettings()
        {
        }
        public Window ParentWindow
        {
            get { return parentWindow; }
            set { parentWindow = value; }
        }
        public virtual bool Advanced
        {
            get { return advanced; }
            set { advanced = value; }
        }
        public string Type
        {
            get { return type; }
        }

        /// <summary>
        /// A new panel of the same kind for the instrument. Derived panels override it to take
        /// the core and the instrument they configure.
        /// </summary>
        public virtual InstrumentSettings Create(GoldfishCore core, SLM instrument)
        {
            return (InstrumentSettings)Activator.CreateInstance(GetType());
        }

        /// <summary>
        /// Does nothing here. Derived panels override it to refresh their controls.
        /// </summary>
        public virtual void Update()
        {
        }
    }
}
